/*
 * A constant-velocity Kalman filter over the 8-value state (centre x, y, aspect, height and their
 * velocities), with diagonal noise scaled by box height. A track calls Initiate once from its
 * first box, then Predict each frame and Update when a detection is matched. Every step returns
 * new arrays; only ResetInactiveMotion changes its argument in place. The instance holds just the
 * fixed matrices F and H, and static helpers convert between corner boxes and the state layout.
 */
namespace Plugin.StuDiscipline.ByteTrack;

/// <summary>
/// 基于 (x, y, a, h) 对角协方差假设的边界框跟踪卡尔曼滤波器。
/// 其中 x, y 为边界框中心点，a 为宽高比，h 为高度。
/// 
/// 运动模型遵循匀速直线运动。
/// 观测模型仅包含 (x, y, a, h)。
/// 
/// 说明：
///   [x, y, a, h] 为边界框中心坐标、纵横比、高度，
///   vx、vy、v_a、v_h 分别为对应速度分量，
///   系统状态向量维度为 8。
/// </summary>
public class KalmanFilterXYAH
{
    // 过程噪声权重系数
    private const float StdWeightPosition = 1f / 20f;
    /// <summary>
    /// For h = 100, the position std is 5 px and the velocity std is 0.625 px per frame.
    /// </summary>
    private const float StdWeightVelocity = 1f / 160f;

    // 状态维度: [x, y, a, h, vx, vy, v_a, v_h]
    public const int DimState = 8;

    // 观测维度: [x, y, a, h]
    public const int DimObs = 4;

    // 运动方程矩阵 F (8x8) — 匀速直线运动模型
    private float[,] _F;

    // 观测矩阵 H (4x8)
    private float[,] _H;

    /// <summary>
    /// F is the identity plus a 1 linking each position to its velocity, so each prediction adds
    /// one frame of velocity; H selects the first four state values.
    /// </summary>
    public KalmanFilterXYAH()
    {
        _F = Identity(DimState);
        _F[0, 4] = 1f;
        _F[1, 5] = 1f;
        _F[2, 6] = 1f;
        _F[3, 7] = 1f;

        _H = new float[DimObs, DimState];
        _H[0, 0] = 1f;
        _H[1, 1] = 1f;
        _H[2, 2] = 1f;
        _H[3, 3] = 1f;
    }

    /// <summary>
    /// 使用初始测量值创建卡尔曼滤波器状态与协方差矩阵
    /// </summary>
    public (float[] mean, float[,] covariance) Initiate(float[] measurement)
    {
        var mean = new float[DimState];
        mean[0] = measurement[0];
        mean[1] = measurement[1];
        mean[2] = measurement[2];
        mean[3] = measurement[3];

        // The initial velocity is zero because new arrays start zeroed. For h = 200, the position
        // std is 20 and the velocity std is 12.5; the aspect-ratio values are fixed and small.
        float h = measurement[3];
        float[] std = {
            2f * StdWeightPosition * h,
            2f * StdWeightPosition * h,
            1e-2f,
            2f * StdWeightPosition * h,
            10f * StdWeightVelocity * h,
            10f * StdWeightVelocity * h,
            1e-5f,
            10f * StdWeightVelocity * h
        };

        var covariance = new float[DimState, DimState];
        for (int i = 0; i < DimState; i++)
            covariance[i, i] = std[i] * std[i];

        return (mean, covariance);
    }

    /// <summary>
    /// 预测步骤。
    /// 输入：均值向量(8维)和协方差矩阵(8x8)。
    /// 输出：预测后的状态向量和协方差矩阵。
    /// </summary>
    public (float[] mean, float[,] covariance) Predict(float[] mean, float[,] covariance)
    {
        // Process noise uses the height from before the motion step.
        float h = mean[3];
        float[] stdPos = {
            StdWeightPosition * h,
            StdWeightPosition * h,
            1e-2f,
            StdWeightPosition * h
        };
        float[] stdVel = {
            StdWeightVelocity * h,
            StdWeightVelocity * h,
            1e-5f,
            StdWeightVelocity * h
        };

        // Q is diagonal, with position terms first and velocity terms after them.
        var motionCov = new float[DimState, DimState];
        for (int i = 0; i < 4; i++)
            motionCov[i, i] = stdPos[i] * stdPos[i];
        for (int i = 4; i < DimState; i++)
            motionCov[i, i] = stdVel[i - 4] * stdVel[i - 4];

        // x = F * x
        var newMean = MulMV(_F, mean);

        // P = F * P * F^T + Q
        var newCov = AddMM(MulMM(MulMM(_F, covariance), Transpose(_F)), motionCov);

        return (newMean, newCov);
    }

    /// <summary>
    /// 更新(校正)步骤。
    /// 用观测值校正预测后的状态分布。
    /// 返回校正后的均值向量和协方差矩阵。
    /// </summary>
    public (float[] mean, float[,] covariance) Update(
        float[] mean, float[,] covariance, float[] measurement, float confidence = 0f)
    {
        // Measurement noise std is h/20 for position and height, and 0.1 for aspect ratio.
        float h = mean[3];
        float[] std = {
            StdWeightPosition * h,
            StdWeightPosition * h,
            1e-1f,
            StdWeightPosition * h
        };

        // 观测噪声 R 缩放：confidence越低 R越大
        float oneMinusCeff = 1f - confidence;
        // R = (std·(1 − conf))²; with conf 0.9 and h = 100 the position std is 0.5 and R is 0.25,
        // while conf 1 makes R zero and the default 0 leaves it unscaled.
        var innovationCov = new float[DimObs, DimObs];
        for (int i = 0; i < DimObs; i++)
            innovationCov[i, i] = (std[i] * oneMinusCeff) * (std[i] * oneMinusCeff);

        // projected = [x, y, a, h]
        var projectedMean = new float[DimObs];
        // Because H only selects, projecting the mean is a plain copy of the first four values.
        projectedMean[0] = mean[0];
        projectedMean[1] = mean[1];
        projectedMean[2] = mean[2];
        projectedMean[3] = mean[3];

        // S = H * P * H^T + R — 直接提取4x4左上角子块
        var hphSub = new float[DimObs, DimObs];
        // S is the top-left 4×4 block of P plus R, which equals H·P·Hᵀ + R without building the
        // full products.
        for (int i = 0; i < DimObs; i++)
        {
            for (int j = 0; j < DimObs; j++)
            {
                hphSub[i, j] = covariance[i, j];
                if (i == j)
                    hphSub[i, j] += innovationCov[i, i];
            }
        }

        // K = P * H^T * S^{-1}
        // K(8x4) = P(8x8) * H^T(8x4) * S^{-1}(4x4)
        var hphInv = Invert4x4(hphSub);
        // P·Hᵀ is the first four columns of P, so the gain multiplies those columns by S⁻¹.
        var kalmanGain = new float[DimState, DimObs];
        for (int i = 0; i < DimState; i++)
            for (int j = 0; j < DimObs; j++)
            {
                float sum = 0f;
                for (int k = 0; k < DimObs; k++)
                    sum += covariance[i, k] * hphInv[k, j];
                kalmanGain[i, j] = sum;
            }

        // innovation = z - H*x = z - projected
        var innovation = new float[DimObs];
        for (int i = 0; i < DimObs; i++)
            innovation[i] = measurement[i] - projectedMean[i];

        // x = x + K * innovation
        var newMean = new float[DimState];
        for (int i = 0; i < DimState; i++)
        {
            float sum = 0f;
            for (int j = 0; j < DimObs; j++)
                sum += kalmanGain[i, j] * innovation[j];
            newMean[i] = mean[i] + sum;
        }

        // P = P - K * S * K^T
        var newCov = new float[DimState, DimState];
        // The full K·S·Kᵀ is built here and then subtracted from P element by element.
        var kphh = new float[DimState, DimState];
        for (int i = 0; i < DimState; i++)
            for (int j = 0; j < DimState; j++)
            {
                float sum = 0f;
                for (int k = 0; k < DimObs; k++)
                    for (int l = 0; l < DimObs; l++)
                        sum += kalmanGain[i, k] * hphSub[k, l] * kalmanGain[j, l];
                kphh[i, j] = sum;
            }
        for (int i = 0; i < DimState; i++)
            for (int j = 0; j < DimState; j++)
                newCov[i, j] = covariance[i, j] - kphh[i, j];

        return (newMean, newCov);
    }

    /// <summary>
    /// 对非活跃目标将高度速度分量(v_h)置0，
    /// 常见于目标丢失的场景
    /// </summary>
    public static void ResetInactiveMotion(float[] mean)
    {
        // Only the height velocity is zeroed, and the caller's array is changed in place.
        if (mean.Length > 7)
            mean[7] = 0f;
    }

    // === 辅助方法 ===

    /// <summary>
    /// 将 (x1, y1, x2, y2) 格式转换为 xyah 格式
    /// </summary>
    public static float[] BboxToXyah(float[] bbox)
    {
        // For (10,20,50,120): w = 40, h = 100, centre (30,70), aspect 0.4; the height floor avoids
        // dividing by zero.
        float w = bbox[2] - bbox[0];
        float h = bbox[3] - bbox[1];
        float cx = bbox[0] + w / 2f;
        float cy = bbox[1] + h / 2f;
        return new[] { cx, cy, w / Math.Max(h, 1e-6f), h };
    }

    /// <summary>
    /// 将 mean 向量转换为 (x1, y1, x2, y2) 格式
    /// </summary>
    public static float[] MeanToBbox(float[] mean)
    {
        // This reverses BboxToXyah: w = a·h gives back 40 for the example above.
        float cx = mean[0], cy = mean[1], a = mean[2], h = mean[3];
        float w = a * h;
        return new[] { cx - w / 2f, cy - h / 2f, cx + w / 2f, cy + h / 2f };
    }

    // === 矩阵工具方法 ===

    private static float[,] Identity(int n)
    {
        var A = new float[n, n];
        for (int i = 0; i < n; i++) A[i, i] = 1f;
        return A;
    }

    private static float[,] MulMM(float[,] A, float[,] B)
    {
        // The inner dimension is taken from A, and B must have that many rows.
        int rA = A.GetLength(0), cA = A.GetLength(1), cB = B.GetLength(1);
        var C = new float[rA, cB];
        for (int i = 0; i < rA; i++)
            for (int j = 0; j < cB; j++)
            {
                float sum = 0f;
                for (int k = 0; k < cA; k++)
                    sum += A[i, k] * B[k, j];
                C[i, j] = sum;
            }
        return C;
    }

    private static float[] MulMV(float[,] A, float[] x)
    {
        int n = A.GetLength(0);
        int m = A.GetLength(1);
        var y = new float[n];
        for (int i = 0; i < n; i++)
        {
            float sum = 0f;
            for (int j = 0; j < m; j++)
                sum += A[i, j] * x[j];
            y[i] = sum;
        }
        return y;
    }

    private static float[,] AddMM(float[,] A, float[,] B)
    {
        // Both matrices are assumed to have the same shape.
        int n = A.GetLength(0), m = A.GetLength(1);
        var C = new float[n, m];
        for (int i = 0; i < n; i++)
            for (int j = 0; j < m; j++)
                C[i, j] = A[i, j] + B[i, j];
        return C;
    }

    private static float[,] Transpose(float[,] A)
    {
        int n = A.GetLength(0), m = A.GetLength(1);
        var B = new float[m, n];
        for (int i = 0; i < n; i++)
            for (int j = 0; j < m; j++)
                B[j, i] = A[i, j];
        return B;
    }

    /// <summary>
    /// 4x4矩阵高斯-约当消元法求逆
    /// </summary>
    private static float[,] Invert4x4(float[,] A)
    {
        // Gauss–Jordan elimination runs on [A | I], and the right half ends up as the inverse.
        int n = 4;
        var aug = new float[n, n * 2];
        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j < n; j++)
                aug[i, j] = A[i, j];
            aug[i, i + n] = 1f;
        }

        for (int i = 0; i < n; i++)
        {
            // Partial pivoting swaps in the row with the largest absolute value in the column.
            float maxVal = Math.Abs(aug[i, i]);
            int maxRow = i;
            for (int k = i + 1; k < n; k++)
            {
                if (Math.Abs(aug[k, i]) > maxVal)
                {
                    maxVal = Math.Abs(aug[k, i]);
                    maxRow = k;
                }
            }
            if (maxRow != i)
            {
                for (int j = 0; j < n * 2; j++)
                    (aug[maxRow, j], aug[i, j]) = (aug[i, j], aug[maxRow, j]);
            }

            float pivot = aug[i, i];
            // A pivot below 1e-10 leaves that column uneliminated, and the loop moves on.
            if (Math.Abs(pivot) < 1e-10f)
                continue;
            for (int j = 0; j < n * 2; j++)
                aug[i, j] /= pivot;

            for (int k = 0; k < n; k++)
            {
                if (k != i)
                {
                    float factor = aug[k, i];
                    for (int j = 0; j < n * 2; j++)
                        aug[k, j] -= factor * aug[i, j];
                }
            }
        }

        // The right half of the augmented matrix is copied out as the result.
        var result = new float[n, n];
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++)
                result[i, j] = aug[i, j + n];
        return result;
    }
}

/*
 * Solves the rectangular minimum-cost assignment problem with the shortest-augmenting-path
 * Hungarian method, using 1-indexed potentials u and v, the column-to-row map p and the
 * back-pointers in way, with column 0 as a sentinel. When there are more rows than columns it
 * works on the transpose, so that every row can be assigned, and maps indices back at the end.
 * Pairs whose original cost exceeds the threshold are left out of the result, and the caller's
 * matrix is only read.
 */
namespace Plugin.StuDiscipline.ByteTrack;

/// <summary>
/// 匈牙利二分图最优匹配算法
/// 
/// 实现基于最短增广路径法的匈牙利算法，
/// 为ByteTrack跟踪算法中的检测框-轨迹关联提供最优匹配求解。
/// 
/// 在ByteTrack算法中的作用：
///   - 将每帧的IoU代价矩阵（行=轨迹，列=检测框）输入本函数
///   - 返回轨迹与检测框之间的最优一对一匹配
///   - 确保每个检测框最多与一个轨迹匹配，每个轨迹最多被一个检测框匹配
/// 
/// 实现说明：
///   时间复杂度O(n^2 * m)（n<=m），空间复杂度O(n * m)。
/// </summary>
public static class HungarianAlgorithm
{
    /// <summary>
    /// A candidate value must beat the current one by more than this tolerance to replace it.
    /// </summary>
    private const float Eps = 1e-9f;

    /// <summary>
    /// 求解二分图最优匹配（线性分配问题）
    /// 
    /// Params:
    ///   costMatrix:   代价矩阵 (m x n)，值越小表示匹配效果越好
    ///   threshold:    匹配阈值，代价超过此值的匹配对被拒绝
    /// Returns:
    ///   匹配结果数组，每个元素为 (trackIndex, detIndex)，
    ///   表示Track trackIndex被Detection detIndex匹配
    /// </summary>
    public static (int track, int det)[] Solve(float[,] costMatrix, float threshold = float.MaxValue)
    {
        int nRows = costMatrix.GetLength(0);
        int nCols = costMatrix.GetLength(1);

        if (nRows == 0 || nCols == 0)
        {
            return Array.Empty<(int, int)>();
        }

        // 若行数大于列数，转置矩阵使n <= m
        bool transposed = false;
        float[,] cost;
        // For example, 5 tracks × 3 detections become 3 × 5, and the row and column indices are
        // swapped back during extraction.
        if (nRows > nCols)
        {
            cost = Transpose(costMatrix);
            (nRows, nCols) = (nCols, nRows);
            transposed = true;
        }
        else
        {
            cost = (float[,])costMatrix.Clone();
        }

        // --- 匈牙利算法(基于Dijkstra的shortest-path增广)核心 ---
        var u = new float[nRows + 1]; // 行对偶变量
        var v = new float[nCols + 1]; // 列对偶变量
        var p = new int[nCols + 1];   // p[j] = 匹配到列j的行号(1-indexed), 0=空闲
        var way = new int[nCols + 1]; // way链表，记录增广路径

        // Each iteration adds row i to the matching; p[0] = i parks the new row on the sentinel
        // column.
        for (int i = 1; i <= nRows; i++)
        {
            p[0] = i;
            int j0 = 0;
            // minv[j] is the smallest reduced cost found so far to reach column j, and used marks
            // the columns already in the search tree.
            var minv = new float[nCols + 1];
            Array.Fill(minv, float.PositiveInfinity);
            var used = new bool[nCols + 1];

            do
            {
                used[j0] = true;
                int i0 = p[j0];
                float delta = float.PositiveInfinity;
                int j1 = 0;

                for (int j = 1; j <= nCols; j++)
                {
                    if (!used[j])
                    {
                        // The reduced cost is the cost minus both potentials; way[j] records the
                        // column from which j was best reached.
                        float cur = cost[i0 - 1, j - 1] - u[i0] - v[j];
                        if (cur < minv[j] - Eps)
                        {
                            minv[j] = cur;
                            way[j] = j0;
                        }
                        if (minv[j] < delta - Eps)
                        {
                            delta = minv[j];
                            j1 = j;
                        }
                    }
                }

                // Tree rows are raised and tree columns lowered by delta, which keeps tight edges
                // tight and makes the edge to j1 tight.
                for (int j = 0; j <= nCols; j++)
                {
                    if (used[j])
                    {
                        u[p[j]] += delta;
                        v[j] -= delta;
                    }
                    else
                    {
                        minv[j] -= delta;
                    }
                }

                // The search stops when it reaches a column with no row assigned.
                j0 = j1;
            } while (p[j0] != 0); // 直到走到空闲列

            // --- 增广回溯 ---
            do
            {
                // Walking back along way shifts each row one column along the augmenting path.
                int j1 = way[j0];
                p[j0] = p[j1];
                j0 = j1;
            } while (j0 != 0);
        }

        // 提取匹配结果
        var assignments = new List<(int track, int det)>();
        for (int j = 1; j <= nCols; j++)
        {
            if (p[j] != 0)
            {
                int i = p[j] - 1; // 转回0-indexed
                int col = j - 1;
                int origTrack = transposed ? col : i;
                int origDet = transposed ? i : col;
                // With threshold 0.8, a pair with cost 0.9 can still be part of the optimum but is
                // not returned, so the caller counts both ends as unmatched.
                if (costMatrix[origTrack, origDet] <= threshold)
                {
                    assignments.Add((origTrack, origDet));
                }
            }
        }

        return assignments.ToArray();
    }

    private static float[,] Transpose(float[,] A)
    {
        int rows = A.GetLength(0), cols = A.GetLength(1);
        var T = new float[cols, rows];
        for (int i = 0; i < rows; i++)
            for (int j = 0; j < cols; j++)
                T[j, i] = A[i, j];
        return T;
    }
}

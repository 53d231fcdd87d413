/*
 * Uploads a log file to a remote service in three HTTP steps, sharing one static HttpClient. First
 * it asks for an upload URL, sending a signature built from the IDs and a timestamp. Next it PUTs
 * the file bytes to the URL it received. Last it files a report that points to the uploaded
 * object. Any failed step, and any exception, logs an error and returns false.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Text;

namespace brivezo.utils
{
    public class LogUploadService
    {
        /// <summary>
        /// One client serves every call, and its 30-second timeout applies to each request,
        /// including the file upload.
        /// </summary>
        private static readonly HttpClient _client = new()
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        // 日志上报服务地址（两个接口都基于此地址）
        public static string ServiceBaseUrl { get; set; } = "https://wap.service.example";

        /// <summary>
        /// Returns the MD5 of the UTF-8 bytes as 32 lowercase hex characters.
        /// </summary>
        private static string GetStringMd5(string input)
        {
            using var md5 = System.Security.Cryptography.MD5.Create();
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(input);
            byte[] hash = md5.ComputeHash(bytes);
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// appId is never sent; it is used only inside the signed string.
        /// </summary>
        public static async Task<bool> UploadLogAsync(
        string appId,
        string cid,
        string service,     // 注意：全局唯一且不能为空，长度<33
        string filePath,
        string? contactPhone,
        string issueType,
        string? description,
        string? occurTime)
        { 
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            // For example, appId "a", cid "c1", service "s" and timestamp T give "a_c1_s_T". Steps
            // 1 and 3 both send the same timestamp and md5.
            var baseString = $"{appId}_{cid}_{service}_{timestamp}";
            var md5 = GetStringMd5(baseString);
            // "x.zip" gives "zip", and a file with no extension gives an empty string.
            string ext = Path.GetExtension(filePath).TrimStart('.');

            try
            {
                // ========== 第1步：获取预签名 URL ==========
                var prefetchUrl = $"{ServiceBaseUrl}/ai/file/device/prefetch/put";
                // The property names of this anonymous object become the JSON field names in the
                // request body.
                var prefetchRequest = new
                {
                    service,
                    cid,
                    timestamp,
                    ext,
                    md5
                };

                var prefetchResp = await _client.PostAsJsonAsync(prefetchUrl, prefetchRequest);
                // A non-success HTTP status throws here and is turned into false by the catch
                // block.
                prefetchResp.EnsureSuccessStatusCode();

                var prefetchResult = await prefetchResp.Content.ReadFromJsonAsync<ApiResponse<PrefetchData>>();
                // Only code 1000 counts as success. Any other code, or an empty body, stops the
                // upload before any file is read.
                if (prefetchResult == null || prefetchResult.code != 1000)
                {
                    LogHelper.LogError("第一步失败: " + prefetchResult?.error_message);
                    return false;
                }

                // The upload URL is used in step 2, and the object key and bucket name link the
                // report in step 3 to the uploaded file.
                string putUrl = prefetchResult.data.put_url;
                string objectKey = prefetchResult.data.object_key;
                string bucketName = prefetchResult.data.bucket_name;

                // ========== 第2步：上传文件 ==========
                using var fileStream = File.OpenRead(filePath);
                // The file is streamed from disk rather than loaded into memory.
                var content = new StreamContent(fileStream);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                // This step checks the status itself instead of throwing, so it can log the status
                // code.
                var uploadResp = await _client.PutAsync(putUrl, content);
                if (!uploadResp.IsSuccessStatusCode)
                {
                    LogHelper.LogError($"第二步上传失败，状态码: {uploadResp.StatusCode}");
                    return false;
                }

                // ========== 第3步：提交日志上报 ==========
                var reportUrl = $"{ServiceBaseUrl}/ai/bugs/report/create";
                var reportRequest = new
                {
                    cid,
                    service,
                    timestamp,
                    object_key = objectKey,
                    bucket_name = bucketName,
                    contact_phone = contactPhone,
                    issue_type = issueType,
                    description,
                    occur_time = occurTime,
                    md5
                };

                var reportResp = await _client.PostAsJsonAsync(reportUrl, reportRequest);
                reportResp.EnsureSuccessStatusCode();

                // Only the code is checked; the data part of the reply is ignored.
                var reportResult = await reportResp.Content.ReadFromJsonAsync<ApiResponse<object>>();
                if (reportResult == null || reportResult.code != 1000)
                {
                    LogHelper.LogError("第三步失败: " + reportResult?.error_message);
                    return false;
                }

                LogHelper.LogInfo("日志上报成功！");
                return true;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the exception object.
                LogHelper.LogError("发生异常: " + ex.Message);
                return false;
            }
        }
    }

    // ==========================
    // 简化的响应模型
    // ==========================
    public class ApiResponse<T>
    {
        /// <summary>
        /// The lowercase property names match the JSON field names directly.
        /// </summary>
        public int code { get; set; }
        public T? data { get; set; }
        public string? error_message { get; set; }
    }

    public class PrefetchData
    {
        /// <summary>
        /// The null! initializers only silence nullability warnings; the values come from
        /// deserialization.
        /// </summary>
        public string bucket_name { get; set; } = null!;
        public string object_key { get; set; } = null!;
        public string put_url { get; set; } = null!;
    }
}

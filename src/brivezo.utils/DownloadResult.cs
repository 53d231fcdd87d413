/*
 * Holds the outcome of a download: a success flag plus either a file path or an error message.
 */
namespace brivezo.utils
{
    public class DownloadResult
    {
        public bool Success { get; set; }
        public string? FilePath { get; set; }    // 成功时的文件路径
        public string? ErrorMessage { get; set; } // 失败时的错误信息
    }
}

/*
 * Saves uploaded file data under a per-day subfolder of a root directory and returns the saved
 * file's relative path. Both public overloads check their input and then hand a stream to the
 * shared private routine. The byte overload first wraps its array in a memory stream. The routine
 * names each file with a fresh GUID so that saves never overwrite each other.
 */
using System;
using System.Threading.Tasks;

namespace brivezo.utils
{
    public static class FileHelper
    {
        // 从字节数组保存
        public static async Task<string> SaveFileAsync(
            string rootPath,
            byte[] fileBytes,
            string fileName,
            string dateFormat = "yyyyMMdd")
        {
            // An empty array is rejected here, before any folder is created.
            if (fileBytes == null || fileBytes.Length == 0)
                throw new ArgumentException("文件数据无效");

            using var stream = new MemoryStream(fileBytes);
            return await SaveStreamAsync(rootPath, stream, fileName, dateFormat);
        }

        // 从流保存
        public static async Task<string> SaveFileAsync(
            string rootPath,
            Stream stream,
            string fileName,
            string dateFormat = "yyyyMMdd")
        {
            // This overload checks fileName, because its extension is kept in the stored name.
            if (stream == null || string.IsNullOrWhiteSpace(fileName))
                throw new ArgumentException("参数无效");

            return await SaveStreamAsync(rootPath, stream, fileName, dateFormat);
        }

        #region 自定义方法

        // 核心保存逻辑
        private static async Task<string> SaveStreamAsync(
            string rootPath,
            Stream stream,
            string originalFileName,
            string dateFormat)
        {
            // 按日期创建子目录 (e.g. 20240520)
            string dateFolder = DateTime.Now.ToString(dateFormat);
            string fullDirectory = Path.Combine(rootPath, dateFolder);
            // CreateDirectory does nothing if the folder already exists, so saves on the same day
            // share one folder.
            Directory.CreateDirectory(fullDirectory);

            // 生成唯一文件名，防止覆盖
            string extension = Path.GetExtension(originalFileName); // 保留原扩展名
            // Only the extension of the original name is kept. For example, "photo.png" becomes 32
            // hex characters followed by ".png", and a name with no extension gives a bare GUID.
            string uniqueName = $"{Guid.NewGuid():N}{extension}"; // N格式为无连字符的32位小写16进制字符串
            string fullPath = Path.Combine(fullDirectory, uniqueName);

            // 写入文件
            await using (var fileStream = new FileStream(fullPath, FileMode.Create, FileAccess.Write))
            {
                // CopyToAsync reads from the stream's current position, so a stream the caller has
                // already read will save only what is left.
                await stream.CopyToAsync(fileStream);
            }

            // The result is relative to rootPath, in the form "<dateFolder>/<guid><ext>", with
            // forward slashes.
            return dateFolder.Replace('\\', '/') + "/" + uniqueName;
        }
        #endregion
    }
}

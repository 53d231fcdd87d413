/*
 * Sets up Serilog as the global logger and wraps it in static helpers that tag each message with
 * the calling method's name. The constructor must run first, because it configures the console and
 * rolling-file sinks and stores the log root in a static property. ToZIPFile uses that root to
 * copy the log folders into a temporary folder, zip them onto the desktop and delete the copy.
 */
using Serilog;
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace brivezo.utils
{
    public class LogHelper
    {
        /// <summary>
        /// This property is static and set only by the constructor, so ToZIPFile depends on an
        /// instance having been created.
        /// </summary>
        static private string? LogPath { get; set; }
        public LogHelper(string logPath) {
            LogPath = logPath;
            // The constructor replaces the process-wide Log.Logger, so creating a second instance
            // reconfigures logging for all callers.
            Log.Logger = new LoggerConfiguration()
            .WriteTo.Console(
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level:u3}] {Message:lj}{NewLine}{Exception}" // 控制台格式
            )
            .WriteTo.File(
                Path.Combine(logPath, "logs/log-.txt"),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 10 * 1024 * 1024,
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 10)
            .CreateLogger();  
        }

        /// <summary>
        /// When methodName is not passed, the compiler fills in the calling member's name.
        /// </summary>
        public static void LogInfo(string message, Exception? ex = null, [CallerMemberName] string methodName = "")
             => Log.Information(ex, "[方法: {MethodName}] {Message}", methodName, message);

        public static void LogError(string message, Exception? ex = null, [CallerMemberName] string methodName = "")
            => Log.Error(ex, "[方法: {MethodName}] {Message}", methodName, message);

        public static void LogWarning(string message, Exception? ex = null, [CallerMemberName] string methodName = "")
            => Log.Warning(ex, "[方法: {MethodName}] {Message}", methodName, message);

        public void Dispose() => Log.CloseAndFlush();

        public static string ToZIPFile()
        {
            // The temporary folder name includes the time down to the second, and overwrite: true
            // lets a second call in the same second reuse it.
            string tempDir = Path.Combine(LogPath, DateTime.Now.ToString("yyyyMMddHHmmss")+"_tmp");
            if (!Directory.Exists(tempDir))
                Directory.CreateDirectory(tempDir);

            // Both the "logs" and "log" subfolders must exist, because Directory.GetFiles throws
            // for a missing folder.
            foreach (var file in Directory.GetFiles(Path.Combine(LogPath, "logs")))
            {
                File.Copy(file, Path.Combine(tempDir, Path.GetFileName(file)), overwrite: true);
            }

            foreach (var file in Directory.GetFiles(Path.Combine(LogPath, "log")))
            {
                File.Copy(file, Path.Combine(tempDir, Path.GetFileName(file)), overwrite: true);
            }

            // 获取桌面路径（兼容不同操作系统）
            string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string zipPath = Path.Combine(desktopDir, DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_logs.zip");  // 更改zip路径为桌面

            // CreateFromDirectory zips only the copied files, so the live log files are never
            // opened by the zip step.
            ZipFile.CreateFromDirectory(tempDir, zipPath); // 压缩文件夹
            Directory.Delete(tempDir, recursive: true); // 删除临时文件夹
            return zipPath;
        }
    }
}

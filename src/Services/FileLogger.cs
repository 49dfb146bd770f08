using System.IO;

namespace MelreRix.Services;

/// <summary>
/// 崩溃日志：把未处理异常追加到 %AppData%\MelreRix\crash.log（与 config.json 同目录）。
/// </summary>
public static class FileLogger
{
    private static readonly object Gate = new();

    /// <summary>追加一行带时间戳的错误记录；写入失败时静默忽略。</summary>
    public static void Error(string message)
    {
        try
        {
            // The folder is resolved on each call, so it follows %AppData% even if that changes
            // after start-up, the same way AppConfig resolves its file.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelreRix");
            // Unhandled exceptions can arrive from several threads at once; the lock keeps their
            // lines from interleaving.
            lock (Gate)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "crash.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\n");
            }
        }
        // It is called from the unhandled-exception handlers, where a second exception would
        // end the process, so IO failures are dropped.
        catch { }
    }
}

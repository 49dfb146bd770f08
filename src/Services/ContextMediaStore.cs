using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace MelreRix.Services
{
    /// <summary>
    /// AI 上下文与发送链路用的媒体临时目录：把图片/视频/语音 URL 下载到本地，
    /// 只删除自己目录里的文件，并定期清理过期文件。
    /// </summary>
    public static class ContextMediaStore
    {
        /// <summary>媒体临时目录（%TEMP%\MelreRix\context_media，ConfigClearService 清空同一目录）。</summary>
        public static string MediaDir { get; } = Path.Combine(Path.GetTempPath(), "MelreRix", "context_media");

        /// <summary>
        /// One client is shared by every download here, so the 60 s timeout applies to each request
        /// made through this class.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        /// <summary>下载图片到媒体目录，返回本地路径；失败返回 null。</summary>
        public static Task<string?> DownloadImageAsync(string url) => DownloadToFileAsync(url, ".jpg");

        /// <summary>下载视频到媒体目录，返回本地路径；失败返回 null。</summary>
        public static Task<string?> DownloadVideoAsync(string url) => DownloadToFileAsync(url, ".mp4");

        /// <summary>下载语音到媒体目录，返回本地路径；失败返回 null。</summary>
        public static Task<string?> DownloadAudioAsync(string url) => DownloadToFileAsync(url, ".silk");

        /// <summary>下载 URL 的全部字节（不落盘）；失败返回 null。</summary>
        public static async Task<byte[]?> DownloadImageBytesAsync(string url)
        {
            try
            {
                // A relative or malformed URL makes building the request throw, and like any HTTP
                // failure it is caught below and returned as null.
                using var req = await BuildRequestAsync(url);
                using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
                if (!resp.IsSuccessStatusCode) return null;
                return await resp.Content.ReadAsByteArrayAsync();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>删除媒体目录内的文件；目录外的路径一律不动。</summary>
        public static void DeleteOwned(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                var full = Path.GetFullPath(path);
                // The trailing separator stops a sibling folder such as context_media2 from
                // passing the prefix test. The comparison ignores case, as Windows paths do.
                var dir = Path.GetFullPath(MediaDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (full.StartsWith(dir, StringComparison.OrdinalIgnoreCase) && File.Exists(full))
                    File.Delete(full);
            }
            catch { }
        }

        /// <summary>删除媒体目录里最后写入时间早于 maxAge 的文件。</summary>
        public static void CleanupStale(TimeSpan maxAge)
        {
            try
            {
                if (!Directory.Exists(MediaDir)) return;
                // Times are compared in UTC. With a maxAge of one hour, any file last written more
                // than an hour ago is removed.
                var cutoff = DateTime.UtcNow - maxAge;
                // Only files directly in the folder are checked, not subfolders.
                foreach (var f in Directory.GetFiles(MediaDir))
                {
                    // Each file has its own try, so a locked file is skipped and the rest are
                    // still checked.
                    try { if (File.GetLastWriteTimeUtc(f) < cutoff) File.Delete(f); }
                    catch { }
                }
            }
            catch { }
        }

        private static async Task<string?> DownloadToFileAsync(string url, string defaultExt)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            string? path = null;
            try
            {
                using var req = await BuildRequestAsync(url);
                using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
                if (!resp.IsSuccessStatusCode) return null;
                var bytes = await resp.Content.ReadAsByteArrayAsync();
                // An empty body counts as a failure, and no file is created.
                if (bytes.Length == 0) return null;

                // This runs on every download, because the folder may have been cleared and
                // removed since the last one.
                Directory.CreateDirectory(MediaDir);
                var ext = ExtensionOf(bytes, resp.Content.Headers.ContentType?.MediaType, req.RequestUri!, defaultExt);
                // A local timestamp plus a GUID, so two downloads in the same second still get
                // different names.
                path = Path.Combine(MediaDir, $"{DateTime.Now:yyyyMMddHHmmss}_{Guid.NewGuid():N}{ext}");
                await File.WriteAllBytesAsync(path, bytes);
                return path;
            }
            catch
            {
                // path is set only just before the write, so this removes a partial file. Failures
                // before that point leave nothing on disk.
                if (path != null) DeleteOwned(path);
                return null;
            }
        }

        private static async Task<HttpRequestMessage> BuildRequestAsync(string url)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.TryAddWithoutValidation("User-Agent", "QQ/8.9.90.13456 (Windows NT 10.0; Win64; x64)");
            var host = req.RequestUri!.Host;
            if (host.EndsWith("qq.com", StringComparison.OrdinalIgnoreCase) || host.EndsWith("qq.com.cn", StringComparison.OrdinalIgnoreCase))
                req.Headers.TryAddWithoutValidation("Referer", "https://qun.qq.com/");
            // The QQ media host serves bot attachments only with the bot's token, as MonitorService does.
            if (QQOfficialService.ActiveInstance is { } official)
            {
                // If the token cannot be attached, the request still goes out without it.
                try { await official.AuthorizeMediaRequestAsync(req); }
                catch { }
            }
            return req;
        }

        /// <summary>按字节魔数识别图片类型（PNG/JPEG/GIF/WebP）；无法识别返回 null。</summary>
        public static (string mime, string ext)? DetectImageType(byte[] b)
        {
            if (b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return ("image/png", ".png");
            if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return ("image/jpeg", ".jpg");
            if (b.Length >= 6 && b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46) return ("image/gif", ".gif");
            if (b.Length >= 12 && b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46
                && b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50) return ("image/webp", ".webp");
            return null;
        }

        /// <summary>按字节魔数、Content-Type、URL 后缀依次确定扩展名。</summary>
        private static string ExtensionOf(byte[] b, string? mime, Uri uri, string fallback)
        {
            if (DetectImageType(b) is { } image) return image.ext;
            // Same RIFF layout as the WebP check, but bytes 8–11 mark a WAV file.
            if (b.Length >= 12 && b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46
                && b[8] == 0x57 && b[9] == 0x41 && b[10] == 0x56 && b[11] == 0x45) return ".wav";
            // The byte signature wins over the Content-Type header, and the header wins over the
            // URL suffix.
            switch (mime?.ToLowerInvariant())
            {
                case "video/mp4": return ".mp4";
                case "audio/mpeg": return ".mp3";
                case "audio/wav": case "audio/x-wav": return ".wav";
                case "audio/amr": return ".amr";
            }
            var ext = Path.GetExtension(uri.AbsolutePath);
            // The URL path is read without its query. A suffix of 2 to 5 characters, counting the
            // dot, is kept: .jpeg is used, but .backup or a bare dot falls back to defaultExt.
            return ext.Length is > 1 and <= 5 ? ext.ToLowerInvariant() : fallback;
        }
    }
}

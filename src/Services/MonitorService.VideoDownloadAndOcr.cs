/*
 * Turns a message segment into a local video file and reads text from images with the Windows
 * Runtime OCR engine. DownloadVideoAsync prefers an http(s) URL, saving it to a uniquely named
 * temp file that the caller is told to delete, and otherwise falls back to an existing local path
 * that the caller must keep. RunWindowsOcrAsync picks an engine, can upscale small images into a
 * temp PNG, decodes to a BGRA8 bitmap and recognizes it. OCR failures are logged and give an empty
 * string, and the temp PNG is removed afterwards.
 */
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using MelreRix.Models;

namespace MelreRix.Services;

public partial class MonitorService : IDisposable
{
    /// <summary>
    /// 下载视频：优先下载 URL 视频，无 URL 时使用本地文件
    /// </summary>
    private async Task<(string path, bool shouldDelete)?> DownloadVideoAsync(MessageSegment seg, string groupId, string userId)
    {
        // A null Data or null value becomes an empty string, so the checks below treat it as
        // absent.
        var url = seg.Data?["url"]?.ToString() ?? "";
        var localFile = seg.Data?["file"]?.ToString() ?? "";
        // The case-insensitive "http" prefix also matches https URLs.
        if (!string.IsNullOrEmpty(url) && url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // The whole video is buffered in memory before it is written to disk.
                var bytes = await SharedHttp.GetByteArrayAsync(url);
                var tempDir = Path.Combine(Path.GetTempPath(), "MelreRix", "videos");
                Directory.CreateDirectory(tempDir);
                // A Guid in the name keeps concurrent downloads from overwriting each other.
                var tempPath = Path.Combine(tempDir, $"vid_{Guid.NewGuid()}.mp4");
                await File.WriteAllBytesAsync(tempPath, bytes);
                // Elapsed milliseconds are shown as seconds, e.g. 2345 ms logs as 2.3.
                AddLog(LogType.Info, $"视频下载成功, 大小={bytes.Length}字节, 耗时{sw.ElapsedMilliseconds / 1000.0:F1}秒",
                    groupId, userId);
                return (tempPath, true);
            }
            catch (Exception ex)
            {
                AddLog(LogType.Error, $"视频下载失败: {ex.Message}", groupId, userId);
                // A failed URL download returns null without trying the local file.
                return null;
            }
        }

        // shouldDelete is false because this file is not a temp copy made here.
        if (!string.IsNullOrEmpty(localFile) && File.Exists(localFile))
            return (localFile, false);

        AddLog(LogType.Warning, "无法获取视频数据", groupId, userId);
        return null;
    }

    /// <summary>
    /// Windows Runtime OCR — 本机直接调用 `Windows.Media.Ocr.OcrEngine`，不经子进程。
    /// </summary>
    private async Task<string> RunWindowsOcrAsync(string imagePath, string groupId, string userId, bool suppressLog = false, bool compactLines = false)
    {
        string? tempPath = null;
        try
        {
            // Text-line mode tries an en-US engine first and falls back to GetOcrEngine if that
            // cannot be created.
            var engine = compactLines
                ? (Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language("en-US")) ?? GetOcrEngine())
                : GetOcrEngine();
            if (engine == null)
            {
                AddLog(LogType.Warning, $"图片文字监控：本机 OCR 不可用（需在系统设置→时间和语言→语言中安装中文语言包），按无文字处理", groupId, userId);
                return "";
            }

            // 文字行模式：小图放大三倍并补白边，提升紧凑文字识别稳定性
            if (compactLines)
            {
                using var source = Image.FromFile(imagePath);
                // Only images with both sides at most 1000 are upscaled; larger ones are read from
                // the original path.
                if (source.Width <= 1000 && source.Height <= 1000)
                {
                    var scale = 3;
                    var pad = 40;
                    // For example, a 200x50 image becomes 680x230: 200*3+80 by 50*3+80, with the
                    // source drawn inside the white border.
                    using var upscaled = new Bitmap(source.Width * scale + pad * 2, source.Height * scale + pad * 2);
                    using (var g = Graphics.FromImage(upscaled))
                    {
                        g.Clear(System.Drawing.Color.White);
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(source, new System.Drawing.Rectangle(pad, pad, source.Width * scale, source.Height * scale));
                    }
                    // tempPath is only set here, so the finally block deletes this PNG and never
                    // the input image.
                    tempPath = Path.Combine(Path.GetTempPath(), $"bridavex_ocr_{Guid.NewGuid()}.png");
                    upscaled.Save(tempPath, System.Drawing.Imaging.ImageFormat.Png);
                }
            }

            // 转为 Windows.Storage.StorageFile 供 WinRT OCR API 读取
            var storageFile = await Windows.Storage.StorageFile.GetFileFromPathAsync(tempPath ?? imagePath);
            using var stream = await storageFile.OpenAsync(Windows.Storage.FileAccessMode.Read);
            var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
            var softwareBitmap = await decoder.GetSoftwareBitmapAsync(
                Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);

            Windows.Media.Ocr.OcrResult result;
            try
            {
                result = await engine.RecognizeAsync(softwareBitmap);
            }
            finally
            {
                // The bitmap is released even if recognition throws.
                softwareBitmap.Dispose();
            }

            if (compactLines)
                return string.Join("\n", result.Lines.Select(line => string.Concat(line.Words.Select(word => word.Text))));
            return result.Text ?? "";
        }
        catch (Exception ex)
        {
            AddLog(LogType.Warning, $"图片文字监控：OCR识别失败（按无文字处理）: {ex.Message}", groupId, userId);
            return "";
        }
        finally
        {
            if (tempPath != null)
            {
                // Delete errors are swallowed so that cleanup cannot replace the returned text
                // with an exception.
                try { File.Delete(tempPath); } catch { }
            }
        }
    }
}

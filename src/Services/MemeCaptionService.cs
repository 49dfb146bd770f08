/*
 * Runs a captioning flow for each group and user pair: StartSession opens it waiting for an image,
 * SetImageAsync downloads the image and moves it to waiting for text, and RenderAsync draws the
 * text onto that image on a worker thread and ends the session. Sessions live in a concurrent
 * dictionary keyed by group and user, and every lookup goes through TryGetSession, which also
 * drops any session idle past the timeout. Removing a session deletes its downloaded image through
 * ContextMediaStore. Calls made out of order return a failure message and leave the session
 * unchanged.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace MelreRix.Services
{
    /// <summary>
    /// 表情包配文：每个（群, 用户）一个会话——触发后等图片，收到图片后等文字，再把文字画到图上输出 PNG。
    /// 会话超过 MemeCaptionTimeoutMinutes 未推进即失效。
    /// </summary>
    public class MemeCaptionService
    {
        /// <summary>
        /// Mutable per-user state; its fields are written by the async calls without a lock.
        /// </summary>
        private sealed class Session
        {
            public MemeCaptionStage Stage = MemeCaptionStage.WaitingImage;
            public string? ImagePath;
            /// <summary>
            /// Only creation and SetImageAsync refresh this, so the text must arrive within the
            /// timeout counted from when the image was received.
            /// </summary>
            public DateTime LastActive = DateTime.Now;
        }

        private readonly AppConfig _config;
        /// <summary>
        /// Keys come from Key below; a restarted session replaces the old entry under the same key.
        /// </summary>
        private readonly ConcurrentDictionary<string, Session> _sessions = new();

        public MemeCaptionService(AppConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Group "123" and user "456" give "123|456".
        /// </summary>
        private static string Key(string groupId, string userId) => groupId + "|" + userId;

        /// <summary>开始（或重新开始）配文流程：进入等待图片阶段。</summary>
        public void StartSession(string groupId, string userId)
        {
            // Removing first deletes any image held by an earlier session, so restarting does not
            // leave that file behind.
            RemoveSession(groupId, userId);
            _sessions[Key(groupId, userId)] = new Session();
        }

        /// <summary>是否有未超时的配文会话。</summary>
        public bool HasSession(string groupId, string userId) => TryGetSession(groupId, userId, out _);

        /// <summary>会话当前阶段（无会话时视为等待图片）。</summary>
        public MemeCaptionStage GetStage(string groupId, string userId)
            => TryGetSession(groupId, userId, out var s) ? s.Stage : MemeCaptionStage.WaitingImage;

        /// <summary>结束会话并删除下载的原图。</summary>
        public void RemoveSession(string groupId, string userId)
        {
            // TryRemove succeeds for only one caller, so when two removals race the image is
            // deleted once.
            if (_sessions.TryRemove(Key(groupId, userId), out var s) && s.ImagePath != null)
                ContextMediaStore.DeleteOwned(s.ImagePath);
        }

        /// <summary>收图：下载到媒体目录，进入等待文字阶段；Message 为提示用户输入文字的话。</summary>
        public async Task<(bool Success, string Message)> SetImageAsync(string groupId, string userId, string imageUrl)
        {
            // A session that has timed out is removed here and reported as missing.
            if (!TryGetSession(groupId, userId, out var s)) return (false, "配文会话不存在或已超时");
            if (s.Stage != MemeCaptionStage.WaitingImage) return (false, "当前不在等待图片阶段");
            if (string.IsNullOrWhiteSpace(imageUrl)) return (false, "图片地址为空");
            string? path;
            // On a download failure the stage stays WaitingImage, so the user can send another
            // image.
            try { path = await ContextMediaStore.DownloadImageAsync(imageUrl); }
            catch (Exception ex) { return (false, "图片下载失败: " + ex.Message); }
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return (false, "图片下载失败");
            s.ImagePath = path;
            s.Stage = MemeCaptionStage.WaitingText;
            s.LastActive = DateTime.Now;
            // A blank configured prompt falls back to the built-in text.
            return (true, string.IsNullOrWhiteSpace(_config.MemeCaptionWaitingTextText) ? "收到图片啦，请回复要配的文字~" : _config.MemeCaptionWaitingTextText);
        }

        /// <summary>把文字画到图上，输出 PNG 路径；成功后会话结束（调用方只在失败时移除会话）。</summary>
        public async Task<(bool Success, string OutputPath, string Message)> RenderAsync(string groupId, string userId, string text)
        {
            if (!TryGetSession(groupId, userId, out var s)) return (false, "", "配文会话不存在或已超时");
            if (s.Stage != MemeCaptionStage.WaitingText || s.ImagePath == null) return (false, "", "还没有收到图片");
            if (string.IsNullOrWhiteSpace(text)) return (false, "", "文字内容为空");
            try
            {
                // The path is copied out before the worker starts, so Draw reads a fixed value
                // even if the session is removed meanwhile.
                string imagePath = s.ImagePath;
                // GDI+ drawing and file IO block, so they run on the thread pool; the caption is
                // trimmed first.
                string output = await Task.Run(() => Draw(imagePath, text.Trim()));
                // Draw has already read the source into memory, so deleting it along with the
                // session is harmless.
                RemoveSession(groupId, userId);
                return (true, output, "");
            }
            catch (Exception ex)
            {
                // The session keeps its stage and image here; removing it on failure is left to
                // the caller.
                return (false, "", "图片合成失败: " + ex.Message);
            }
        }

        private bool TryGetSession(string groupId, string userId, out Session session)
        {
            if (!_sessions.TryGetValue(Key(groupId, userId), out var found)) { session = null!; return false; }
            session = found;
            // A zero or negative setting means 5 minutes; a session last active at 10:00 then
            // stays valid until 10:05 inclusive.
            int minutes = _config.MemeCaptionTimeoutMinutes > 0 ? _config.MemeCaptionTimeoutMinutes : 5;
            if (DateTime.Now - session.LastActive <= TimeSpan.FromMinutes(minutes)) return true;
            RemoveSession(groupId, userId);
            return false;
        }

        /// <summary>GDI+ 绘制：居中对齐，按位置放在顶部/居中/底部，先描边后填充；文字放不下时缩小字号。</summary>
        private string Draw(string imagePath, string text)
        {
            // Loading from a copy in memory leaves the source file unlocked, so it can be deleted.
            using var ms = new MemoryStream(File.ReadAllBytes(imagePath));
            using var src = Image.FromStream(ms);
            // Copying into a 32-bit ARGB bitmap gives a surface GDI+ can draw on even when the
            // source uses an indexed format.
            using var bmp = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            g.DrawImage(src, 0, 0, src.Width, src.Height);

            using var family = ResolveFontFamily(_config.MemeCaptionFontName);
            // The margin is 4% of the shorter side, at least 6 pixels: 800×600 gives 24, so the
            // text box is 752×552 at (24, 24).
            float margin = Math.Max(6f, Math.Min(src.Width, src.Height) * 0.04f);
            var box = new RectangleF(margin, margin, src.Width - margin * 2, src.Height - margin * 2);
            // Text is centred horizontally; "top" and "center" pick the vertical place, and any
            // other value, or none, puts it at the bottom.
            using var format = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = (_config.MemeCaptionPosition ?? "bottom").Trim().ToLowerInvariant() switch
                {
                    "top" => StringAlignment.Near,
                    "center" => StringAlignment.Center,
                    _ => StringAlignment.Far
                }
            };

            // Without a configured size it is width/12, at least 16: 600 pixels wide gives 50, 120
            // wide gives 16.
            float size = _config.MemeCaptionFontSize > 0 ? _config.MemeCaptionFontSize : Math.Max(16f, src.Width / 12f);
            using var path = new GraphicsPath();
            // AddString wraps inside the box, so only height or overflow width fails; each pass
            // shrinks the size to 90% (50, 45, 40.5, …) until it fits or reaches 8.
            while (true)
            {
                path.Reset();
                path.AddString(text, family, (int)FontStyle.Bold, size, box, format);
                var bounds = path.GetBounds();
                if (size <= 8f || (bounds.Height <= box.Height && bounds.Width <= box.Width)) break;
                size *= 0.9f;
            }

            // A stroke width of zero or less draws no outline.
            float stroke = _config.MemeCaptionStrokeWidth;
            if (stroke > 0)
            {
                // The pen is centred on the outline, so twice the width leaves the set width outside the fill.
                using var pen = new Pen(ParseColor(_config.MemeCaptionStrokeColor, Color.Black), stroke * 2) { LineJoin = LineJoin.Round };
                g.DrawPath(pen, path);
            }
            // Filling after the stroke covers the inner half of the pen, leaving only the outer
            // outline visible.
            using (var brush = new SolidBrush(ParseColor(_config.MemeCaptionTextColor, Color.White)))
                g.FillPath(brush, path);

            Directory.CreateDirectory(ContextMediaStore.MediaDir);
            // The GUID keeps names unique when two renders finish within the same second.
            string output = Path.Combine(ContextMediaStore.MediaDir, $"meme_{DateTime.Now:yyyyMMddHHmmss}_{Guid.NewGuid():N}.png");
            bmp.Save(output, ImageFormat.Png);
            return output;
        }

        /// <summary>
        /// Tries the configured name, then two CJK fonts, then the generic sans-serif; the
        /// FontFamily constructor throws ArgumentException for a font that is not installed. The
        /// caller disposes the result.
        /// </summary>
        private static FontFamily ResolveFontFamily(string? name)
        {
            foreach (var candidate in new[] { name, "Microsoft YaHei", "SimHei" })
            {
                if (string.IsNullOrWhiteSpace(candidate)) continue;
                try { return new FontFamily(candidate.Trim()); }
                catch (ArgumentException) { /* font not installed */ }
            }
            return new FontFamily(GenericFontFamilies.SansSerif);
        }

        /// <summary>
        /// FromHtml accepts hex forms such as "#RRGGBB" and named colours; blank or unparsable text
        /// gives the fallback.
        /// </summary>
        private static Color ParseColor(string? text, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            try { return ColorTranslator.FromHtml(text.Trim()); }
            catch { return fallback; }
        }
    }
}

/*
 * Sends outgoing bot messages to the official API. SendAsync first turns CQ @ codes into platform
 * mention tags (in groups) or nicknames (in private chats). It then splits the content into text
 * runs and media CQ segments and delivers them one post at a time, in order, stopping at the first
 * failure. Text and Markdown go through a content-safety check, and a rejected Markdown post is
 * resent as plain text. Media is uploaded for a file_info and posted as msg_type 7, while cards go
 * out as Markdown or as an uploaded rendered PNG. Every post passes through PostMessageAsync,
 * which gives each reply to a source msg_id its own rising seq and refuses any seq above five.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelreRix.Models;

namespace MelreRix.Services
{
    /// <summary>
    /// QQ 官方消息「统一发送编排层」。
    ///
    /// 统一处理被动/主动消息差异、内容安全过滤、CQMSG 媒体片段解析与多图顺序投递、
    /// 被动 msg_seq 独立生成（上限 5）。适配器（OneBot/C#/官方）通过独立端口调用本编排，
    /// 业务代码禁止直接用 HttpClient 发送消息或直接操作 OneBot 端口。
    /// </summary>
    public class SendOrchestrator
    {
        // QQ 官方规定：同一条被动消息最多回复 5 次
        private const int MaxPassivePerMsgId = 5;

        /// <summary>
        /// Performs every upload and every post made by this class; downloads go through
        /// ContextMediaStore instead.
        /// </summary>
        private readonly QQOfficialService _official;
        /// <summary>
        /// Built from the config in the constructor. It is consulted by SendTextCoreAsync and
        /// SendMarkdownCoreAsync only, so media posts and card posts are not checked.
        /// </summary>
        private readonly ContentSafetyFilter _safety;
        /// <summary>
        /// Maps a source msg_id to the last msg_seq handed out for it. NextPassiveSeq empties it
        /// wholesale once it holds more than 1000 entries.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _passiveSeq = new ConcurrentDictionary<string, int>();
        /// <summary>
        /// Used only by the card image path. The key is the first 32 hex chars of the PNG's
        /// SHA-256, then "|" and a target tag. The value holds the file_info and the UTC upload
        /// time, and entries older than MediaCacheTtlMinutes count as missing.
        /// </summary>
        private readonly ConcurrentDictionary<string, (string FileInfo, DateTime At)> _mediaCache
            = new ConcurrentDictionary<string, (string, DateTime)>();
        /// <summary>
        /// Applies both to single lookups and to the bulk sweep in CachedMedia.
        /// </summary>
        private const int MediaCacheTtlMinutes = 30;

        // 匹配 [CQ:image,...] / [CQ:record,...] / [CQ:video,...] 等片段
        private static readonly Regex CqRegex = new Regex(@"\[CQ:([a-zA-Z0-9_.\-]+)([^\]]*)\]", RegexOptions.Compiled);
        private static readonly Regex CqKvRegex = new Regex(@"(?<key>[^=,\]]+)=(?<val>[^,\]]*)", RegexOptions.Compiled);

        // 卡片降级：Markdown 图片语法与裸图片 URL（mime 兜底用）
        private static readonly Regex MdImageRegex = new Regex(
            @"!\[(?<alt>[^\]]*)\]\((?<url>https?://[^)\s]+)\)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// The lookbehind skips a URL placed right after '(', so image links already rewritten to
        /// ![alt](platform) in step ① are not matched again. A match stops at whitespace, angle
        /// brackets, quotes and the listed punctuation.
        /// </summary>
        private static readonly Regex BareUrlRegex = new Regex(
            @"(?<![(])https?://[^\s<>""，。；）)]+",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        // QQ 官方 Markdown 仅接受平台引用图（字节校验），因此将 Markdown 图片的 URL
        // 经富媒体上传管线换取平台 image URL 再嵌入（已换取的结果缓存）。
        private static readonly ConcurrentDictionary<string, string> MdImageRefCache
            = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 内容里出现的无扩展名图片 URL（哔咔等静态文件服务）。已拉取且确认非图片的
        /// URL 永久记忆，避免每条消息重复下载整链（整条插件处理线程约 10s 卡顿根因）。
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> NonImageUrlCache
            = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        // [CQ:at,qq=x] 与 OneBot at 标签
        private static readonly Regex CqAtRegex = new Regex(
            @"\[CQ:at,qq=(?<q>[^\],\]]*)\]", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches exactly the tag that NormalizeAtMentions emits for groups. It is used only when
        /// a Markdown post falls back to plain text.
        /// </summary>
        private static readonly Regex AtTagRegex = new Regex(
            @"<qqbot-at-user\s+id=""(?<id>[^""]*)""\s*/>", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>发送日志（成功/失败/拦截，供 UI 显示）。</summary>
        public event EventHandler<string>? OnSendLog;
        /// <summary>发送被安全过滤拦截时触发。</summary>
        public event EventHandler<string>? OnBlocked;

        /// <summary>
        /// The config is used only to build the safety filter and is not kept.
        /// </summary>
        public SendOrchestrator(AppConfig config, QQOfficialService official)
        {
            // Stored for all later uploads and posts.
            _official = official;
            _safety = new ContentSafetyFilter(config);
        }

        #region 统一发送入口

        /// <summary>
        /// 统一发送入口：解析 CQMSG 文本/图片/语音/视频段 → 安全过滤 →
        /// 根据被动/主动决定是否带 msg_id，媒体先上传换取 file_info 再投递，文本直接投递。
        /// </summary>
        public async Task<(bool Success, string Error)> SendAsync(SendContext ctx, string content)
        {
            // Empty or whitespace-only content fails before any parsing or posting.
            if (string.IsNullOrWhiteSpace(content))
                return FailLog("发送内容为空");

            // 源 OneBot 生成的 CQ at 码转换为 QQ 官方 Markdown at 标记，确保 @ 真正生效
            content = NormalizeAtMentions(ctx, content);

            // Mentions are already converted at this point, so no [CQ:at] code reaches the segment
            // list. Text between CQ codes becomes its own segment, and the original order is kept.
            var segments = ParseSegments(content);
            // Any non-empty MsgId makes the send a passive reply; null or empty makes it
            // proactive.
            bool isPassive = !string.IsNullOrEmpty(ctx.MsgId);

            // QQ 官方私聊不支持主动消息（无 msg_id 即主动），直接拒绝
            if (!isPassive && ctx.IsPrivate)
                return FailLog("私聊不支持主动消息");

            // 依次投递每个段（文本合并段内连续文本；媒体按片段依次上传+投递，支持多图顺序）
            foreach (var seg in segments)
            {
                (bool ok, string err) result;
                // Only image, record and video CQ codes take the media path. Any other CQ code is
                // posted as its raw bracketed text.
                if (seg.IsCq && IsMedia(seg.Type))
                {
                    // Each segment is a separate post, so in a reply every segment uses up one of
                    // the five passive slots per msg_id.
                    result = await SendMediaAsync(ctx, seg, isPassive);
                }
                else
                {
                    // A non-media CQ code is sent exactly as written, including its brackets.
                    string text = seg.IsCq ? seg.Raw : seg.Text;
                    // Whitespace-only text is skipped. For example, two image codes separated by a
                    // space give two image posts and no text post.
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    result = await SendTextCoreAsync(ctx, text, isPassive);
                }
                // Segments posted before the failure stay sent. Only the first error is returned,
                // and the remaining segments are not attempted.
                if (!result.ok)
                {
                    OnSendLog?.Invoke(this, $"[发送编排] 失败: {result.err}");
                    return (false, result.err);
                }
            }
            // The count includes segments that were skipped as whitespace.
            OnSendLog?.Invoke(this, $"[发送编排] 发送完成（{(isPassive ? "被动" : "主动")}，{segments.Count} 段）");
            return (true, "");
        }

        /// <summary>
        /// 被动回复文本（带源消息 msg_id），用于 on_message 处理里回复用户。
        /// </summary>
        public Task<(bool Success, string Error)> ReplyTextAsync(QQOfficialMessageEventArgs src, string text)
        {
            // Copying the source ids makes the reply passive; SendAsync does the parsing and
            // delivery.
            return SendAsync(new SendContext
            {
                MsgId = src.MessageId,
                GroupId = src.GroupId,
                UserId = src.UserId,
                IsPrivate = src.IsPrivate
            }, text);
        }

        /// <summary>
        /// 被动回复 Markdown（带源消息 msg_id），用于插件用 markdown 参数回复。
        /// </summary>
        public Task<(bool Success, string Error)> ReplyMarkdownAsync(QQOfficialMessageEventArgs src, string markdown)
        {
            // Bypasses segment parsing, so any CQ media codes inside the Markdown are sent as
            // literal text rather than uploaded.
            return SendMarkdownCoreAsync(new SendContext
            {
                MsgId = src.MessageId,
                GroupId = src.GroupId,
                UserId = src.UserId,
                IsPrivate = src.IsPrivate
            }, markdown);
        }

        /// <summary>
        /// 发送 Markdown（自动判定被动/主动）。
        /// </summary>
        public Task<(bool Success, string Error)> SendMarkdownAsync(SendContext ctx, string markdown)
            => SendMarkdownCoreAsync(ctx, markdown);

        /// <summary>
        /// 发送含图片的 Markdown。
        /// 嵌入 URL 只能是平台 image URL——外链 URL 一律 50015911 拒收（字节校验）。
        /// 故先将 Markdown 里的图片与裸图片 URL 逐一经上传管线换取平台图片地址，
        /// 以 ![alt](平台地址) 嵌入后再发 Markdown。
        /// 图片换取失败时该图片降级为文字。
        /// </summary>
        public async Task<(bool Success, string Error)> SendMarkdownWithImagesAsync(
            SendContext ctx, string markdown)
        {
            // Null Markdown is treated as empty text.
            string result = markdown ?? "";

            // ① Markdown 图片语法 ![alt](url)
            foreach (Match m in MdImageRegex.Matches(result))
            {
                // If the exchange fails, the whole image link collapses to its alt text, which may
                // be empty.
                var alt = m.Groups["alt"].Value;
                // Results are cached by URL, so an image seen in an earlier message is not
                // downloaded or uploaded again.
                var platform = await ToMarkdownImageRefAsync(m.Groups["url"].Value);
                string replacement = string.IsNullOrEmpty(platform)
                    ? alt
                    : $"![{alt}]({platform})";
                // Replace rewrites every identical occurrence at once. A later duplicate match
                // then finds nothing left to replace, and its lookup hits the cache.
                result = result.Replace(m.Value, replacement);
            }

            // ② 裸图片 URL（站点链接/图片直连）——嵌入必须换平台引用图。
            //    先批量拉取无扩展名 URL（哔咔等静态文件服务常见）：判断非图片的永久记忆，
            //    避免每条消息重复下载整链。
            var fetchedBytes = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            // The matches are taken once from the text left after step ①, so rewriting result
            // inside the loop does not change which URLs are visited.
            foreach (Match m in BareUrlRegex.Matches(result).Cast<Match>().ToList())
            {
                var url = m.Value.TrimEnd('。', '，', '；', ')', '）');
                // URLs already remembered as non-images are neither downloaded nor changed.
                if (string.IsNullOrWhiteSpace(url) || url.StartsWith("qqbot-media://", StringComparison.OrdinalIgnoreCase)
                    || NonImageUrlCache.ContainsKey(url))
                    continue;
                // Deduplicates downloads within this call: a URL that appears twice is fetched
                // once.
                if (!fetchedBytes.TryGetValue(url, out var bytes))
                {
                    bytes = await ContextMediaStore.DownloadImageBytesAsync(url);
                    // A failed download is stored as an empty array, which IsImageBytes rejects.
                    fetchedBytes[url] = bytes ?? Array.Empty<byte>();
                }
                // A failed or empty download also ends up here, so that URL stays remembered as a
                // non-image for the life of the process and remains plain text.
                if (bytes == null || !IsImageBytes(bytes))
                {
                    // The cache is static, so every instance shares what it has learned.
                    NonImageUrlCache[url] = true;   // 已确认非图片——永久记忆
                    continue;
                }
                // Passing the bytes already fetched avoids a second download inside
                // ToMarkdownImageRefAsync.
                var platform = await ToMarkdownImageRefAsync(url, bytes);
                if (string.IsNullOrEmpty(platform)) continue;
                var name = Path.GetFileNameWithoutExtension(new Uri(url).AbsolutePath);
                if (string.IsNullOrWhiteSpace(name)) name = "图片";
                result = result.Replace(m.Value, $"![{name}]({platform})");
            }

            // The rewritten text still goes through mention conversion, the safety check, passive
            // seq handling and the plain-text fallback.
            return await SendMarkdownCoreAsync(ctx, result);
        }

        /// <summary>
        /// 校验字节是否为真实图片（PNG/JPEG/GIF/WebP 魔数），过滤 HTML 错误页等。
        /// </summary>
        private bool IsImageBytes(byte[] bytes)
        {
            // Every check tests the length first, so short or empty arrays return false instead of
            // indexing out of range.
            if (bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50) return true; // PNG
            if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF) return true; // JPEG
            if (bytes.Length >= 6 && bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46) return true; // GIF
            if (bytes.Length >= 12 && bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46
                && bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50) return true; // WebP
            return false;
        }

        /// <summary>
        /// 将图片地址经富媒体上传管线换取平台 image URL，供 Markdown 嵌入。
        /// 成功结果记忆化；失败时输出诊断日志并返回空。
        /// </summary>
        private async Task<string> ToMarkdownImageRefAsync(string url, byte[]? preloadedBytes = null)
        {
            // Lookup is case-insensitive on the original URL. Only successful exchanges are
            // stored, so a failed URL is tried again on the next message.
            if (MdImageRefCache.TryGetValue(url, out var cached)) return cached;

            // When bytes are passed in, no network request is made here.
            var bytes = preloadedBytes ?? await ContextMediaStore.DownloadImageBytesAsync(url);
            if (bytes == null || bytes.Length == 0)
            {
                OnSendLog?.Invoke(this, "[发送编排] 图片下载失败，降级为文字: " + Truncate(url, 80));
                return "";
            }

            // Bytes of no known image type are uploaded as PNG.
            var (mime, ext) = ContextMediaStore.DetectImageType(bytes) ?? ("image/png", ".png");
            // The returned file_info is embedded directly as the Markdown image target.
            var (ok, fileInfo, err) = await _official.UploadMarkdownImageAsync(bytes, mime, "timer" + ext);
            if (!ok)
            {
                OnSendLog?.Invoke(this, "[发送编排] 图片素材上传失败，降级为文字: " + err);
                return "";
            }

            // This static cache has no expiry and is shared by all instances.
            MdImageRefCache[url] = fileInfo;
            return fileInfo;
        }

        /// <summary>
        /// 发送群组纯文本消息（主动消息，无 msg_id）。
        /// </summary>
        public Task<(bool Success, string Error)> SendGroupTextAsync(string groupOpenid, string text)
            => SendAsync(new SendContext { MsgId = null, GroupId = groupOpenid, IsPrivate = false }, text);

        /// <summary>
        /// 发送卡片（自动选择 markdown 渲染或纯图片渲染，发送失败降级纯文本）。
        /// 被动回复传入 ctx.MsgId；主动消息传 null。
        /// </summary>
        /// <param name="ctx">发送上下文（MsgId 为 null → 主动回复）。</param>
        /// <param name="page">卡片页面。</param>
        /// <param name="prefix">临时文件名前缀（如 "pjsk"）。</param>
        /// <param name="keyboard">按钮键盘（可选）。</param>
        /// <param name="fallbackText">发送失败时的降级纯文本（可选，不传则不降级）。</param>
        public async Task<(bool Success, string Error)> SendCardAsync(
            SendContext ctx, CardPage page, string prefix,
            CardKeyboard? keyboard = null, string? fallbackText = null)
        {
            // Rejected before rendering, so no card work is done for a proactive private send.
            bool isPassive = !string.IsNullOrEmpty(ctx.MsgId);
            if (!isPassive && ctx.IsPrivate)
                return FailLog("私聊不支持主动消息");

            // A non-null result selects Markdown rendering; null selects the rendered-image path.
            string? md = CardMarkdown.ToMarkdown(page);
            if (md != null)
            {
                // Posted straight through PostMessageAsync, which skips mention conversion and the
                // safety check applied in SendMarkdownCoreAsync.
                var body = new JObject { ["msg_type"] = 2, ["markdown"] = new JObject { ["content"] = md } };
                // The keyboard is attached only when it has at least one row, and the same test
                // decides the log suffix.
                if (keyboard is { Rows.Count: > 0 })
                    body["keyboard"] = keyboard.ToJObject();
                var (ok, err) = await PostMessageAsync(ctx, body, isPassive);
                if (ok)
                {
                    OnSendLog?.Invoke(this, $"[卡片] 已发送「{Truncate(page.Title, 16)}」(markdown)"
                        + (keyboard is { Rows.Count: > 0 } ? "（带键盘）" : ""));
                    return (true, "");
                }
                OnSendLog?.Invoke(this, $"[卡片] markdown 发送失败: {Truncate(err, 80)}");
                // A failed Markdown card does not try the image path; it goes straight to the
                // fallback text, if one was given.
                return await CardFallbackAsync(ctx, fallbackText, $"markdown发送失败: {err}");
            }

            // ----- 图片降级路径 -----
            return await SendCardImageAsync(ctx, page, prefix, keyboard, fallbackText, isPassive);
        }

        /// <summary>渲染卡片为 PNG → SHA256 缓存 → 上传换取 file_info → Markdown 图片发送。</summary>
        private async Task<(bool Success, string Error)> SendCardImageAsync(
            SendContext ctx, CardPage page, string prefix,
            CardKeyboard? keyboard, string? fallbackText, bool isPassive)
        {
            byte[] png;
            string path;
            // Render returns the path of a file that this method owns. A render failure returns an
            // error without using fallbackText.
            try { path = CardCanvas.Render(page, prefix); }
            catch (Exception ex) { return FailLog($"卡片渲染失败: {ex.Message}"); }

            try
            {
                // The finally block deletes the temp file whether or not the read succeeds; errors
                // from the delete are ignored.
                png = await File.ReadAllBytesAsync(path);
            }
            catch (Exception ex) { return await CardFallbackAsync(ctx, fallbackText, $"卡片图片读取失败: {ex.Message}"); }
            finally { try { File.Delete(path); } catch { } }
            // An empty render fails without using fallbackText.
            if (png.Length == 0) return FailLog("卡片渲染为空图");

            // The target tag makes the same image sent to another chat get its own entry, for
            // example "ABCD…|g123" versus "ABCD…|u456".
            string mediaKey = Convert.ToHexString(SHA256.HashData(png))[..32]
                              + "|" + (ctx.IsPrivate ? $"u{ctx.UserId}" : $"g{ctx.GroupId}");

            // Holds the post error shared by the retry loop and the final fallback.
            string lastError = "";
            // At most two passes. The second pass runs only when the first used a cached file_info
            // and the post was rejected.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                // ----- 上传 / 命中缓存 -----
                string? fileInfo = CachedMedia(mediaKey);
                // Records whether this pass's file_info came from the cache, which is the only
                // case that allows a retry.
                bool fromCache = fileInfo != null;
                if (fileInfo == null)
                {
                    // The Markdown upload is tried first. Media upload is the fallback.
                    var (mdOk, mdFileInfo, mdErr) = await _official.UploadMarkdownImageAsync(
                        png, "image/png", "card.png");
                    if (mdOk)
                    {
                        fileInfo = mdFileInfo;
                    }
                    else
                    {
                        // Markdown 素材管线不可用时回退富媒体上传（file_type=1）
                        OnSendLog?.Invoke(this, $"[卡片] Markdown 素材管线不可用，回退富媒体上传: {Truncate(mdErr, 80)}");
                        // The fallback upload sends the PNG as base64 file_data with file_type 1
                        // and no URL.
                        string b64 = Convert.ToBase64String(png);
                        var (upOk, upFileInfo, upErr) = ctx.IsPrivate
                            ? await _official.UploadUserMediaAsync(ctx.UserId, 1, null, b64)
                            : await _official.UploadGroupMediaAsync(ctx.GroupId, 1, null, b64);
                        // A failed fallback upload ends the card send without trying the second
                        // pass.
                        if (!upOk)
                        {
                            OnSendLog?.Invoke(this, $"[卡片] 媒体上传失败: {upErr}");
                            return await CardFallbackAsync(ctx, fallbackText, $"媒体上传失败: {upErr}");
                        }
                        fileInfo = upFileInfo;
                    }
                    // Results from either pipeline are cached under the same key with a UTC
                    // timestamp.
                    _mediaCache[mediaKey] = (fileInfo!, DateTime.UtcNow);
                }

                // ----- Markdown 图片发送 -----
                var (imgW, imgH) = PngSize(png);
                // The size is added only when a height was read. For example, an 800×600 PNG gives
                // "![img #800px #600px](fileInfo)".
                string sizeHint = imgH > 0 ? $" #{imgW}px #{imgH}px" : "";
                var body = new JObject
                {
                    ["msg_type"] = 2,
                    ["markdown"] = new JObject { ["content"] = $"![img{sizeHint}]({fileInfo})" }
                };
                if (keyboard is { Rows.Count: > 0 })
                    body["keyboard"] = keyboard.ToJObject();

                var (ok, err) = await PostMessageAsync(ctx, body, isPassive);
                if (ok)
                {
                    OnSendLog?.Invoke(this, $"[卡片] 已发送「{Truncate(page.Title, 16)}」(图片)"
                        + (keyboard is { Rows.Count: > 0 } ? "（带键盘）" : ""));
                    return (true, "");
                }

                // Keeps the latest post error for the final fallback message.
                lastError = err;
                // 文件信息过期：使用了缓存则清除并重试一次
                if (fromCache && _mediaCache.TryRemove(mediaKey, out _))
                {
                    OnSendLog?.Invoke(this, $"[卡片] file_info 疑似过期，重新上传重试: {Truncate(err, 80)}");
                    continue;
                }
                // A post that fails with a freshly uploaded file_info is not retried.
                break;
            }

            OnSendLog?.Invoke(this, $"[卡片] markdown 发送失败，降级纯文本: {lastError}");
            // When no fallback text was given, the last post error is returned.
            return await CardFallbackAsync(ctx, fallbackText, lastError);
        }

        /// <summary>发送失败的降级纯文本；无降级文本则失败。</summary>
        private async Task<(bool Success, string Error)> CardFallbackAsync(
            SendContext ctx, string? fallbackText, string err)
        {
            // Without fallback text, the caller's error is returned unchanged.
            if (string.IsNullOrWhiteSpace(fallbackText))
                return (false, err);
            bool isPassive = !string.IsNullOrEmpty(ctx.MsgId);
            // The fallback goes through SendTextCoreAsync, so it is safety-checked and, in a
            // reply, uses up another passive slot.
            return await SendTextCoreAsync(ctx, fallbackText, isPassive);
        }

        /// <summary>读取 PNG 宽高：IHDR 块位于固定偏移（16-19 宽、20-23 高，大端）。</summary>
        private static (int Width, int Height) PngSize(byte[] png)
        {
            // Data shorter than the fixed header returns (0, 0), which suppresses the size hint.
            // The PNG signature is not checked here.
            if (png.Length < 24) return (0, 0);
            // Reads a big-endian 32-bit value. For example, bytes 00 00 03 20 give 800.
            int w = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
            int h = (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];
            return (w, h);
        }

        /// <summary>查富媒体 file_info 缓存（过期清除）；顺便清理失效项。</summary>
        private string? CachedMedia(string key)
        {
            // An expired entry is removed on lookup and treated as a miss.
            if (_mediaCache.TryGetValue(key, out var entry))
            {
                if ((DateTime.UtcNow - entry.At).TotalMinutes < MediaCacheTtlMinutes)
                    return entry.FileInfo;
                _mediaCache.TryRemove(key, out _);
            }
            // The full sweep runs only after more than 300 entries have built up.
            // ConcurrentDictionary allows removal while it is being enumerated.
            if (_mediaCache.Count > 300)
            {
                foreach (var kv in _mediaCache)
                    if ((DateTime.UtcNow - kv.Value.At).TotalMinutes >= MediaCacheTtlMinutes)
                        _mediaCache.TryRemove(kv.Key, out _);
            }
            // Both a missing entry and an expired entry return null.
            return null;
        }

        #endregion

        #region 群消息 @ 标签

        // `<qqbot-at-user id="ouid" />` 是 QQ 官方 Bot 文档的「纯触发型 @」原生标签：
        // 真正派发第二事件 GROUP_AT_MESSAGE_CREATE，且 @ 高亮正常显示并带推送提醒。
        // 注意不能用 `[CQ:at,qq=ouid]`——QQ 官方对该串自动加「@」前缀同时指示 ID 化，
        // 不派发 @（已用 id 前缀链路证实）；群昵称仅在 content 中显示。

        /// <summary>
        /// 私聊把 `[CQ:at,qq=x]` 换为昵称（可读）；群内转为 qqbot-at-user 原生触发标签。
        /// </summary>
        private string NormalizeAtMentions(SendContext ctx, string text)
        {
            // Running this more than once on the same text has no further effect, because its
            // output no longer matches CqAtRegex. That lets SendAsync, SendTextCoreAsync and
            // SendMarkdownCoreAsync each call it.
            return CqAtRegex.Replace(text, m =>
            {
                var qq = m.Groups["q"].Value.Trim();
                // An @all code is dropped entirely rather than sent.
                if (string.Equals(qq, "all", StringComparison.OrdinalIgnoreCase)) return "";
                if (ctx.IsPrivate)
                {
                    // The nickname is looked up first under the private-chat key and then under
                    // any group. If both fail, the code is removed instead of showing a raw id.
                    if (!IdentityCacheService.Instance.TryGetNick(IdentityCacheService.C2CGroupKey, qq, out var nick)
                        && !IdentityCacheService.Instance.TryGetNickAny(qq, out nick))
                        return "";
                    return "@" + nick + " ";
                }
                // The trailing space keeps the tag apart from the text that follows.
                return "<qqbot-at-user id=\"" + qq + "\" /> ";
            });
        }

        /// <summary>
        /// 群 Markdown 被拒降级纯文本前，把 `&lt;qqbot-at-user id=&quot;ouid&quot; /&gt;` 换回可读 `@昵称`
        /// （纯文本里该标签无效，留着用户会看到难看的 XML）。
        /// </summary>
        private string AtTagsToPlainText(string text)
        {
            return AtTagRegex.Replace(text, m =>
            {
                var ouid = m.Groups["id"].Value.Trim();
                // Looks up the nickname across every group key.
                if (!IdentityCacheService.Instance.TryGetNickAny(ouid, out var nick))
                    return "";   // 昵称未知则整个标签去掉
                return "@" + nick + " ";
            });
        }

        /// <summary>统一安全过滤 + 纯文本发送（自动处理 msg_id / seq）；群内含 at 标签时改走 Markdown。</summary>
        private async Task<(bool Success, string Error)> SendTextCoreAsync(SendContext ctx, string text, bool isPassive)
        {
            // Runs again because CardFallbackAsync and SendMarkdownCoreAsync call this directly,
            // without going through SendAsync.
            text = NormalizeAtMentions(ctx, text);

            // The check runs after mention conversion, so the filter sees the tags or nicknames
            // that will actually be posted.
            var (allow, reason) = await _safety.CheckAsync(text);
            if (!allow)
            {
                OnBlocked?.Invoke(this, $"[发送编排] 内容被拦截: {reason}（{Truncate(text, 50)}）");
                return (false, "内容被安全过滤拦截: " + reason);
            }

            // 包含 qqbot-at-user 标签的文本必须 Markdown 发送（纯文本 msg_type=0 不接受 mention_info）
            if (!ctx.IsPrivate && text.Contains("<qqbot-at-user", StringComparison.OrdinalIgnoreCase))
                return await SendMarkdownCoreAsync(ctx, text);

            // Plain text is posted as msg_type 0.
            var body = new JObject { ["content"] = text, ["msg_type"] = 0 };
            return await PostMessageAsync(ctx, body, isPassive);
        }

        /// <summary>统一安全过滤 + Markdown（自动处理 msg_id / seq），失败降级纯文本。</summary>
        private async Task<(bool Success, string Error)> SendMarkdownCoreAsync(SendContext ctx, string markdown)
        {
            // 将 OneBot [CQ:at,qq=x] 转换为 QQ 官方 <qqbot-at-user id="ouid" />
            markdown = NormalizeAtMentions(ctx, markdown);

            // Checks the Markdown after mention conversion and before any post.
            var (allow, reason) = await _safety.CheckAsync(markdown);
            if (!allow)
            {
                OnBlocked?.Invoke(this, $"[发送编排] 内容被拦截: {reason}（{Truncate(markdown, 50)}）");
                return (false, "内容被安全过滤拦截: " + reason);
            }

            // Recomputed here because the public Markdown entry points reach this method without
            // going through SendAsync.
            bool isPassive = !string.IsNullOrEmpty(ctx.MsgId);
            if (!isPassive && ctx.IsPrivate)
                return FailLog("私聊不支持主动消息");

            // Markdown 被拒（如 content 超长）时降级：
            // 1) 先剥 Markdown 记号（##/** 等纯文本里会原样显示成难看的标记）
            // 2) 再把 <qqbot-at-user> 标签换回可读「@昵称」后以纯文本重发
            var body = new JObject
            {
                ["msg_type"] = 2,
                ["markdown"] = new JObject { ["content"] = markdown }
            };
            // Markdown is posted as msg_type 2.
            var (ok, err) = await PostMessageAsync(ctx, body, isPassive);
            if (ok) return (true, "");

            OnSendLog?.Invoke(this, $"[发送编排] Markdown 发送失败，降级为纯文本重发: {err}");
            // Removing the at tags first matters: otherwise, in a group, SendTextCoreAsync would
            // see the tag and route the text straight back to Markdown.
            return await SendTextCoreAsync(ctx, AtTagsToPlainText(StripMarkdownSyntax(markdown)), isPassive);
        }

        /// <summary>将 Markdown 标记降级为纯文本：去掉行首 #{1-6} 与行内 **（其余原样保留）。</summary>
        private static string StripMarkdownSyntax(string s)
        {
            // CRLF is normalised to LF, so the lines are joined back with LF only.
            var lines = s.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
                lines[i] = Regex.Replace(lines[i], @"^\s{0,3}#{1,6}\s+", "").Replace("**", "");
            return string.Join("\n", lines);
        }

        #endregion

        #region 媒体发送（上传取 file_info + msg_type=7）

        /// <summary>
        /// 处理媒体 CQ 段：本地路径读取为 base64 走 file_data；HTTP/HTTPS URL 先下载到本地再走 file_data，下载失败才以 url 直传。
        /// 上传换 file_info 后用 msg_type=7 投递。
        /// </summary>
        private async Task<(bool Success, string Error)> SendMediaAsync(SendContext ctx, MsgSegment seg, bool isPassive)
        {
            // Converts the CQ type into the upload file_type number.
            int fileType = seg.Type switch
            {
                "image" => 1,
                "video" => 2,
                "record" => 3,
                _ => 0
            };
            // Any type without a mapping is rejected before any file work is done.
            if (fileType == 0)
                return (false, "未知媒体类型: [CQ:" + seg.Type + "]");

            // When both are present, url= takes precedence over file=.
            string? raw = !string.IsNullOrWhiteSpace(seg.Url) ? seg.Url! : seg.File;
            if (string.IsNullOrWhiteSpace(raw))
                return (false, "媒体缺少 file/url 参数: " + seg.Raw);

            string? url = null;
            string? fileData = null;
            string? tmpOwned = null;  // 本次下载的本地临时文件，发完（无论成败）即删

            // Remote media is downloaded first so that it can be uploaded as file_data.
            if (raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // QQ 官方上传接口**不支持任何 URL 上传**（传 url 字段一律 empty remote url，
                // 实测印证）；必须先下载转本地路径，再走下方本地文件 Base64 分支。
                string? local = await TryDownloadMediaLocalAsync(seg.Type, raw);
                // A successful download replaces raw with the local path and marks that path for
                // deletion.
                if (local != null)
                {
                    tmpOwned = local;
                    raw = local;
                }
                else
                {
                    // Only a failed download leaves a URL for the upload call.
                    url = raw; // 下载失败才尝试直传（接口实际不支持，兜底而已）
                }
            }

            // A null url means raw is now a local path, either from the segment itself or from the
            // download.
            if (url == null)
            {
                string localPath = StripFileScheme(raw);
                // Relative paths resolve against the process working directory.
                if (!File.Exists(localPath))
                    return (false, "媒体文件不存在: " + localPath);
                try
                {
                    // The whole file is held in memory and base64-encoded as a single string.
                    byte[] bytes = await File.ReadAllBytesAsync(localPath);
                    fileData = Convert.ToBase64String(bytes);
                }
                catch (Exception ex)
                {
                    return (false, "读取媒体文件失败: " + ex.Message);
                }
            }

            // The finally block covers upload and post failures. Earlier returns from the
            // missing-file and read checks happen before it.
            try
            {
            (bool ok, string fileInfo, string err) upload;
            // The target chat type decides between the user and group upload calls.
            if (ctx.IsPrivate)
                upload = await _official.UploadUserMediaAsync(ctx.UserId, fileType, url, fileData);
            else
                upload = await _official.UploadGroupMediaAsync(ctx.GroupId, fileType, url, fileData);

            if (!upload.ok)
                return (false, "媒体上传失败: " + upload.err);

            // The uploaded file_info is posted as msg_type 7.
            var body = new JObject
            {
                ["msg_type"] = 7,
                ["media"] = new JObject { ["file_info"] = upload.fileInfo }
            };
            return await PostMessageAsync(ctx, body, isPassive);
            }
            finally
            {
                // Only a file downloaded by this call is deleted; a caller's own local file is
                // left in place.
                if (tmpOwned != null) ContextMediaStore.DeleteOwned(tmpOwned);
            }
        }

        /// <summary>按媒体类型下载 URL 到 media 临时目录，返回本地路径（失败返回 null）。</summary>
        private static async Task<string?> TryDownloadMediaLocalAsync(string type, string url)
        {
            try
            {
                // Any type without a download helper returns null.
                return type switch
                {
                    "image" => await ContextMediaStore.DownloadImageAsync(url),
                    "video" => await ContextMediaStore.DownloadVideoAsync(url),
                    "record" => await ContextMediaStore.DownloadAudioAsync(url),
                    _ => null
                };
            }
            catch
            {
                // Any download exception becomes null, which sends the caller to the URL branch.
                return null;
            }
        }

        #endregion

        #region 主动/被动消息统一投递

        /// <summary>
        /// 按会话类型选择「群 / 私聊」投递端点，被动消息带 msg_id + 独立 msg_seq（上限 5）。
        /// </summary>
        private async Task<(bool Success, string Error)> PostMessageAsync(SendContext ctx, JObject body, bool isPassive)
        {
            if (isPassive)
            {
                // The seq is taken before posting, so a failed post still uses up its slot. For
                // example, a sixth reply to the same msg_id gets 6 and is refused without a post.
                int seq = NextPassiveSeq(ctx.MsgId!);
                if (seq > MaxPassivePerMsgId)
                    return (false, "被动回复窗口已用完");
                // Only passive posts carry msg_id and msg_seq; proactive bodies are sent
                // unchanged.
                body["msg_id"] = ctx.MsgId;
                body["msg_seq"] = seq;
            }

            (bool ok, string err) result;
            // Private sends go to the user endpoint and all other sends to the group endpoint.
            if (ctx.IsPrivate)
                result = await _official.PostUserMessageAsync(ctx.UserId, body);
            else
                result = await _official.PostGroupMessageAsync(ctx.GroupId, body);

            if (result.ok)
            {
                string target = ctx.IsPrivate ? "用户 " + Truncate(ctx.UserId, 20) : "群 " + Truncate(ctx.GroupId, 20);
                // Only successful posts are logged here; failures are logged by the callers.
                OnSendLog?.Invoke(this, $"[发送编排] 已投递 msg_type={body.Value<int?>("msg_type")} → {target}");
            }
            return result;
        }

        #endregion

        #region 内容解析 / 辅助

        /// <summary>
        /// 将 CQMSG 内容拆分为按序的段：文本连续片段与 [CQ:image/record/video,...] 媒体片段（顺序保留，支持多图）。
        /// </summary>
        private static List<MsgSegment> ParseSegments(string content)
        {
            // For example, "hi[CQ:image,file=a.png]bye" gives a text segment "hi", an image
            // segment with File "a.png", and a text segment "bye".
            var list = new List<MsgSegment>();
            int cursor = 0;
            foreach (Match m in CqRegex.Matches(content))
            {
                // Text before the first code, or between two codes, becomes its own segment.
                if (m.Index > cursor)
                {
                    string text = content.Substring(cursor, m.Index - cursor);
                    if (text.Length > 0)
                        list.Add(new MsgSegment { Text = text });
                }

                // The type is lowercased so that later checks such as IsMedia are
                // case-insensitive.
                var seg = new MsgSegment
                {
                    IsCq = true,
                    Type = m.Groups[1].Value.ToLowerInvariant(),
                    Raw = m.Value
                };
                // 解析 CQ 参数中的 file= 与 url=
                foreach (Match kv in CqKvRegex.Matches(m.Groups[2].Value))
                {
                    string key = kv.Groups["key"].Value.Trim();
                    // CQ escapes are decoded after the value is split out. "&amp;" is decoded
                    // last, so "&amp;#44;" becomes "&#44;" rather than a comma.
                    string val = kv.Groups["val"].Value
                        .Replace("&#44;", ",").Replace("&#91;", "[").Replace("&#93;", "]").Replace("&amp;", "&");
                    if (key.Equals("file", StringComparison.OrdinalIgnoreCase))
                        seg.File = val;
                    else if (key.Equals("url", StringComparison.OrdinalIgnoreCase))
                        seg.Url = val;
                }
                // Every CQ code is kept as a segment, including non-media ones.
                list.Add(seg);
                // Moves past the code so that the next slice of text starts right after it.
                cursor = m.Index + m.Length;
            }
            // Adds any text after the last code; content with no codes becomes a single text
            // segment.
            if (cursor < content.Length)
                list.Add(new MsgSegment { Text = content.Substring(cursor) });
            return list;
        }

        /// <summary>
        /// Exactly these three types take the upload path in SendAsync.
        /// </summary>
        private static bool IsMedia(string cqType)
            => cqType is "image" or "record" or "video";

        private static string StripFileScheme(string s)
        {
            // The three-slash form is checked first so that all three slashes are stripped
            // together.
            if (s.StartsWith("file:///", StringComparison.OrdinalIgnoreCase))
                return s.Substring("file:///".Length);
            if (s.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                return s.Substring("file://".Length);
            return s;
        }

        /// <summary>按源消息 msg_id 生成独立递增 msg_seq（被动最多 5 次）。</summary>
        private int NextPassiveSeq(string msgId)
        {
            // The first call for a msg_id returns 1, and each later call returns one more.
            int seq = _passiveSeq.AddOrUpdate(msgId, 1, (_, old) => old + 1);
            // Clearing resets the counters for every message, including ones still being replied
            // to.
            if (_passiveSeq.Count > 1000)
                _passiveSeq.Clear();
            return seq;
        }

        /// <summary>
        /// Logs the error and returns it as a failed result in one step.
        /// </summary>
        private (bool Success, string Error) FailLog(string err)
        {
            OnSendLog?.Invoke(this, "[发送编排] 失败: " + err);
            return (false, err);
        }

        private static string Truncate(string s, int max)
        {
            // Null becomes empty. Longer text is cut at max characters with no marker added.
            if (string.IsNullOrEmpty(s) || s.Length <= max) return s ?? "";
            return s.Substring(0, max);
        }

        #endregion

        /// <summary>
        /// 文本/媒体混合段：IsCq 表示为 CQ 段。
        /// Type 形如 image/record/video；File/Url 为媒体的 file= 或 url= 参数。
        /// </summary>
        private sealed class MsgSegment
        {
            /// <summary>
            /// Only SendAsync routing reads this flag. It is set for every bracketed CQ code.
            /// </summary>
            public bool IsCq;
            /// <summary>
            /// The lowercased CQ type; empty for text segments.
            /// </summary>
            public string Type = "";
            /// <summary>
            /// The full matched code, used when a non-media CQ code is sent as text.
            /// </summary>
            public string Raw = "";
            /// <summary>
            /// Filled only for text segments.
            /// </summary>
            public string Text = "";
            /// <summary>
            /// Set only when the code has a file= parameter, with CQ escapes already decoded.
            /// </summary>
            public string File = "";
            /// <summary>
            /// Set only when the code has a url= parameter. SendMediaAsync prefers it over File.
            /// </summary>
            public string Url = "";
        }
    }
}

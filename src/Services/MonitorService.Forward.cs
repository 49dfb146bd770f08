/*
 * Scans the nodes of a forwarded chat message for the configured violation kinds, recursing into
 * nested forwards up to a depth limit, and returns the label of the first hit or null. Image,
 * voice and video segments fetched over HTTP are written to temporary files, handed to the
 * separate NSFW, OCR, QR code, speech and frame checks, and deleted in finally blocks. The two
 * handler methods map a label to a rule and description and pass a single action to the shared
 * executor with the message id and event time. Logging keeps a capped in-memory list guarded by a
 * lock, which ResetStats also takes when replacing the statistics. Shared URL patterns, one HTTP
 * client, a QR model file table and a Mat-to-ZXing luminance adapter make up the static state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenCvSharp;
using OpenCvSharp.Dnn;
using MelreRix.Models;
using ZXing;
using ZXing.Common;

namespace MelreRix.Services
{
    /// <summary>转发子选项检测 + 违规处理 + 日志管理</summary>
    public partial class MonitorService : IDisposable
    {
        /// <summary>
        /// 检查转发消息中的节点
        /// 按配置逐一检查卡片/图片/文本/语音/视频等控制项
        /// </summary>
        /// <param name="nodes">转发节点数组</param>
        /// <param name="groupId">群ID</param>
        /// <param name="userId">发送者ID</param>
        /// <param name="logPrefix">日志前缀</param>
        /// <param name="depth">当前递归深度</param>
        /// <param name="maxDepth">最大递归深度</param>
        /// <returns>违规类型（null=无违规）</returns>
        private async Task<string?> CheckForwardNodesAsync(JArray nodes, string groupId, string userId,
            string logPrefix, int depth, int maxDepth)
        {
            // Counts the checks actually run, for the closing summary log; any early return on a
            // hit skips that log, so the count is reported only when nothing was found.
            int checkedCount = 0; // 实际检查的项数

            for (int i = 0; i < nodes.Count; i++)
            {
                var node = nodes[i];
                // Node layouts differ, so the segment list is taken from data.content first, then
                // content, then message; a node with none of these as an array is skipped.
                var content = node["data"]?["content"] as JArray
                    ?? node["content"] as JArray
                    ?? node["message"] as JArray;
                if (content == null) continue;

                foreach (var seg in content)
                {
                    // A missing type becomes an empty string, so the string comparisons below
                    // never see null.
                    string segType = seg["type"]?.ToString() ?? "";
                    var segData = seg["data"] as JObject;

                    // 嵌套转发节点
                    if (segType == "forward")
                    {
                        var nestedNodes = segData?["content"] as JArray;
                        // Recursion stops one level before maxDepth: with maxDepth 3, depth 0
                        // recurses to 1 and 1 to 2, but at depth 2 the test 3 < 3 fails and the
                        // else branch runs.
                        if (depth + 1 < maxDepth && nestedNodes != null && nestedNodes.Count > 0)
                        {
                            // The parent node index is appended to the log prefix, so entries from
                            // a nested scan show which outer node they came from.
                            var nestedResult = await CheckForwardNodesAsync(
                                nestedNodes, groupId, userId,
                                $"{logPrefix}[{i}]嵌套", depth + 1, maxDepth);
                            if (nestedResult != null) return nestedResult; // 嵌套转发违规，透传
                        }
                        else
                        {
                            // Reached both when the depth limit stops recursion and when the
                            // nested forward has no inline content; in either case the nested part
                            // is only logged, not inspected.
                            AddLog(LogType.Info, $"{logPrefix}[{i}]: 嵌套转发无自带内容（官方通道不可主动拉取），跳过深入审核", groupId, userId);
                        }
                        // A forward segment gets no other checks, so the loop moves to the next
                        // segment.
                        continue;
                    }

                    // 群卡片检查
                    if (_config.ForwardGroupCardRecallEnabled)
                    {
                        // Wraps the raw type and data in a MessageSegment so the same card
                        // detector used for ordinary messages can be applied here.
                        var tmpSeg = new MessageSegment { Type = segType, Data = segData };
                        if (IsGroupCardSegment(tmpSeg))
                        {
                            checkedCount++;
                            AddLog(LogType.Warning, $"{logPrefix}[{i}]检测到群卡片", groupId, userId);
                            return "群卡片";
                        }
                    }

                    // 所有推广二维码检查（后续通过图片/视频段在下方检查）

                    // 图片检查（NSFW + 图片文字审核 + 群推广二维码 + 全部二维码）
                    if (segType == "image")
                    {
                        // Any one of the four image flags triggers a fetch; the enabled checks
                        // then run on the same local file in a fixed order, and the first hit
                        // returns.
                        if (_config.ForwardImageMonitorEnabled || _config.ForwardImageTextMonitorEnabled || _config.ForwardQrCodeRecallEnabled || _config.ForwardAllQrCodeRecallEnabled)
                        {
                            // The url field is preferred; file is the fallback when url is missing
                            // or empty.
                            string? imageUrl = segData?["url"]?.ToString();
                            if (string.IsNullOrEmpty(imageUrl))
                                imageUrl = segData?["file"]?.ToString();

                            if (!string.IsNullOrEmpty(imageUrl))
                            {
                                // A value not starting with http is treated as a path already on
                                // disk; it is never deleted afterwards because isDownloadedTemp
                                // stays false.
                                string localPath = imageUrl;
                                bool isDownloadedTemp = false;

                                if (imageUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                                {
                                    try
                                    {
                                        var imgBytes = await SharedHttp.GetByteArrayAsync(imageUrl);
                                        // Downloads go to a MelreRix folder under the system temp
                                        // path with a GUID file name, so concurrent checks do not
                                        // collide; the .jpg extension is fixed whatever the real
                                        // format.
                                        var tempDir = Path.Combine(Path.GetTempPath(), "MelreRix");
                                        Directory.CreateDirectory(tempDir);
                                        localPath = Path.Combine(tempDir, $"fwd_{Guid.NewGuid()}.jpg");
                                        await File.WriteAllBytesAsync(localPath, imgBytes);
                                        isDownloadedTemp = true;
                                    }
                                    catch (Exception)
                                    {
                                        // A failed download moves on to the next segment with no
                                        // log entry, and the image counts as not checked.
                                        continue;
                                    }
                                }

                                // If the path does not exist, for example a non-http value that is
                                // not a local file, every image check is skipped without logging.
                                if (File.Exists(localPath))
                                {
                                    try
                                    {
                                        // NSFW检测
                                        if (_config.ForwardImageMonitorEnabled)
                                        {
                                            checkedCount++;
                                            // The forward-specific recall factor is passed in, and
                                            // only the hit flag of the result is used.
                                            var (nsfwHit, _) = await CheckImageViolationAsync(
                                                localPath, groupId, userId, $"{logPrefix}[{i}]图片检测", _config.ForwardImageRecallFactor);
                                            if (nsfwHit)
                                            {
                                                return "图片";
                                            }
                                        }

                                        // 图片文字审核：本地OCR看文字
                                        if (_config.ForwardImageTextMonitorEnabled)
                                        {
                                            checkedCount++;
                                            // The OCR text check uses the forward text factor, not
                                            // the image factor.
                                            if (await CheckImageTextViolationAsync(localPath, groupId, userId, _config.ForwardTextRecallFactor))
                                                return "图片文字";
                                        }

                                        // 群推广二维码检查
                                        if (_config.ForwardQrCodeRecallEnabled)
                                        {
                                            checkedCount++;
                                            // The QR detectors take a segment, so the local path
                                            // is passed under the file key to make them read the
                                            // downloaded copy.
                                            var qrSeg = new MessageSegment
                                            {
                                                Type = "image",
                                                Data = new JObject { ["file"] = localPath }
                                            };
                                            var qrResult = await TryDetectGroupQrCodeAsync(qrSeg, groupId, userId);
                                            if (qrResult != null) return "群推广二维码";
                                        }

                                        // 全部二维码检查
                                        if (_config.ForwardAllQrCodeRecallEnabled)
                                        {
                                            checkedCount++;
                                            var qrSeg = new MessageSegment
                                            {
                                                Type = "image",
                                                Data = new JObject { ["file"] = localPath }
                                            };
                                            var anyQrResult = await TryDetectAnyQrCodeAsync(qrSeg, groupId, userId);
                                            if (anyQrResult != null) return "二维码";
                                        }
                                    }
                                    finally
                                    {
                                        // Only a file this method created is deleted; deletion
                                        // errors are swallowed so cleanup cannot replace the check
                                        // result with an exception.
                                        if (isDownloadedTemp)
                                        {
                                            try { File.Delete(localPath); } catch { }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // 文本检查（AI文本 + 转发词库）
                    if (segType == "text")
                    {
                        string text = segData?["text"]?.ToString() ?? "";

                        // 转发词库检查（本地关键词快速匹配）
                        if (_config.ForwardWordLibraryEnabled &&
                            !string.IsNullOrWhiteSpace(text) &&
                            !string.IsNullOrWhiteSpace(_config.ForwardRecallKeywords))
                        {
                            // Keywords come from one space-separated setting; "foo  bar" yields
                            // foo and bar because empty entries are dropped.
                            var keywords = _config.ForwardRecallKeywords.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                            // Case-insensitive substring match in configured order, first match
                            // wins; a keyword "ad" therefore also hits "Loaded".
                            var fwdHit = keywords.FirstOrDefault(kw => text.Contains(kw, StringComparison.OrdinalIgnoreCase));
                            if (!string.IsNullOrEmpty(fwdHit))
                            {
                                AddLog(LogType.Warning, $"转发词库违规: 命中关键词 [{fwdHit}]", groupId, userId);
                                return "词库";
                            }
                        }

                        // AI文本检查
                        if (_config.ForwardTextMonitorEnabled && !string.IsNullOrWhiteSpace(text))
                        {
                            // The keyword pass runs first, so a local hit returns before any AI
                            // call is made.
                            bool textResult = await CheckTextViolationAsync(text, null, _config.ForwardTextRecallFactor);
                            checkedCount++;
                            AddLog(LogType.Info, $"{logPrefix}[{i}]文字检测: AI判定={(textResult ? "违规" : "安全")}", groupId, userId);
                            if (textResult)
                            {
                                return "文字";
                            }
                        }
                    }

                    // 语音检查（转发中的语音段下载后检查）
                    if (segType == "voice" && _config.ForwardVoiceMonitorEnabled)
                    {
                        // Prefers wav_url, then url, then file; the ?? chain falls through only on
                        // null, so an empty wav_url is kept and then fails the test below.
                        string? voiceUrl = segData?["wav_url"]?.ToString() ?? segData?["url"]?.ToString() ?? segData?["file"]?.ToString();
                        // Unlike images, a voice value that is not an http URL is not read as a
                        // local path and gets no check.
                        if (!string.IsNullOrEmpty(voiceUrl) && voiceUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        {
                            string voicePath = "";
                            bool isDownloadedTemp = false;
                            try
                            {
                                var voiceBytes = await SharedHttp.GetByteArrayAsync(voiceUrl);
                                var tempDir = Path.Combine(Path.GetTempPath(), "MelreRix", "voices");
                                Directory.CreateDirectory(tempDir);
                                // Stored in a voices subfolder with a .bin extension and a
                                // hyphen-free GUID name.
                                voicePath = Path.Combine(tempDir, $"fwd_{Guid.NewGuid():N}.bin");
                                await File.WriteAllBytesAsync(voicePath, voiceBytes);
                                isDownloadedTemp = true;

                                checkedCount++;
                                var voiceResult = await CheckVoiceViolationAsync(voicePath, groupId, userId,
                                    $"{logPrefix}[{i}]语音检测", _config.ForwardVoiceRecallFactor);
                                if (voiceResult.violated)
                                {
                                    return "语音";
                                }
                            }
                            catch (Exception ex)
                            {
                                // Download and check errors are logged and the loop continues, so
                                // one failing voice item does not stop the remaining segments.
                                AddLog(LogType.Error, $"{logPrefix}[{i}]语音下载失败: {ex.Message}", groupId, userId);
                            }
                            finally
                            {
                                if (isDownloadedTemp) { try { File.Delete(voicePath); } catch { } }
                            }
                        }
                    }

                    // 视频检查（NSFW帧审核 + 视频二维码检测）
                    if (segType == "video")
                    {
                        if (_config.ForwardVideoMonitorEnabled ||
                            _config.ForwardAllQrCodeRecallEnabled ||
                            _config.ForwardQrCodeRecallEnabled)
                        {
                            var tempVideoSeg = new MessageSegment { Type = "video", Data = segData };
                            // The video is fetched once and the result, a local path plus whether
                            // it is a temporary file, is handed to both checks below; null skips
                            // the video entirely.
                            var videoDownload = await DownloadVideoToLocalAsync(tempVideoSeg, groupId, userId);
                            if (videoDownload != null)
                            {
                                try
                                {
                                    // 视频NSFW帧审核
                                    if (_config.ForwardVideoMonitorEnabled)
                                    {
                                        var videoResult = await CheckVideoFramesAsync(
                                            tempVideoSeg, groupId, userId,
                                            _config.ForwardVideoRecallFactor, "ForwardVideo", videoDownload);
                                        if (videoResult) return "视频";
                                    }
                                    // 视频画面二维码检测
                                    if (_config.ForwardAllQrCodeRecallEnabled || _config.ForwardQrCodeRecallEnabled)
                                    {
                                        // With both QR flags on, the all-codes mode wins; the
                                        // negated flag passed below asks for group promotion codes
                                        // only when that mode is off, and the returned label
                                        // follows the same choice.
                                        bool isAll = _config.ForwardAllQrCodeRecallEnabled;
                                        string source = isAll ? "ForwardAllQrCodeVideo" : "ForwardQrCodeVideo";
                                        var videoQr = await CheckVideoQrCodeAsync(tempVideoSeg, groupId, userId, source, !isAll, videoDownload);
                                        if (videoQr != null) return isAll ? "二维码" : "群推广二维码";
                                    }
                                }
                                finally
                                {
                                    // Only a temporary download is deleted; a file the downloader
                                    // marks as not temporary is left in place.
                                    if (videoDownload.Value.isTempFile) { try { File.Delete(videoDownload.Value.localPath); } catch { } }
                                }
                            }
                        }
                    }

                }
            }

            // Reached only when no segment in this node list, nested scans included, returned a
            // label.
            AddLog(LogType.Info, $"{logPrefix}消息审核完成: 共检查{checkedCount}项，未发现违规", groupId, userId);
            return null;
        }

        /// <summary>
        /// 判断URL是否为QQ群推广二维码（加群/入群/邀请类）
        /// </summary>
        private bool IsGroupPromotionQrCode(string content)
        {
            if (string.IsNullOrEmpty(content)) return false;
            // Lowercasing covers the ASCII fragments; the Chinese phrases are tested on the
            // original text, where case does not apply.
            string lower = content.ToLowerInvariant();

            // Each test is a plain substring search anywhere in the decoded content, so a fragment
            // inside a query string or surrounding text matches too; the broad domain fragments
            // already match whatever the longer path fragments on the same host would.
            return lower.Contains("jq.qq.com")                          // QQ群专用短链接
                || lower.Contains("qm.qq.com")                          // QQ群邀请短链接
                || lower.Contains("qun.qq.com/qqweb/qunproshare")       // QQ群推广页
                || lower.Contains("qq.com/qqweb/qunproshare")           // QQ群推广页2
                || lower.Contains("qun.qq.com")                         // QQ群域名
                || lower.Contains("group.qq.com")                       // QQ兴趣群
                || lower.Contains("im.qq.com")                          // 腾讯IM域名
                || lower.Contains("qq.com/qun/")                        // QQ群主页
                || lower.Contains("group_code")                         // 群号参数
                || lower.Contains("groupcode")                          // 群号参数2
                || lower.Contains("android_groupchat")                  // 安卓群聊
                || lower.Contains("ios_groupchat")                      // iOS群聊
                || lower.Contains("join_group")                         // 加入群聊
                || lower.Contains("invite_group")                       // 邀请加群
                || lower.Contains("mqqapi://")                          // QQ协议入群
                || lower.Contains("mqq://")                             // QQ协议短链
                || lower.Contains("mqqopensdkapi://")                   // QQ SDK API
                || lower.Contains("tencent://")                         // 腾讯协议
                || content.Contains("加群")                              // 二维码附近文字
                || content.Contains("进群")
                || content.Contains("群号")
                || content.Contains("加入群聊")
                || content.Contains("群聊邀请")
                || content.Contains("扫一扫二维码，加入群聊");
        }

        /// <summary>
        /// 特殊类型违规处理（卡片/小程序/文件/At/戳一戳）
        /// 立即撤回 + 发送警告 + 更新统计 + 可选禁言
        /// </summary>
        private async Task HandleSpecialRecallAsync(GroupMessageEventArgs e, string violationType)
        {
            // The label becomes a rule name and description, sent as a one-item action list with
            // the resolved message id and event time; recall, warning, statistics and muting are
            // left to the shared executor.
            var (violationRule, violationDesc) = MapSpecialViolation(violationType);
            var groupId = e.GroupId;
            var userId = e.UserId;
            var realMessageId = ResolveMonitorMessageId(e);
            var actions = new List<(string Rule, string Desc)>();
            actions.Add((violationRule, violationDesc));
            await ExecuteMonitorActionsAsync(groupId, userId, realMessageId, actions, e.Time);
        }

        /// <summary>
        /// 转发违规处理（htmlmsg等）
        /// 立即撤回 + 发送警告 + 更新统计 + 可选禁言（不走NSFW分支）
        /// </summary>
        private async Task HandleForwardViolationAsync(GroupMessageEventArgs e, string violationType)
        {
            // Same sequence as the special handler; the only difference is that the label goes
            // through the forward mapping.
            var (violationRule, violationDesc) = MapForwardViolation(violationType);
            var groupId = e.GroupId;
            var userId = e.UserId;
            var realMessageId = ResolveMonitorMessageId(e);
            var actions = new List<(string Rule, string Desc)>();
            actions.Add((violationRule, violationDesc));
            await ExecuteMonitorActionsAsync(groupId, userId, realMessageId, actions, e.Time);
        }

        /// <summary>添加日志</summary>
        private void AddLog(LogType type, string message, string? groupId = null, string? userId = null, string? content = null)
        {
            // Message and content both pass through RedactUrls before storage; a null redacted
            // message is stored as an empty string, while content may stay null.
            var log = new MonitorLog
            {
                Type = type,
                Message = RedactUrls(message) ?? "",
                GroupId = groupId,
                UserId = userId,
                Content = RedactUrls(content)
            };

            // The list itself is the lock, shared with ClearLogs and ResetStats, so adding and
            // trimming happen as one step.
            lock (_logs)
            {
                // Each add grows the list by one, so a single removal at index 0 holds it at 1000:
                // the 1001st entry evicts the oldest.
                _logs.Add(log);
                // 保留最近1000条
                if (_logs.Count > 1000)
                    _logs.RemoveAt(0);
            }

            // Raised after the lock is released, so subscribers run without holding it.
            OnLogAdded?.Invoke(this, log);
        }

        /// <summary>清除日志</summary>
        public void ClearLogs()
        {
            lock (_logs)
            {
                _logs.Clear();
            }
        }

        /// <summary>重置统计数据</summary>
        public void ResetStats()
        {
            lock (_logs)
            {
                // The statistics object is replaced rather than reset in place, under the same
                // lock as the logs.
                _stats = new MonitorStats();
            }
            // The per-user violation record is cleared outside that lock, then listeners receive
            // the new stats object.
            _userViolations.Clear();
            OnStatsUpdated?.Invoke(this, _stats);
        }

        public void Dispose()
        {
            // The flag makes later calls do nothing; each AI client field is disposed only when it
            // is not null.
            if (!_disposed)
            {
                _zhipuAi?.Dispose();
                _openAiMod?.Dispose();
                _disposed = true;
            }
        }

        /// <summary>文本中的URL匹配</summary>
        private static readonly Regex TextUrlPattern = new Regex(
            "https?://[^\\s<>\"'，。；！？（）【】]+", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));

        /// <summary>OCR文本中的URL匹配（兼容全角冒号/斜杠）</summary>
        private static readonly Regex OcrTextUrlPattern = new Regex(
            "https?[:：][/／]{2}[^\\s<>\"'，。；！？（）【】]+", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));

        // ── Static HttpClient (reused across all monitoring calls to avoid port exhaustion) ──

        /// <summary>Shared HttpClient for all media downloads, OCR, CloudAPI calls, and audio extraction.</summary>
        private static readonly HttpClient SharedHttp = CreateSharedHttp();

        // ========== 官方二维码检测器(detect_2021nov.caffemodel) ==========

        /// <summary>QR detector model files: mirror name, local name, minimum size</summary>
        private static readonly (string MirrorName, string LocalName, long MinSize)[] QrModelFiles = new[] {
            ("detect_2021nov.prototxt", "detect.prototxt", 40000L),       // caffe网络定义
            ("detect_2021nov.caffemodel", "detect.caffemodel", 500000L),  // caffe预训练权重
            ("sr_2021nov.prototxt", "sr.prototxt", 5000L),                 // QR超分辨率网络
            ("sr_2021nov.caffemodel", "sr.caffemodel", 20000L),            // SR模型权重
        };
        /// <summary>
        /// Static, so one lock object is shared by every MonitorService instance.
        /// </summary>
        private static readonly object _cnnLock = new object();

        /// <summary>把OpenCV Mat转为ZXing亮度源（支持单通道/三通道BGR，可反色）</summary>
        private sealed class MatLuminanceSource : LuminanceSource
        {
            /// <summary>
            /// One byte per pixel, row after row with no padding: pixel (x, y) sits at y * Width +
            /// x.
            /// </summary>
            private readonly byte[] _luminances;

            /// <summary>
            /// Reads the Mat buffer through raw pointers, so the Mat must stay alive and unchanged
            /// while the constructor runs.
            /// </summary>
            public unsafe MatLuminanceSource(Mat mat, bool inverted = false) : base(mat.Width, mat.Height)
            {
                _luminances = new byte[mat.Width * mat.Height];

                // Only single-channel and three-channel layouts are read; for any other channel
                // count the array stays all zeros, or all 255 after inversion.
                if (mat.Channels() == 1)
                {
                    byte* basePtr = (byte*)mat.Data.ToPointer();
                    // Step is the row stride in bytes, which can exceed the width when rows are
                    // padded, so each row start is computed from it rather than from the width.
                    int step = (int)mat.Step();
                    int index = 0;
                    for (int y = 0; y < mat.Height; y++)
                    {
                        byte* rowPtr = basePtr + y * step;
                        for (int x = 0; x < mat.Width; x++)
                        {
                            _luminances[index++] = rowPtr[x];
                        }
                    }
                }
                else if (mat.Channels() == 3)
                {
                    byte* basePtr = (byte*)mat.Data.ToPointer();
                    int step = (int)mat.Step();
                    int index = 0;
                    for (int y = 0; y < mat.Height; y++)
                    {
                        byte* rowPtr = basePtr + y * step;
                        for (int x = 0; x < mat.Width; x++)
                        {
                            byte blue = rowPtr[x * 3];
                            byte green = rowPtr[x * 3 + 1];
                            byte red = rowPtr[x * 3 + 2];
                            // Weighted gray from the BT.601 factors: a BGR pixel (0, 0, 255) gives
                            // 0.299 * 255 = 76.2, which the cast truncates to 76.
                            _luminances[index++] = (byte)(0.299 * red + 0.587 * green + 0.114 * blue);
                        }
                    }
                }

                // Inversion maps dark to light so light-on-dark codes read as normal; the red
                // pixel above becomes 255 - 76 = 179.
                if (inverted)
                {
                    for (int i = 0; i < _luminances.Length; i++)
                    {
                        _luminances[i] = (byte)(255 - _luminances[i]);
                    }
                }
            }

            /// <summary>
            /// Returns the internal array itself, not a copy.
            /// </summary>
            public override byte[] Matrix => _luminances;

            public override byte[] getRow(int y, byte[] row)
            {
                // A caller's buffer is reused when long enough; a null or short one is replaced by
                // a new array of Width bytes.
                if (row == null || row.Length < Width)
                    row = new byte[Width];
                // Row y starts at y * Width: row 2 of a 100-pixel-wide image copies bytes 200 to
                // 299; y is not range-checked here.
                Buffer.BlockCopy(_luminances, y * Width, row, 0, Width);
                return row;
            }
        }
    }
}

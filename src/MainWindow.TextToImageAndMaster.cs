/*
 * Handles two kinds of chat input: text-to-image requests and owner commands. A generation request
 * is tracked in _imageGenCancels under a group-and-user key so that a cancel command can flag it.
 * The core then cleans the prompt, fills in per-group defaults, optionally downloads a reference
 * image as base64, posts a progress hint, calls _aiReply.GenerateImageSetAsync and sends each
 * image back. Cancellation is checked between these steps, not inside them. Helper methods detect
 * and extract image URLs from QQ official message attachments and elements, and filter WenYiWen
 * questions by group and keyword. HandleMasterCommandAsync returns true when it has consumed a
 * message.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using OpenCvSharp;
using System.Windows.Controls;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelreRix.Models;
using MelreRix.Services;
using System.Windows.Input;
using System.Windows.Controls.Primitives;

namespace MelreRix
{
    public partial class MainWindow
    {
        private async Task GenerateAndSendTextToImageAsync(string groupId, string userId, string prompt, string msgId, string referenceUrl)
        {
            // 登记本次生图的取消令牌，供「取消生图」指令中止
            var genKey = $"{groupId}_{userId}";
            var genCts = new CancellationTokenSource();
            // Indexer assignment replaces any source already stored for the same pair, so a newer
            // request takes over the slot.
            _imageGenCancels[genKey] = genCts;
            try
            {
                // The core only polls genCts.IsCancellationRequested between its steps. The token
                // is never passed into the download or generation calls, so a cancel takes effect
                // at the next checkpoint.
                await GenerateAndSendTextToImageCoreAsync(groupId, userId, prompt, msgId, referenceUrl, genCts);
            }
            finally
            {
                // Runs even when the core throws or returns early, so the entry never outlives the
                // request and the source is always disposed.
                _imageGenCancels.TryRemove(genKey, out _);
                genCts.Dispose();
            }
        }

        /// <summary>
        /// Each failure point sends its own reply and returns. Steps run in this order: service
        /// check, prompt cleanup, defaults, reference download, logging, cancel check, hint,
        /// generation, cancel check, result check, sending.
        /// </summary>
        private async Task GenerateAndSendTextToImageCoreAsync(string groupId, string userId, string prompt, string msgId, string referenceUrl, CancellationTokenSource genCts)
        {
            if (_aiReply == null)
            {
                await _sender.SendAsync(new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId }, $"[CQ:at,qq={userId}] 文生图服务未配置，请先在高级设置中填写 API Key。");
                return;
            }

            // StripInlineParams splits the user's inline parameters off the prompt text; the
            // returned object's Size and Count may be unset.
            var (cleanPrompt, inline) = StripInlineParams(prompt);
            if (string.IsNullOrWhiteSpace(cleanPrompt))
            {
                await _sender.SendAsync(new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId }, $"[CQ:at,qq={userId}] 描述词不能为空哦，请重新发送~");
                return;
            }

            // A cancel this early ends silently. No reply is sent because nothing has been
            // announced yet.
            if (genCts.IsCancellationRequested) return;

            var (defSize, defCount) = _config.GetAIImageDefaults(groupId);
            // The null-coalescing assignments fill only the values the user left out. With an
            // inline count of 2 and a default of 1, the count stays 2; with no inline count it
            // becomes 1.
            inline.Size ??= defSize;
            inline.Count ??= defCount;
            var size = inline.Size;
            var count = inline.Count.Value;

            string? refBase64 = null;
            // A non-null referenceUrl makes this image-to-image. Any download or read failure
            // aborts the whole request instead of falling back to plain text-to-image.
            if (referenceUrl != null)
            {
                // A null path signals that the download failed.
                var localPath = await ContextMediaStore.DownloadImageAsync(referenceUrl);
                bool downloadOk = false;
                if (localPath != null)
                {
                    try
                    {
                        var bytes = await File.ReadAllBytesAsync(localPath);
                        refBase64 = Convert.ToBase64String(bytes);
                        // downloadOk is set only after both the read and the base64 encoding
                        // succeed. A swallowed read exception therefore lands in the failure
                        // branch below.
                        downloadOk = true;
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // The temporary file is removed whether or not the read worked, and a
                        // failed delete is ignored.
                        try { File.Delete(localPath); } catch { }
                    }
                }
                if (!downloadOk)
                {
                    // URLs longer than 60 characters are cut for the log: a 100-character URL
                    // keeps its first 60 characters plus an ellipsis.
                    AddLogEntry(new MonitorLog
                    {
                        Type = LogType.Error,
                        Message = $"[文生图] 参考图下载失败（{(referenceUrl.Length > 60 ? referenceUrl.Substring(0, 60) + "…" : referenceUrl)}），本次生图已终止",
                        Timestamp = DateTime.Now,
                        GroupId = groupId,
                        UserId = userId
                    });
                    await _sender.SendAsync(new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId }, $"[CQ:at,qq={userId}] 🖼 参考图下载失败（图床拒绝访问或链接过期），图生图已取消。请重新发送图片再试~");
                    return;
                }
            }

            // The parenthesised part is size, "x", count, any extra inline options, and a suffix
            // when a reference image is present.
            AddLogEntry(new MonitorLog
            {
                Type = LogType.Info,
                Message = $"[文生图] {userId} 生成图片({size}x{count}{DescribeInlineExtras(inline)}{(refBase64 != null ? ",图生图" : "")})：{cleanPrompt}",
                Timestamp = DateTime.Now,
                GroupId = groupId,
                UserId = userId
            });

            // Second checkpoint, after the possibly slow download. Unlike the first, it replies,
            // since the user may have sent the cancel command meanwhile.
            if (genCts.IsCancellationRequested)
            {
                await _sender.SendAsync(new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId }, $"[CQ:at,qq={userId}] 🚫 已取消本次生图");
                return;
            }

            // 生图耗时较长，先发进度反馈让用户知道机器人没有卡住
            if (_config.AIImageProgressHintEnabled)
            {
                // A blank configured hint falls back to the built-in text.
                var hint = !string.IsNullOrWhiteSpace(_config.AIImageProgressHintText)
                    ? _config.AIImageProgressHintText
                    : "🎨 提示词已收到，正在生成中…（约需10~60秒，请稍候）";
                // A null cancel command is treated as empty, and the cancel line is appended only
                // when a command word is configured.
                var cancelWord = (_config.TextToImageCancelCommand ?? "").Trim();
                if (cancelWord.Length > 0) hint += $"\n🚫 发送「{cancelWord}」可取消本次生成";
                // The summary line depends on the inline options and on whether a reference image
                // is being used.
                var estimateText = BuildImageProgressSummary(inline, !string.IsNullOrEmpty(refBase64));
                await _sender.SendAsync(new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId }, $"[CQ:at,qq={userId}] {hint}\n📋 {estimateText}");
            }

            // No cancellation token reaches this call, so a cancel during generation is noticed
            // only once it returns.
            var result = await _aiReply.GenerateImageSetAsync(cleanPrompt, refBase64, inline);
            // The finished images are dropped here rather than sent, and only a notice goes out.
            if (genCts.IsCancellationRequested)
            {
                // API 已返回但被用户取消：丢弃结果，仅告知
                await _sender.SendAsync(new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId }, $"[CQ:at,qq={userId}] 🚫 已取消本次生图，结果不再发送");
                return;
            }
            // A success flag with both lists empty also counts as failure; the reply then shows
            // result.Error as it stands.
            if (!result.Success || (result.Urls.Count == 0 && result.Datas.Count == 0))
            {
                await _sender.SendAsync(new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId }, $"[CQ:at,qq={userId}] 图片生成失败：{result.Error}");
                AddLogEntry(new MonitorLog
                {
                    Type = LogType.Error,
                    Message = $"[文生图] {userId} 生成失败：{result.Error}",
                    Timestamp = DateTime.Now,
                    GroupId = groupId,
                    UserId = userId
                });
                return;
            }

            // 记录最终送给生图 API 的提示词，便于排查生成结果的来源
            AddLogEntry(new MonitorLog
            {
                Type = LogType.Info,
                Message = $"[文生图] 最终提示词{(result.Polished ? "(已润色)" : "")}：{result.FinalPrompt}",
                Timestamp = DateTime.Now,
                GroupId = groupId,
                UserId = userId
            });

            // 逐张发送
            for (int i = 0; i < result.Urls.Count; i++)
            {
                // The flag is true only for the very first image of the whole batch.
                await SendAiImageReplyAsync(groupId, userId, result.Urls[i], null, i == 0, msgId);
            }
            for (int i = 0; i < result.Datas.Count; i++)
            {
                // Data images get the flag only when no URL images were sent, so exactly one image
                // in a batch is flagged. With 2 URLs and 1 data image, the flags run true, false,
                // false.
                await SendAiImageReplyAsync(groupId, userId, "", result.Datas[i],
                    result.Urls.Count == 0 && i == 0, msgId);
            }
        }

        /// <summary>
        /// Reports whether any image is present, plus a diagnostic string. Unlike URL extraction,
        /// an image with no URL still counts as found.
        /// </summary>
        private static bool MessageHasImage(QQOfficialMessageEventArgs args, out string diag)
        {
            diag = "";
            var parts = new List<string>();
            bool found = false;
            // A null attachment list is treated as empty.
            foreach (var a in args.Attachments ?? new List<QQOfficialAttachment>())
            {
                bool isImg = a.ContentType.Contains("image", StringComparison.OrdinalIgnoreCase);
                string u = string.IsNullOrWhiteSpace(a.Url) ? "url空" : "url有";
                if (isImg) { found = true; parts.Add($"附件[{a.ContentType},{u}]"); }
            }
            // Elements are scanned only when they form a JArray; OfType skips entries that are not
            // objects.
            if (args.Elements is JArray arr)
            {
                foreach (var e in arr.OfType<JObject>())
                {
                    string type = e.Value<string>("type") ?? "";
                    var data = e["data"] as JObject;
                    // An element counts as an image when its type or either content_type field
                    // contains "image", ignoring case.
                    bool isImg = type.Contains("image", StringComparison.OrdinalIgnoreCase)
                        || (data?.Value<string>("content_type")?.Contains("image", StringComparison.OrdinalIgnoreCase) ?? false)
                        || (e.Value<string>("content_type")?.Contains("image", StringComparison.OrdinalIgnoreCase) ?? false);
                    if (isImg)
                    {
                        found = true;
                        // The data object's url is preferred over a url on the element itself;
                        // only its presence is recorded.
                        string? url = data?.Value<string>("url") ?? e.Value<string>("url");
                        string u = string.IsNullOrWhiteSpace(url) ? "url空" : "url有";
                        parts.Add($"元素[type={type},{u}]");
                    }
                }
            }
            // Entries are joined with semicolons, for example an attachment entry followed by an
            // element entry, or the fixed not-found text when nothing matched.
            diag = found ? string.Join(";", parts) : "未见图片附件";
            return found;
        }

        /// <summary>
        /// Lookup order matters: an attachment with a URL, then an attachment rebuilt from
        /// file_info, then message elements. The first usable URL wins and null means none was
        /// found.
        /// </summary>
        private string? ExtractImageUrlFromMessage(QQOfficialMessageEventArgs args)
        {
            // 1. 从直接附件中提取 URL
            var attach = args.Attachments?.FirstOrDefault(a => 
                a.ContentType.Contains("image", StringComparison.OrdinalIgnoreCase) && 
                !string.IsNullOrWhiteSpace(a.Url));
            // First pass: an image attachment that already carries a non-blank URL is returned as
            // is.
            if (attach != null)
            {
                Debug.WriteLine($"[QQOfficial] ✅ 找到图片附件 URL: {attach.Url}");
                return attach.Url;
            }
            
            // 2. 尝试从 file_info 构建下载 URL（QQ 官方协议）
            var attachWithFileInfo = args.Attachments?.FirstOrDefault(a => 
                a.ContentType.Contains("image", StringComparison.OrdinalIgnoreCase) && 
                string.IsNullOrWhiteSpace(a.Url) && 
                !string.IsNullOrWhiteSpace(a.FileInfo));
            // Second pass only matches image attachments with no URL but a FileInfo value. Its
            // address comes from FileInfoDownloadUrl rather than Url.
            if (attachWithFileInfo != null)
            {
                // QQ 官方图床格式：https://multimedia.nt.qq.com/download?file_info=...&file_spec=0
                var imageUrl = attachWithFileInfo.FileInfoDownloadUrl;
                // Debug output only; it has no effect on the returned value.
                Debug.WriteLine($"[QQOfficial] ✅ 从 file_info 构建图床URL: {imageUrl}");
                Debug.WriteLine($"[QQOfficial]    file_info: {attachWithFileInfo.FileInfo}");
                return imageUrl;
            }
            
            // Runs only when neither attachment pass matched, and dumps each attachment for
            // diagnosis.
            if (args.Attachments != null && args.Attachments.Count > 0)
            {
                foreach (var att in args.Attachments)
                {
                    Debug.WriteLine($"[QQOfficial] ⚠️ 附件内容: content_type={att.ContentType}, url={(string.IsNullOrEmpty(att.Url) ? "空" : att.Url)}, file_info={(!string.IsNullOrEmpty(att.FileInfo) ? "有" : "空")}");
                }
            }
            
            // 3. 从消息段数组中提取
            var elements = args.Elements;
            // No elements and no usable attachment means no image URL.
            if (elements == null) return null;
            foreach (var elem in elements.OfType<JObject>())
            {
                string type = elem.Value<string>("type") ?? "";
                var data = elem["data"] as JObject;
                
                // 更宽泛的判断：只要类型包含 image，或者有图片相关的属性
                bool isImg = type.Contains("image", StringComparison.OrdinalIgnoreCase) 
                    || (data?.Value<string>("content_type")?.Contains("image", StringComparison.OrdinalIgnoreCase) ?? false)
                    || (elem.Value<string>("content_type")?.Contains("image", StringComparison.OrdinalIgnoreCase) ?? false);
                
                // Uses the same broad image test as MessageHasImage.
                if (isImg)
                {
                    string? url = data?.Value<string>("url") ?? elem.Value<string>("url");
                    // An image element without a URL is skipped and the scan continues, so a later
                    // element can still supply one.
                    if (!string.IsNullOrWhiteSpace(url)) 
                    {
                        Debug.WriteLine($"[QQOfficial] ✅ 从元素提取图片URL: {url}");
                        return url;
                    }
                }
            }
            
            // Null tells the caller that no source produced a usable URL.
            return null;
        }

        /// <summary>
        /// 按群筛选问一问题目：未限定群的题目对所有群生效。
        /// </summary>
        private List<WenYiWenItem> GetQuestionsForGroup(string groupId)
        {
            // A missing or empty question list yields a new empty list, never null.
            if (_config.WenYiWenQuestions == null || _config.WenYiWenQuestions.Count == 0)
                return new List<WenYiWenItem>();

            return _config.WenYiWenQuestions.Where(q =>
            {
                // A blank GroupIds applies the question to every group.
                if (string.IsNullOrEmpty(q.GroupIds))
                    return true;
                // Splits on ASCII and full-width commas and drops empty entries. Each entry is
                // tested with GroupMatches, so "111，222" includes group 222 when GroupMatches
                // accepts the pair.
                return q.GroupIds.Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries).Any(g =>
                    _config.GroupMatches(g, groupId));
            }).ToList();
        }

        private List<WenYiWenItem> GetMatchedWenYiWenQuestions(string input, List<WenYiWenItem> questions)
        {
            // Input and keywords are both lowercased invariantly, which makes matching
            // case-insensitive substring search.
            var lowerInput = input.ToLowerInvariant();
            var matchedQuestions = new List<WenYiWenItem>();

            foreach (var question in questions)
            {
                // A question without keywords can never match.
                if (string.IsNullOrEmpty(question.Keywords))
                    continue;

                var keywords = question.Keywords
                    .Split(new[] { ',', '，', '|', '/' })   // 支持多种分隔符
                    .Select(k => k.Trim().ToLowerInvariant())
                    .Where(k => !string.IsNullOrEmpty(k));

                // Any single keyword is enough. A question is added once however many keywords
                // hit, and list order is preserved.
                if (keywords.Any(kw => lowerInput.Contains(kw)))
                {
                    matchedQuestions.Add(question);
                }
            }

            return matchedQuestions;
        }

        private bool IsMaster(string userId)
        {
            // Plain membership test of the sender id in the configured master list.
            return _config.MasterQQList.Contains(userId);
        }

        /// <summary>
        /// Always returns true, so every message starting with the auth prefix is treated as
        /// consumed by the caller.
        /// </summary>
        private async Task<bool> HandleMasterAuthCommandAsync(string groupId, string userId, string msg, SendContext ctx)
        {
            // The caller has already checked the prefix; the trimmed remainder is the code.
            var input = msg.Substring("主人认证".Length).Trim();
            // Existing masters are answered before TryConsume runs, so their message does not use
            // up a valid code.
            if (IsMaster(userId))
            {
                await _sender.SendAsync(ctx, $"[CQ:at,qq={userId}] ✅ 你已经是主人啦，无需认证~");
                return true;
            }
            if (input.Length == 0)
            {
                await _sender.SendAsync(ctx, $"[CQ:at,qq={userId}] 💡 认证格式：主人认证 + 6位验证码（验证码在客户端「高级设置 → 主人设置」生成）");
                return true;
            }
            // When TryConsume rejects the input, the master list is left untouched.
            if (!MasterAuthService.TryConsume(input))
            {
                await _sender.SendAsync(ctx, $"[CQ:at,qq={userId}] ❌ 验证码无效或已过期，请在客户端设置界面重新生成后再试");
                return true;
            }
            // The new master is added and saved before any notification, so the listeners below
            // see the saved state.
            _config.MasterQQList.Add(userId);
            _config.Save();
            // 主人名单变更后重载审核服务
            _monitor?.ReloadModerationServices();
            await _sender.SendAsync(ctx, $"[CQ:at,qq={userId}] 🎉 认证成功，你已成为机器人主人！");
            // The toast and log entry touch UI state, so they are marshalled onto the dispatcher
            // thread.
            Dispatcher.Invoke(() =>
            {
                ToastService.Show($"主人认证成功：{IdentityCacheService.Instance.DisplayName(groupId, userId)}", ToastType.Success);
                AddLogEntry(new MonitorLog
                {
                    Type = LogType.Info,
                    Message = $"[主人] {userId} 通过口令认证成为主人",
                    Timestamp = DateTime.Now,
                    GroupId = groupId,
                    UserId = userId
                });
            });
            MasterAuthService.RaiseMasterAdded(userId);
            return true;
        }

        /// <summary>
        /// 处理主人口令指令：
        /// 功能名 + 开启/关闭（如：图片监控关闭 / 词库监控开启）
        /// 返回 true 表示本条消息已被主人口令处理，后续监控逻辑应跳过
        /// </summary>
        private async Task<bool> HandleMasterCommandAsync(string groupId, string userId, string rawMessage, string? msgId = null)
        {
            // CQ codes are stripped first, so a leading at-mention does not stop the exact command
            // comparisons below.
            var msg = CleanCqCodes(rawMessage).Trim();
            var ctx = new SendContext { MsgId = msgId, GroupId = groupId, UserId = userId };

            // 主人认证（任意用户可发，验证码是唯一凭据）
            if (msg.StartsWith("主人认证", StringComparison.Ordinal))
            {
                // The auth handler always returns true, so an auth attempt never falls through to
                // the other commands.
                if (await HandleMasterAuthCommandAsync(groupId, userId, msg, ctx))
                    return true;
            }

            // 清空AI对话记忆：主人始终可用，成员需开启失忆开关（AmnesiaEnabled）
            var clearCommands = new[] { "清空记忆", "清空上下文" };
            // Common misphrasings that get a hint instead of clearing anything.
            var nearMissClearCommands = new[] { "清除记忆", "清理记忆", "清除上下文", "清理上下文", "失忆", "重置记忆" };
            // Both lists pass the permission check first. A non-master with AmnesiaEnabled off is
            // refused even for a misphrasing, and only permitted users get the hint.
            if (clearCommands.Contains(msg) || nearMissClearCommands.Contains(msg))
            {
                bool isMaster = IsMaster(userId);
                if (!isMaster && !_config.AmnesiaEnabled)
                {
                    await _sender.SendAsync(ctx, $"[CQ:at,qq={userId}] ❌ 只有主人可以清空我的记忆哦~");
                    return true;
                }
                if (nearMissClearCommands.Contains(msg))
                {
                    await _sender.SendAsync(ctx, $"[CQ:at,qq={userId}] 💡 你好像想清空我的记忆？正确指令是“清空记忆”，请重试~");
                    return true;
                }
                // Clears the AI context for the whole group, not just for this user.
                ChatContextManager.Clear(groupId);
                await _sender.SendAsync(ctx, $"[CQ:at,qq={userId}] ✅ 已清空本群 AI 对话记忆");
                Dispatcher.Invoke(() =>
                {
                    AddLogEntry(new MonitorLog
                    {
                        Type = LogType.Info,
                        Message = $"{(isMaster ? "[主人]" : "[成员]")} {userId} 清空了群 {groupId} 的 AI 对话记忆",
                        Timestamp = DateTime.Now,
                        GroupId = groupId,
                        UserId = userId
                    });
                });
                return true;
            }

            // 以下均为主人专属口令，非主人来发时静默放行走正常监控（避免误伤正常聊天）
            if (!IsMaster(userId)) return false;

            // Exact match on the trimmed, cleaned text, so extra words turn it into ordinary chat.
            if (msg == "取消验证")
            {
                // The returned count covers this group only, and zero picks the "nothing in
                // progress" reply.
                int cancelledCount = CancelJoinQuizVerification(groupId);
                if (cancelledCount > 0)
                {
                    await _sender.SendAsync(ctx, "取消验证成功");
                    Dispatcher.Invoke(() =>
                    {
                        AddLogEntry(new MonitorLog
                        {
                            Type = LogType.Info,
                            Message = $"[主人] {userId} 取消了群 {groupId} 的 {cancelledCount} 个入群验证",
                            Timestamp = DateTime.Now,
                            GroupId = groupId,
                            UserId = userId
                        });
                    });
                }
                else
                {
                    await _sender.SendAsync(ctx, "当前没有正在进行的入群验证");
                }
                return true;
            }

            if (msg == "同意加群" || msg == "拒绝加群")
            {
                bool approve = msg == "同意加群";
                // One pending request is kept per group. It is taken out before the API call, so
                // it is consumed whether or not approval succeeds.
                if (_pendingJoinRequests.TryRemove(groupId, out var pending))
                {
                    var (ok, error) = await _qqOfficial.ApproveGroupJoinRequestAsync(groupId, pending.flag, approve);
                    await _sender.SendAsync(ctx, ok
                        ? $"[CQ:at,qq={userId}] ✅ 已{(approve ? "同意" : "拒绝")}该用户的加群申请"
                        : $"[CQ:at,qq={userId}] ❌ 审批失败，申请可能已过期或已处理");
                    Dispatcher.Invoke(() =>
                    {
                        AddLogEntry(new MonitorLog
                        {
                            Type = ok ? LogType.Info : LogType.Error,
                            Message = $"[主人] {userId} {(approve ? "同意" : "拒绝")}了群 {groupId} 的加群申请（申请人 {pending.userId}）",
                            Timestamp = DateTime.Now,
                            GroupId = groupId,
                            UserId = userId
                        });
                    });
                }
                else
                {
                    await _sender.SendAsync(ctx, $"[CQ:at,qq={userId}] 本群当前没有待审批的加群申请");
                }
                return true;
            }

            // The lazy group with the anchored suffix splits the feature name from the action:
            // "图片监控关闭" gives "图片监控" and "关闭". A bare "开启" fails, because the name needs at least
            // one character.
            var match = Regex.Match(msg, @"^(.+?)(开启|关闭)$");
            // A master message that is not a toggle command falls through to normal monitoring.
            if (!match.Success)
                return false;

            string featureName = match.Groups[1].Value.Trim();
            string action = match.Groups[2].Value;
            bool enable = action == "开启";

            // ======================== 图库表情不是开关类功能，需单独处理 ========================
            // 没有「图库表情开关」ToggleButton；远程开启/关闭只是设置 StickerReplyEnabled，
            // 图库文件夹路径仍在客户端配置。
            if (featureName == "图库表情" || featureName == "图库")
            {
                // The config change runs on the UI thread. The folder is reapplied only when
                // enabling with a folder set, and the config is saved in both cases.
                await Dispatcher.InvokeAsync(() =>
                {
                    _config.StickerReplyEnabled = enable;
                    if (enable && !string.IsNullOrEmpty(_config.StickerFolder))
                        _stickerReply.SetFolder(_config.StickerFolder);
                    _config.Save();
                });
                string stickerState = enable ? "已开启" : "已关闭";
                await _sender.SendAsync(ctx, $"[CQ:at,qq={userId}] ✅ {featureName}{stickerState}");
                Dispatcher.Invoke(() =>
                {
                    AddLogEntry(new MonitorLog { Type = LogType.Info,
                        Message = $"[主人] {userId} 远程{action}了「{featureName}」",
                        Timestamp = DateTime.Now, GroupId = groupId, UserId = userId });
                });
                return true;
            }
            // Several aliases map to the same toggle. Any other name yields null and the method
            // returns false, so a master saying, for example, "今天开启" is handled as ordinary chat.
            ToggleButton? targetToggle = featureName switch
            {
                "图片监控" => ImageToggle,
                "图片文字监控" => ImageTextMonitorToggle,
                "文字监控" => TextToggle,
                "词库监控" => WordLibraryToggle,
                "群二维码监控" => QrCodeRecallToggle,   // 仅群内二维码
                "监控所有二维码" or "二维码监控" => AllQrCodeRecallToggle,  // 所有二维码
                "卡片监控" or "群卡片监控"
                  => GroupCardRecallToggle,
                "文字回复" => AITextReplyToggle,
                "文生图" => AIImageReplyToggle,
                "聊天积分" or "聊天得积分" => ChatPointsToggle,
                "语音回复" => AIVoiceReplyToggle,
                "问一问" => WenYiWenToggle,
                "菜单" => MenuToggle,
                "签到" => CheckInToggle,
                "切磋" or "打劫" => RobberyToggle,   // 打劫为旧名，必须保留兼容
                "小金库" or "存积分" or "存银行" or "银行" => BankToggle,
                "视频监控" => VideoMonitorToggle,
                "语音监控" => VoiceMonitorToggle,
                // 合并转发子监控开关
                "转发文字监控" => ForwardTextMonitorToggle,
                "转发图片监控" => ForwardImageMonitorToggle,
                "转发视频监控" => ForwardVideoMonitorToggle,
                "转发语音监控" => ForwardVoiceMonitorToggle,
                "转发图片文字监控" => ForwardImageTextMonitorToggle,
                "转发词库监控" => ForwardWordLibraryToggle,
                "转发群二维码监控" => ForwardQrCodeRecallToggle,      // 仅群内
                "监控所有转发二维码" => ForwardAllQrCodeRecallToggle,  // 所有
                "转发群卡片监控" => ForwardGroupCardRecallToggle,
                // 入群及群管理相关开关
                "入群欢迎" => WelcomeToggle,
                "入群卡片" => JoinCardToggle,
                "加群提示" => JoinNotifyToggle,
                "入群答题" => JoinQuizToggle,
                "定时消息" => TimerSystemToggle,
                "整点报时" => HourlyChimeToggle,
                "发言排行榜" => MessageStatsToggle,
                "精华消息" => EssenceManagerToggle,
                "表情包配文" => MemeCaptionToggle,
                // 缘分 / 男神
                "今日缘分" or "抽老婆" or "缘分" => GroupWifeToggle,
                "今日男神" or "抽帅哥" or "男神" => GroupHandsomeToggle,
                // 五子棋 / 失忆开关
                "五子棋" => GomokuToggle,
                "失忆开关" or "失忆" => AmnesiaToggle,
                _ => null
            };

            if (targetToggle == null)
                return false;

            // The change is made by setting the toggle's IsChecked on the UI thread rather than by
            // writing config directly.
            await Dispatcher.InvokeAsync(() =>
            {
                targetToggle.IsChecked = enable;
            });

            string stateText = enable ? "已开启" : "已关闭";
            // The confirmation is sent even when the feature was already in the requested state.
            await _sender.SendAsync(ctx, $"[CQ:at,qq={userId}] ✅ {featureName}{stateText}");
            Dispatcher.Invoke(() =>
            {
                AddLogEntry(new MonitorLog
                {
                    Type = LogType.Info,
                    Message = $"[主人] {userId} 远程{action}了「{featureName}」",
                    Timestamp = DateTime.Now,
                    GroupId = groupId,
                    UserId = userId
                });
            });
            return true;
        }
    }
}

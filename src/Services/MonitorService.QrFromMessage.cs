using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using OpenCvSharp;
using ZXing;
using ZXing.Common;
using ZXing.Multi;
using Windows.Media.Ocr;
using Windows.Graphics.Imaging;
using MelreRix.Models;

namespace MelreRix.Services
{
    /// <summary>
    /// 监控服务 - 二维码群推广检测
    /// </summary>
    public partial class MonitorService : IDisposable
    {
        /// <summary>
        /// 从消息中获取二维码图片数据（兼容 url 和 file 字段格式）
        /// 支持：文件路径、base64://、HTTP URL（加 QQ 请求头）
        /// 返回识别到的二维码内容
        /// </summary>
        private async Task<string?> GetQrCodeFromMessage(MessageSegment seg, string? groupId, string? userId, bool requireGroupPromotion)
        {
            // 确保执行模型加载检查
            EnsureQrModelsAsync(groupId, userId);
            
            // Missing Data or missing keys become empty strings, so the branches below only need
            // IsNullOrEmpty checks.
            var urlValue = seg.Data?["url"]?.ToString() ?? "";
            var fileValue = seg.Data?["file"]?.ToString() ?? "";
            AddLog(LogType.Info, $"二维码检测: url={(string.IsNullOrEmpty(urlValue) ? "空" : "有")}, file={(string.IsNullOrEmpty(fileValue) ? "空" : "有")}", groupId, userId);

            try
            {
                byte[]? imageData = null;
                // Set only for temp files this method creates, so a local file named by file or
                // url is never deleted by the finally block.
                bool needCleanup = false;
                string imagePath = "";

                // 1. 优先判断 file 字段是否为本地文件路径（不依赖 url 是否有值）
                if (!string.IsNullOrEmpty(fileValue) && File.Exists(fileValue))
                {
                    // When both file and url name existing files, the file value wins.
                    imagePath = fileValue;
                    imageData = await File.ReadAllBytesAsync(fileValue);
                    AddLog(LogType.Info, $"二维码检测: 使用本地文件 {fileValue}, 大小={imageData!.Length}字节", groupId, userId);
                }
                // 2. 本地文件：url 字段可能直接是文件路径（OneBot 部分框架）
                else if (!string.IsNullOrEmpty(urlValue) && File.Exists(urlValue))
                {
                    imagePath = urlValue;
                    imageData = await File.ReadAllBytesAsync(urlValue);
                    AddLog(LogType.Info, $"二维码检测: 使用URL本地路径 {urlValue}, 大小={imageData!.Length}字节", groupId, userId);
                }
                // 3. base64 格式（有些框架把文件以 base64 传递）
                else if (!string.IsNullOrEmpty(fileValue) && fileValue.StartsWith("base64://", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // Drops the 9-character prefix; malformed base64 makes FromBase64String
                        // throw, which the catch below turns into an error log and null.
                        var b64 = fileValue.Substring("base64://".Length);
                        imageData = Convert.FromBase64String(b64);
                        var tempDir = Path.Combine(Path.GetTempPath(), "MelreRix");
                        Directory.CreateDirectory(tempDir);
                        // A GUID file name keeps concurrent messages from sharing a temp file; the
                        // .jpg extension is used whatever the real format is.
                        imagePath = Path.Combine(tempDir, $"qr_{Guid.NewGuid()}.jpg");
                        try
                        {
                            await File.WriteAllBytesAsync(imagePath, imageData!);
                        }
                        catch
                        {
                            // needCleanup is still false here, so a partly written file is removed
                            // before rethrowing into the catch that returns null.
                            try { File.Delete(imagePath); } catch { }
                            throw;
                        }
                        needCleanup = true;
                        AddLog(LogType.Info, $"二维码检测: 解析base64图片成功, 大小={imageData!.Length}字节", groupId, userId);
                    }
                    catch (Exception ex)
                    {
                        AddLog(LogType.Error, $"二维码检测: base64解析失败: {ex.Message}", groupId, userId);
                        return null;
                    }
                }
                // 4. HTTP/HTTPS URL：下载图片（带真实 QQ 请求头）
                else if (!string.IsNullOrEmpty(urlValue) && urlValue.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        using var request = await CreateQqMediaRequestAsync(urlValue);
                        // Headers are read first, so Content-Length and MIME type are available
                        // before the body is buffered.
                        using var response = await SharedHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                        var contentLength = response.Content.Headers.ContentLength;
                        var contentType = response.Content.Headers.ContentType?.MediaType ?? "未知";
                        // A non-success status throws here, before the body is read, and the catch
                        // below returns null.
                        response.EnsureSuccessStatusCode();
                        imageData = await response.Content.ReadAsByteArrayAsync();
                        var actualLength = imageData!.Length;
                        // Example: a declared 2048 with 1024 bytes received gives 短于声明长度; a
                        // response with no Content-Length gives 响应未声明长度.
                        var completeness = contentLength.HasValue
                            ? actualLength == contentLength.Value ? "完整"
                                : actualLength < contentLength.Value ? "短于声明长度"
                                : "超过声明长度"
                            : "响应未声明长度";
                        // The hash and the size are only used in the diagnostic log line.
                        var sha256 = Convert.ToHexString(SHA256.HashData(imageData!));

                        // 解码图片尺寸（用于诊断）
                        var imageInfo = "无法解码";
                        try
                        {
                            // Decoding here only fills in the size for the log; any failure leaves
                            // 无法解码 and the QR attempt still goes ahead.
                            using var img = Cv2.ImDecode(imageData!, ImreadModes.Unchanged);
                            if (!img.Empty())
                                imageInfo = $"{img.Width}x{img.Height}";
                        }
                        catch { }

                        var tempDir = Path.Combine(Path.GetTempPath(), "MelreRix");
                        Directory.CreateDirectory(tempDir);
                        imagePath = Path.Combine(tempDir, $"qr_{Guid.NewGuid()}.jpg");
                        try
                        {
                            await File.WriteAllBytesAsync(imagePath, imageData!);
                        }
                        catch
                        {
                            try { File.Delete(imagePath); } catch { }
                            throw;
                        }
                        needCleanup = true;
                        AddLog(LogType.Info,
                            $"二维码检测: URL下载完成, 状态={(int)response.StatusCode}, MIME={contentType}, 声明长度={contentLength?.ToString() ?? "未知"}, 实际长度={actualLength}, 完整性={completeness}, 图片={imageInfo}, SHA256={sha256}",
                            groupId, userId);
                    }
                    catch (Exception ex)
                    {
                        AddLog(LogType.Error, $"二维码检测: URL下载失败: {ex.Message}", groupId, userId);
                        return null;
                    }
                }
                else
                {
                    // Logs at most the first 50 characters of each value to keep the log short.
                    AddLog(LogType.Warning, $"二维码检测: 无法获取图片数据 (url={urlValue?.Substring(0, Math.Min(50, urlValue?.Length ?? 0))}, file={fileValue?.Substring(0, Math.Min(50, fileValue?.Length ?? 0))})", groupId, userId);
                    return null;
                }

                // 解码本地文件（对 file 或下载的临时文件都执行）
                if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
                {
                    // Checks the path again, because a local file may have been removed after it
                    // was read.
                    AddLog(LogType.Error, "二维码检测: 图片文件不存在", groupId, userId);
                    return null;
                }

                try
                {
                    // Both the decoder and the OCR fallback work from the file path, not from
                    // imageData.
                    var qrText = await DecodeQrCodeWithTimeoutAsync(imagePath, groupId, userId);

                    if (qrText == null)
                    {
                        // 二维码解码失败时，回退到 OCR 检测
                        qrText = await DetectQrCodeFromOcrUrlsAsync(imagePath, groupId, userId);
                    }

                    if (qrText == null)
                    {
                        AddLog(LogType.Info, "二维码检测: 未识别到任何二维码", groupId, userId);
                        return null;
                    }

                    AddLog(LogType.Info, $"二维码解码结果: {qrText}", groupId, userId);

                    // 监控所有二维码模式 - 直接返回
                    if (!requireGroupPromotion)
                    {
                        // Only the first 80 characters are logged; the full text is returned.
                        AddLog(LogType.Info, $"识别到二维码(监控所有二维码模式): {qrText.Substring(0, Math.Min(80, qrText.Length))}", groupId, userId);
                        return qrText;
                    }

                    // 检查群推广关键词
                    if (!string.IsNullOrWhiteSpace(qrText) && IsGroupPromotionQrCode(qrText))
                        return qrText;

                    // In promotion mode, empty or whitespace QR text ends up here because the
                    // keyword check is skipped for it.
                    AddLog(LogType.Info, $"二维码内容非群推广: {qrText.Substring(0, Math.Min(80, qrText.Length))}", groupId, userId);
                    return null;
                }
                finally
                {
                    // The temp file is deleted only after both decode attempts are done with it.
                    if (needCleanup && File.Exists(imagePath))
                    {
                        try { File.Delete(imagePath); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures from local file reads and from decoding; the stack trace is
                // logged and execution falls through to return null.
                AddLog(LogType.Error, $"二维码检测异常: {ex.Message}\n{ex.StackTrace}", groupId, userId);
            }

            return null;
        }
    }
}

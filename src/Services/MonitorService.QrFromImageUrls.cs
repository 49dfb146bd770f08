/*
 * Finds web addresses in an image's OCR text and looks for a QR code in the images they point to,
 * returning the first decoded result or null. Up to three distinct addresses are tried in order,
 * and a 404 may add one corrected address to the queue. All attempts share one 15-second budget.
 * Every connection resolves DNS itself and refuses hosts whose addresses fail
 * PublicPolicy.IsAllowed. Redirects are followed by hand, and each response must pass
 * content-type, size and pixel-count checks before it is saved to a temp file and passed to
 * DecodeQrCodeWithTimeoutAsync.
 */
using Microsoft.Data.Sqlite;
using MelreRix.Infrastructure;
using MelreRix.Models;
using Newtonsoft.Json;
using OpenCvSharp;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using ZXing;
using ZXing.Common;
using Microsoft.Win32;
using ToolGood.Words;
using Bitmap = System.Drawing.Bitmap;
using Size = System.Drawing.Size;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using ImageFormat = System.Drawing.Imaging.ImageFormat;
using BitmapData = System.Drawing.Imaging.BitmapData;
using DrawColor = System.Drawing.Color;
using WinFormsControl = System.Windows.Forms.Control;
using System.Net.WebSockets;

namespace MelreRix.Services;

public partial class MonitorService : IDisposable
{
	private async Task<string?> ReadQrFromImageUrlsAsync(string imagePath, string groupId, string userId)
	{
		// FormKC normalization folds full-width characters, such as full-width letters and colons,
		// to ASCII before the URL pattern is matched.
		string ocrText = (await ExtractTextByOcrAsync(imagePath, groupId, userId, compactLines: true)).Normalize(NormalizationForm.FormKC);
		MatchCollection matches = OcrTextUrlPattern.Matches(ocrText);
		// Duplicates are dropped without regard to case, and only the first three addresses are
		// kept, so the total work stays small.
		string[] urls = matches.Select(match => match.Value).Distinct(StringComparer.OrdinalIgnoreCase).Take(3).ToArray();
		if (urls.Length == 0)
		{
			AddLog(LogType.Info, "二维码检测: OCR未发现网址", groupId, userId);
			return null;
		}

		using CancellationTokenSource downloadBudget = new(TimeSpan.FromSeconds(15));
		using SocketsHttpHandler secureHandler = new()
		{
			AllowAutoRedirect = false,
			UseProxy = false,
			UseCookies = false,
			AutomaticDecompression = System.Net.DecompressionMethods.None,
			MaxResponseHeadersLength = 32,
			ConnectCallback = static async (context, cancellationToken) =>
			{
				System.Net.IPAddress[] addresses = await System.Net.Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, cancellationToken);
				// A host is rejected if any one of its resolved addresses is disallowed, not only
				// the one that would be used.
				System.Net.IPAddress? invalidAddress = addresses.FirstOrDefault(address => !PublicPolicy.IsAllowed(address));
				if (invalidAddress is not null)
				{
					throw new InvalidOperationException("拒绝非公网地址");
				}

				Socket socket = new(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
				try
				{
					// Connecting to the addresses already checked keeps a second DNS lookup from
					// returning a different, unchecked address.
					await socket.ConnectAsync(addresses, context.DnsEndPoint.Port, cancellationToken);
					return new NetworkStream(socket, ownsSocket: true);
				}
				catch
				{
					socket.Dispose();
					throw;
				}
			}
		};
		using HttpClient client = new(secureHandler)
		{
			Timeout = Timeout.InfiniteTimeSpan
		};
		Queue<string> pendingUrls = new(urls);
		HashSet<string> triedUrls = new(StringComparer.Ordinal);
		// The limit counts every distinct address tried, including invalid ones and corrected 404
		// addresses, so at most three attempts are made.
		while (pendingUrls.Count > 0 && triedUrls.Count < 3)
		{
			string urlText = pendingUrls.Dequeue();
			if (!triedUrls.Add(urlText))
			{
				continue;
			}

			string? tempPath = null;
			string stage = "准备请求";
			try
			{
				try
				{
					if (!Uri.TryCreate(urlText, UriKind.Absolute, out Uri? requestUri))
					{
						// The continue still runs the finally block. This address stays counted in
						// triedUrls.
						continue;
					}

					AddLog(LogType.Info, "二维码检测: 正在请求OCR网址的目标图片", groupId, userId);
					int redirectCount = 0;
					// Only http and https addresses without user info and with a recognizable host
					// are fetched. A redirect to anything else ends the loop and falls through to
					// the miss log.
					while (requestUri.Scheme is "http" or "https" && string.IsNullOrEmpty(requestUri.UserInfo) && requestUri.HostNameType != UriHostNameType.Unknown)
					{
						using HttpRequestMessage request = new(HttpMethod.Get, requestUri)
						{
							Version = HttpVersion.Version11,
							VersionPolicy = HttpVersionPolicy.RequestVersionExact
						};
						stage = "连接、DNS或TLS握手";
						using HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, downloadBudget.Token);
						stage = "响应校验";
						if (response.StatusCode is HttpStatusCode.MovedPermanently or HttpStatusCode.Redirect or HttpStatusCode.RedirectMethod or HttpStatusCode.Found or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect)
						{
							// After three redirects, a fourth one stops the attempt. Relative
							// Location values are resolved against the current address.
							if (redirectCount >= 3 || response.Headers.Location is null || !Uri.TryCreate(requestUri, response.Headers.Location, out Uri? redirectUri))
							{
								break;
							}
							requestUri = redirectUri;
							redirectCount++;
							continue;
						}

						if (!response.IsSuccessStatusCode)
						{
							AddLog(LogType.Info, $"二维码检测: OCR网址目标图片HTTP状态={(int)response.StatusCode}", groupId, userId);
							// The guessed address is tried only for a 404 on the first,
							// unredirected request with no query or fragment, because there the
							// file name came directly from OCR.
							if (response.StatusCode == HttpStatusCode.NotFound && redirectCount == 0 && string.IsNullOrEmpty(requestUri.Query) && string.IsNullOrEmpty(requestUri.Fragment))
							{
								string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(requestUri.AbsolutePath);
								string extension = Path.GetExtension(requestUri.AbsolutePath).ToLowerInvariant();
								// The name must contain a digit and may contain only digits, 'l'
								// and 'I'. For example, "l23.png" qualifies but "a23.png" does
								// not.
								if (fileNameWithoutExtension.Length > 0 && fileNameWithoutExtension.Length <= 32 && fileNameWithoutExtension.Any(char.IsDigit) && fileNameWithoutExtension.All(character => character is >= '0' and <= '9' or 'l' or 'I') && extension is ".png" or ".jpg" or ".jpeg" or ".gif" or ".webp" or ".bmp")
								{
									string absolutePath = requestUri.AbsolutePath;
									int lastSlashIndex = absolutePath.LastIndexOf('/');
									// The directory part is kept and only the letters are swapped.
									// For example, /img/l23.png becomes /img/123.png on the same
									// host.
									Uri alternateUri = new(requestUri, absolutePath[..(lastSlashIndex + 1)] + fileNameWithoutExtension.Replace('l', '1').Replace('I', '1') + extension);
									string alternateUrl = alternateUri.AbsoluteUri;
									if (!triedUrls.Contains(alternateUrl))
									{
										pendingUrls.Enqueue(alternateUrl);
										AddLog(LogType.Info, "二维码检测: OCR数字图片文件名存在l/I与1歧义，原地址404，尝试同域数字文件名", groupId, userId);
									}
								}
							}

							break;
						}

						// Encoded bodies, non-image types and declared lengths over 10 MiB
						// (10485760 bytes) are refused. A missing Content-Length passes here and
						// is limited during the read.
						if (response.Content.Headers.ContentEncoding.Count != 0 || response.Content.Headers.ContentType?.MediaType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) != true || response.Content.Headers.ContentLength > 10485760L)
						{
							break;
						}

						stage = "下载目标图片";
						await using Stream stream = await response.Content.ReadAsStreamAsync(downloadBudget.Token);
						using MemoryStream memoryStream = new();
						byte[] buffer = new byte[81920];
						int bytesRead;
						while ((bytesRead = await stream.ReadAsync(buffer.AsMemory(), downloadBudget.Token)) > 0)
						{
							// This limit is enforced while reading, so a server that leaves out or
							// understates Content-Length still cannot push the buffer past 10 MiB.
							if (memoryStream.Length + bytesRead > 10485760L)
							{
								throw new InvalidDataException();
							}

							memoryStream.Write(buffer, 0, bytesRead);
						}
						string tempDirectory = Path.Combine(Path.GetTempPath(), "MelreRix");
						Directory.CreateDirectory(tempDirectory);
						tempPath = Path.Combine(tempDirectory, $"qr_url_{Guid.NewGuid()}.img");
						await File.WriteAllBytesAsync(tempPath, memoryStream.ToArray(), downloadBudget.Token);
						stage = "解析目标图片格式";
						Windows.Storage.StorageFile file = await Windows.Storage.StorageFile.GetFileFromPathAsync(tempPath);
						using (Windows.Storage.Streams.IRandomAccessStream bitmapStream = await file.OpenAsync(Windows.Storage.FileAccessMode.Read))
						{
							Windows.Graphics.Imaging.BitmapDecoder decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(bitmapStream);
							// The cast to ulong keeps the width-times-height product from
							// overflowing. An image of exactly 16,000,000 pixels still passes.
							if (decoder.PixelWidth == 0 || decoder.PixelHeight == 0 || (ulong)decoder.PixelWidth * decoder.PixelHeight > 16000000)
							{
								break;
							}
						}

						stage = "识别目标图片二维码";
						// The saved file is decoded only after its format and dimensions have been
						// checked above.
						string? qrResult = await DecodeQrCodeWithTimeoutAsync(tempPath, groupId, userId);
						AddLog(LogType.Info, qrResult != null ? "二维码检测: OCR网址目标图片识别到二维码" : "二维码检测: OCR网址目标图片未识别到二维码", groupId, userId);
						if (qrResult is not null)
						{
							return qrResult;
						}

						// A response that decodes without a QR code ends this address without
						// trying further redirects.
						break;
					}

					AddLog(LogType.Info, "二维码检测: OCR网址二次请求或解码未命中", groupId, userId);
				}
				catch (Exception exception)
				{
					List<string> failureReasons = new();
					Exception? currentException = exception;
					// The exception and up to three inner exceptions are described, so a cause
					// wrapped by HttpClient still appears in the log.
					while (currentException is not null && failureReasons.Count < 4)
					{
						string reason = currentException switch
						{
							OperationCanceledException => "请求已取消或超过15秒总时限",
							SocketException socketException => $"SocketError={socketException.SocketErrorCode}",
							HttpRequestException httpRequestException => $"HttpRequestError={httpRequestException.HttpRequestError}",
							System.Security.Authentication.AuthenticationException => "TLS证书或握手失败",
							InvalidDataException => "目标图片超过10MiB下载限制",
							_ => $"HResult=0x{currentException.HResult:X8}"
						};
						// The connect callback's rejection arrives as an exception with this
						// message, usually nested inside HttpRequestException, so it is matched by
						// text at every level of the chain.
						if (currentException.Message == "拒绝非公网地址")
						{
							reason += "，DNS含非公网或不支持的IPv6地址";
						}

						failureReasons.Add($"{currentException.GetType().Name}({reason})");
						currentException = currentException.InnerException;
					}

					AddLog(LogType.Warning, $"二维码检测: OCR网址二次检测失败；阶段={stage}；原因={string.Join(" → ", failureReasons)}", groupId, userId);
				}
			}
			finally
			{
				if (tempPath is not null)
				{
					// Deletion is best effort, and a failure here is ignored so that it cannot
					// hide the result or the logged error.
					try { File.Delete(tempPath); } catch { }
				}
			}

			// Once the shared budget has run out, the remaining addresses are skipped, because any
			// further request would be cancelled at once.
			if (downloadBudget.IsCancellationRequested)
			{
				break;
			}
		}

		return null;
	}
}

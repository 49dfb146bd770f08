/*
 * Screens downloaded videos by sampling frames, either for image checks or for QR codes, and
 * screens forwarded messages by walking their nested nodes. A video is fetched once by
 * DownloadVideoToLocalAsync, or handed in by a caller as preDownloaded so several checks can share
 * one file. GetVideoExtractFrequency reads sampling settings from _config, ComputeFramePositions
 * turns them into frame indexes, and ExtractVideoFrames writes those frames as temporary JPEG
 * files. The frame and QR checks process at most three frames at a time and delete each frame file
 * once it is handled. Forwarded content is checked first for media URLs, then node by node or as
 * plain text, and the result is a category label or null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenCvSharp;
using MelreRix.Models;

namespace MelreRix.Services;

/// <summary>
/// 违规内容检测服务 - 检测群消息中的文字、图片、语音等违规内容
/// </summary>
public partial class MonitorService : IDisposable
{
    /// <summary>
    /// Builds many transformed copies of one BGR image so a QR decoder gets several chances:
    /// rescaled versions, grayscale, CLAHE contrast, an unsharp mask, adaptive and Otsu
    /// binarisations, an inverted image, morphological close/open results, the HSV value and Lab
    /// lightness channels, and centre crops. Every new Mat goes through Dedup into the list. If any
    /// OpenCV call throws, the empty catch returns whatever candidates were gathered up to that
    /// point.
    /// </summary>
    private static List<Mat> GenerateQrCandidates(Mat src)
    {
        var candidates = new List<Mat>();
        try
        {
            // Scales are tried in the listed order. For example, 1000x800 at 1.50 gives 1500x1200,
            // which passes the check below, while a 1400-wide image at 1.25 gives 1750 and is
            // skipped.
            foreach (var scale in new[] { 0.75, 1.25, 1.50 })
            {
                int w = (int)(src.Width * scale);
                int h = (int)(src.Height * scale);
                // Candidates whose longer side exceeds 1600 or whose shorter side falls below 80
                // pixels are not produced at all.
                if (Math.Max(w, h) > 1600 || Math.Min(w, h) < 80) continue;
                var r = new Mat();
                // Cubic interpolation is used when enlarging, to keep module edges sharp, and Area
                // interpolation when shrinking, to avoid aliasing.
                Cv2.Resize(src, r, new OpenCvSharp.Size(w, h), 0, 0, scale > 1.0 ? InterpolationFlags.Cubic : InterpolationFlags.Area);
                Dedup(r, ref candidates);
            }
            // The grayscale image feeds most of the later filters and is disposed in the finally
            // block, so anything that must outlive it is cloned first.
            var gray = new Mat();
            try
            {
                Cv2.CvtColor(src, gray, ColorConversionCodes.BGR2GRAY);
                // A clone is passed because gray itself is disposed when this block ends.
                Dedup(gray.Clone(), ref candidates);
                using var clahe = Cv2.CreateCLAHE(clipLimit: 2.0, tileGridSize: new OpenCvSharp.Size(8, 8));
                var claheOut = new Mat();
                clahe.Apply(gray, claheOut);
                Dedup(claheOut, ref candidates);
                using var blurred = new Mat();
                Cv2.GaussianBlur(gray, blurred, new OpenCvSharp.Size(0, 0), sigmaX: 3);
                var sharp = new Mat();
                // This is an unsharp mask: 1.5 times the pixel minus 0.5 times the blurred value.
                // For example, a pixel of 100 with a blurred value of 80 becomes 150 - 40 = 110,
                // which strengthens edges. Results are saturated to the byte range.
                Cv2.AddWeighted(gray, 1.5, blurred, -0.5, 0, sharp);
                Dedup(sharp, ref candidates);
                var adaptiveMean = new Mat();
                // The block size of 11 and offset of 2 mark a pixel white when it exceeds its
                // 11x11 neighbourhood mean minus 2. This copes with uneven lighting better than a
                // single global threshold.
                Cv2.AdaptiveThreshold(gray, adaptiveMean, 255.0, AdaptiveThresholdTypes.MeanC, ThresholdTypes.Binary, blockSize: 11, c: 2);
                Dedup(adaptiveMean, ref candidates);
                var adaptiveGauss = new Mat();
                Cv2.AdaptiveThreshold(gray, adaptiveGauss, 255.0, AdaptiveThresholdTypes.GaussianC, ThresholdTypes.Binary, blockSize: 11, c: 2);
                Dedup(adaptiveGauss, ref candidates);
                var bin = new Mat();
                // With the Otsu flag the threshold argument of 0 is ignored and the cut-off is
                // computed from the histogram.
                Cv2.Threshold(gray, bin, 0, 255.0, ThresholdTypes.Binary | ThresholdTypes.Otsu);
                Dedup(bin, ref candidates);
                var inv = new Mat();
                Cv2.BitwiseNot(gray, inv);
                Dedup(inv, ref candidates);
                using var se3 = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(3, 3));
                var closed = new Mat();
                // Closing with a 3x3 rectangle fills small dark gaps, and opening (below) removes
                // small bright specks. The 2x2 close applies the same idea more gently.
                Cv2.MorphologyEx(gray, closed, MorphTypes.Close, se3);
                Dedup(closed, ref candidates);
                var opened = new Mat();
                Cv2.MorphologyEx(gray, opened, MorphTypes.Open, se3);
                Dedup(opened, ref candidates);
                using var se2 = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(2, 2));
                var closedSmall = new Mat();
                Cv2.MorphologyEx(gray, closedSmall, MorphTypes.Close, se2);
                Dedup(closedSmall, ref candidates);
                using (var hsv = new Mat())
                {
                    Cv2.CvtColor(src, hsv, ColorConversionCodes.BGR2HSV);
                    Mat[] hsvChs;
                    Cv2.Split(hsv, out hsvChs);
                    // Only the value channel is kept as a candidate. The other two split channels
                    // are disposed here because nothing else references them.
                    Dedup(hsvChs[2], ref candidates);
                    hsvChs[0].Dispose(); hsvChs[1].Dispose();
                }
                using (var lab = new Mat())
                {
                    Cv2.CvtColor(src, lab, ColorConversionCodes.BGR2Lab);
                    Mat[] labChs;
                    Cv2.Split(lab, out labChs);
                    Dedup(labChs[0], ref candidates);
                    labChs[1].Dispose(); labChs[2].Dispose();
                }
                // Each crop rectangle is clamped to the image, so for 1000x800 the fifth crop
                // (280,200,440,720) becomes 440x600.
                foreach (var roi in GenerateCenterRois(src.Width, src.Height))
                {
                    int rx = Math.Max(0, Math.Min(roi.X, src.Width - 1));
                    int ry = Math.Max(0, Math.Min(roi.Y, src.Height - 1));
                    int rw = Math.Min(roi.Width, src.Width - rx);
                    int rh = Math.Min(roi.Height, src.Height - ry);
                    // Crops of 20 pixels or less on either side are skipped.
                    if (rw <= 20 || rh <= 20) continue;
                    // roiMat is a view into gray that is disposed at the end of each iteration, so
                    // the candidate is a clone.
                    using var roiMat = new Mat(gray, new Rect(rx, ry, rw, rh));
                    Dedup(roiMat.Clone(), ref candidates);
                    var roiBin = new Mat();
                    Cv2.AdaptiveThreshold(roiMat, roiBin, 255.0, AdaptiveThresholdTypes.MeanC, ThresholdTypes.Binary, blockSize: 11, c: 2);
                    Dedup(roiBin, ref candidates);
                }
            }
            finally { gray.Dispose(); }
        }
        catch (Exception) { }
        return candidates;
    }
    /// <summary>
    /// Returns five rectangles that may extend past the image; the caller clamps them. For 1000x800
    /// the first three are centred at 70%, 60% and 50% (for example 700x560 at 150,120).
    /// </summary>
    private static Rect[] GenerateCenterRois(int width, int height)
    {
        var rois = new List<Rect>();
        int r1w = (int)(width * 0.7), r1h = (int)(height * 0.7);
        rois.Add(new Rect((width - r1w) / 2, (height - r1h) / 2, r1w, r1h));
        int r2w = (int)(width * 0.6), r2h = (int)(height * 0.6);
        rois.Add(new Rect((width - r2w) / 2, (height - r2h) / 2, r2w, r2h));
        int r3w = (int)(width * 0.5), r3h = (int)(height * 0.5);
        rois.Add(new Rect((width - r3w) / 2, (height - r3h) / 2, r3w, r3h));
        // A full-width band starting 5% from the top and covering 60% of the height.
        rois.Add(new Rect(0, (int)(height * 0.05), width, (int)(height * 0.6)));
        // A column-like box whose width is 55% of the height, capped at the image width. It starts
        // at 25% of the height and is 90% of the shorter side tall, so it can overrun the bottom
        // edge.
        int r5w = Math.Min(width, (int)(height * 0.55));
        int r5h = (int)(Math.Min(width, height) * 0.9);
        rois.Add(new Rect((width - r5w) / 2, (int)(height * 0.25), r5w, r5h));
        return rois.ToArray();
    }
    /// <summary>
    /// Fits the image inside maxWidth by maxHeight while keeping its aspect ratio. An image that
    /// already fits is returned as a clone, so the caller always gets a Mat it owns. For example,
    /// 2000x1000 into 1000x1000 gives scale min(0.5, 1.0) and a 1000x500 result. Any exception
    /// yields null.
    /// </summary>
    private static Mat? ResizeMat(Mat source, int maxWidth, int maxHeight)
    {
        try
        {
            // An image that already fits is never enlarged.
            if (source.Width <= maxWidth && source.Height <= maxHeight)
                return source.Clone();
            // The smaller of the two ratios is used so that both dimensions fit.
            float scale = Math.Min((float)maxWidth / source.Width, (float)maxHeight / source.Height);
            int newW = (int)(source.Width * scale);
            int newH = (int)(source.Height * scale);
            var resized = new Mat();
            Cv2.Resize(source, resized, new OpenCvSharp.Size(newW, newH), 0, 0, InterpolationFlags.Area);
            return resized;
        }
        catch { return null; }
    }
    /// <summary>
    /// Returns true when any sampled frame is judged a hit and false on no hit, a failed download
    /// or any exception. extractPrefix selects which set of config properties controls sampling.
    /// </summary>
    private async Task<bool> CheckVideoFramesAsync(MessageSegment seg, string groupId, string userId, float? thresholdOverride = null, string extractPrefix = "Video", (string? localPath, bool isTempFile)? preDownloaded = null)
    {
        string? localPath = null;
        bool isTempFile = false;
        try
        {
            string netUrl = seg.Data?["url"]?.ToString() ?? "";
            string fileName = seg.Data?["file"]?.ToString() ?? "";
            AddLog(LogType.Info, "视频检测开始: url=" + (!string.IsNullOrEmpty(netUrl) ? "有" : "空") + ", file=" + (!string.IsNullOrEmpty(fileName) ? "有" : "空"), groupId, userId);
            // A caller-supplied download is reused instead of fetching the video again.
            var dl = preDownloaded ?? await DownloadVideoToLocalAsync(seg, groupId, userId);
            if (dl == null) return false;
            localPath = dl.Value.localPath;
            isTempFile = dl.Value.isTempFile;
            // Sampling settings are read through reflection, for example the properties
            // VideoExtractMode, VideoExtractCount and VideoExtractIntervalSeconds when the prefix
            // is "Video".
            var (extractMode, extractCount, extractSeconds) = GetVideoExtractFrequency(extractPrefix);
            var result = await Task.Run(async () =>
            {
                return await ExtractAndCheckFrames(localPath, groupId, userId, thresholdOverride, extractMode, extractCount, extractSeconds);
            });
            // The video file is deleted only when this method downloaded it itself; a shared
            // download is left for the caller to remove.
            if (isTempFile && preDownloaded == null)
            {
                try { File.Delete(localPath); } catch { }
            }
            return result;
        }
        catch (Exception ex)
        {
            AddLog(LogType.Error, "视频检测异常: " + ex.Message, groupId, userId);
            return false;
        }
    }
    /// <summary>
    /// Returns a tuple whose path is null when no source worked, and returns null itself only when
    /// an exception is caught. isTempFile is true only for files this method downloaded.
    /// </summary>
    private async Task<(string? localPath, bool isTempFile)?> DownloadVideoToLocalAsync(MessageSegment seg, string groupId, string userId)
    {
        string? localPath = null;
        bool isTempFile = false;
        try
        {
            string netUrl = seg.Data?["url"]?.ToString() ?? "";
            string fileName = seg.Data?["file"]?.ToString() ?? "";
            AddLog(LogType.Info, "视频检测开始: url=" + (!string.IsNullOrEmpty(netUrl) ? "有" : "空") + ", file=" + (!string.IsNullOrEmpty(fileName) ? "有" : "空"), groupId, userId);
            // The QQ video URL route is tried first, and its result is always a temporary file.
            string? dl = await DownloadQQVideoUrlsAsync(seg, groupId, userId);
            if (dl != null) { localPath = dl; isTempFile = true; AddLog(LogType.Info, "QQ视频链接下载成功", groupId, userId); }
            if (localPath == null)
            {
                // The file-name route is used only when there is no URL, or when the URL contains
                // "/download?", and a file name exists.
                if ((string.IsNullOrEmpty(netUrl) || netUrl.Contains("/download?")) && !string.IsNullOrEmpty(fileName))
                {
                    AddLog(LogType.Info, "尝试Go-CQHTTP视频文件", groupId, userId);
                    // The result is treated as a local path when it is rooted, downloaded when it
                    // is an http(s) URL, and logged as a failure otherwise.
                    var path = await GoCqhttpGetFileAsync("get_group_file_url", fileName);
                    // A local path returned here is not marked temporary, so callers never delete
                    // it.
                    if (path != null && Path.IsPathRooted(path)) { localPath = path; AddLog(LogType.Info, "Go-CQHTTP返回本地路径", groupId, userId); }
                    else if (path != null && (path.StartsWith("http://") || path.StartsWith("https://")))
                    {
                        // A fresh temp file name gets ".mp4" appended so the download has a video
                        // extension.
                        var tmp = Path.GetTempFileName() + ".mp4";
                        if (await DownloadOneUrlAsync(path, tmp)) { localPath = tmp; isTempFile = true; AddLog(LogType.Info, "远程URL下载成功", groupId, userId); }
                        else AddLog(LogType.Warning, "远程URL下载失败", groupId, userId);
                    }
                    else AddLog(LogType.Warning, "Go-CQHTTP无路径: " + (path ?? "null"), groupId, userId);
                }
            }
            // A rooted path or a downloaded temp file ends up here, or a null path if nothing
            // succeeded.
            return (localPath, isTempFile);
        }
        catch (Exception ex)
        {
            AddLog(LogType.Error, "视频下载异常: " + ex.Message, groupId, userId);
            return null;
        }
    }
    /// <summary>
    /// Missing properties, or values of the wrong type, fall back to "count" mode with 5 frames and
    /// a 5-second interval.
    /// </summary>
    private (string mode, int count, int seconds) GetVideoExtractFrequency(string prefix)
    {
        var type = typeof(AppConfig);
        // The "as" casts mean a property of a different type silently yields the default rather
        // than throwing.
        string mode = type.GetProperty(prefix + "ExtractMode")?.GetValue(_config) as string ?? "count";
        int count = type.GetProperty(prefix + "ExtractCount")?.GetValue(_config) as int? ?? 5;
        int seconds = type.GetProperty(prefix + "ExtractIntervalSeconds")?.GetValue(_config) as int? ?? 5;
        return (mode, count, seconds);
    }
    /// <summary>
    /// Returns ascending frame indexes. In "seconds" mode at 30 fps with a 5-second interval the
    /// step is 150, so 600 frames give 0, 150, 300 and 450. An empty frame count gives an empty
    /// list.
    /// </summary>
    private static List<int> ComputeFramePositions(int frameCount, double fps, string mode, int count, int intervalSeconds)
    {
        var result = new List<int>();
        if (frameCount <= 0) return result;
        // Seconds mode needs a positive interval and a positive fps; otherwise the count mode
        // below is used.
        if (string.Equals(mode, "seconds", StringComparison.OrdinalIgnoreCase) && intervalSeconds > 0 && fps > 0)
        {
            int step = Math.Max(1, (int)Math.Round(intervalSeconds * fps));
            for (int i = 0; i < frameCount; i += step) result.Add(i);
        }
        else
        {
            // A count of zero or less means 5, and the count is capped at the frame count. For
            // example, 100 frames with 5 gives step 20 and 0, 20, 40, 60, 80; 7 frames with 3
            // gives step 2 and 0, 2, 4; 3 frames with 5 gives 0, 1, 2.
            int n = Math.Max(1, count <= 0 ? 5 : count);
            n = Math.Min(n, frameCount);
            int step = Math.Max(1, frameCount / n);
            for (int i = 0; i < frameCount && result.Count < n; i += step) result.Add(i);
        }
        return result;
    }
    /// <summary>
    /// Writes each sampled frame as a JPEG with a GUID name and returns the paths; the caller is
    /// responsible for deleting them. A video that cannot be opened, or has no positions to sample,
    /// yields an empty list.
    /// </summary>
    private List<string> ExtractVideoFrames(string videoPath, string mode, int count, int intervalSeconds, string groupId, string userId)
    {
        var framePaths = new List<string>();
        using var cap = new VideoCapture(videoPath, VideoCaptureAPIs.ANY);
        if (!cap.IsOpened())
        {
            AddLog(LogType.Warning, "无法打开视频文件: " + videoPath, groupId, userId);
            return framePaths;
        }
        // The frame count and fps come from container metadata; a zero fps makes the logged
        // duration 0 and forces count mode.
        int totalFrames = (int)cap.Get(VideoCaptureProperties.FrameCount);
        double fps = cap.Get(VideoCaptureProperties.Fps);
        double duration = fps > 0 ? totalFrames / fps : 0;
        AddLog(LogType.Info, $"视频信息: 帧数={totalFrames}, FPS={fps:F1}, 时长≈{duration:F1}秒", groupId, userId);
        var framesToCheck = ComputeFramePositions(totalFrames, fps, mode, count, intervalSeconds);
        if (framesToCheck.Count == 0) return framePaths;
        // All frames go into a shared temp subfolder, and the GUID names keep concurrent
        // extractions from colliding.
        string tempDir = Path.Combine(Path.GetTempPath(), "MelreRix", "frames");
        Directory.CreateDirectory(tempDir);
        // One Mat is reused for every read and disposed after the loop.
        var frame = new Mat();
        try
        {
            foreach (var framePos in framesToCheck)
            {
                // The capture seeks to each index, and frames that fail to read or come back empty
                // are skipped without being counted.
                cap.Set(VideoCaptureProperties.PosFrames, framePos);
                if (!cap.Read(frame) || frame.Empty()) continue;
                string framePath = Path.Combine(tempDir, $"frame_{Guid.NewGuid()}.jpg");
                frame.ImWrite(framePath);
                framePaths.Add(framePath);
            }
            return framePaths;
        }
        finally { frame.Dispose(); }
    }
    /// <summary>
    /// Extracts frames and checks up to three at a time. Every frame is checked even after a hit,
    /// and each frame file is deleted in its own finally block. Any exception, including one
    /// escaping a worker, results in false.
    /// </summary>
    private async Task<bool> ExtractAndCheckFrames(string videoPath, string groupId, string userId, float? thresholdOverride, string mode, int count, int intervalSeconds)
    {
        try
        {
            var framePaths = ExtractVideoFrames(videoPath, mode, count, intervalSeconds, groupId, userId);
            if (framePaths.Count == 0) return false;
            int checkedCount = 0;
            int hitFlag = 0;
            int frameNo = 0;
            // All workers have finished when this await returns, so hitFlag and checkedCount can
            // then be read without locks.
            await Parallel.ForEachAsync(
                framePaths,
                new ParallelOptions { MaxDegreeOfParallelism = 3 },
                async (framePath, ct) =>
                {
                    try
                    {
                        // Numbers follow the order in which workers start, which under concurrency
                        // need not match the frame's position in the video exactly.
                        int no = System.Threading.Interlocked.Increment(ref frameNo);
                        await DelayCheckAsync(no);
                        var result = await CheckSingleFrameAsync(framePath, groupId, userId, no, thresholdOverride);
                        // Only frames whose check returned count toward the total reported in the
                        // log.
                        System.Threading.Interlocked.Increment(ref checkedCount);
                        if (result)
                        {
                            System.Threading.Interlocked.Exchange(ref hitFlag, 1);
                            AddLog(LogType.Info, $"视频第{no}帧检测: 命中NSFW", groupId, userId);
                        }
                    }
                    finally { try { File.Delete(framePath); } catch { } }
                });
            // hitFlag is set to 1 by any worker that gets a hit.
            if (hitFlag == 1) return true;
            AddLog(LogType.Info, $"视频检测完成: 共检查{checkedCount}帧，未发现违规", groupId, userId);
            return false;
        }
        catch (Exception ex)
        {
            AddLog(LogType.Error, "视频帧提取异常: " + ex.Message, groupId, userId);
            return false;
        }
    }

    /// <summary>
    /// Returns the decoded text of a QR code that matches the mode, or null. When
    /// requireGroupPromotion is false, any non-empty decode counts as a hit; otherwise
    /// IsGroupPromotionQrCode must accept it.
    /// </summary>
    private async Task<string?> CheckVideoQrCodeAsync(MessageSegment seg, string groupId, string userId, string propPrefix, bool requireGroupPromotion, (string? localPath, bool isTempFile)? preDownloaded = null)
    {
        string? localPath = null;
        bool isTempFile = false;
        try
        {
            EnsureQrModelsAsync(groupId, userId);
            AddLog(LogType.Info, "视频二维码检测开始: 模式=" + (requireGroupPromotion ? "群推广" : "所有二维码"), groupId, userId);
            var dl = preDownloaded ?? await DownloadVideoToLocalAsync(seg, groupId, userId);
            if (dl == null) return null;
            localPath = dl.Value.localPath;
            isTempFile = dl.Value.isTempFile;
            try
            {
                // propPrefix selects the sampling properties, so QR scanning can be sampled
                // differently from image checks.
                var (mode, maxChecks, intervalSeconds) = GetVideoExtractFrequency(propPrefix);
                AddLog(LogType.Info, $"视频二维码检测: mode={mode}, 总次数={maxChecks}, 间隔={intervalSeconds}秒", groupId, userId);
                var framePaths = ExtractVideoFrames(localPath, mode, maxChecks, intervalSeconds, groupId, userId);
                AddLog(LogType.Info, $"视频二维码检测: 抽取{framePaths.Count}帧待识别（3路并行）", groupId, userId);
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var hitResults = new ConcurrentQueue<string>();
                var nonTargetLogs = new ConcurrentQueue<string>();
                int frameNo = 0;
                // After the first hit is queued, workers that start later delete their frame and
                // skip it. Frames already being decoded still finish, so more than one hit can be
                // queued.
                await Parallel.ForEachAsync(
                    framePaths,
                    new ParallelOptions { MaxDegreeOfParallelism = 3 },
                    async (framePath, ct) =>
                    {
                        // This test runs before a frame number is taken, so skipped frames do not
                        // use up numbers.
                        if (!hitResults.IsEmpty)
                        {
                            try { File.Delete(framePath); } catch { }
                            return;
                        }
                        int no = Interlocked.Increment(ref frameNo);
                        try
                        {
                            var decoded = await DecodeQrCodeWithTimeoutAsync(framePath, groupId, userId);
                            if (string.IsNullOrWhiteSpace(decoded))
                                return;
                            // A matching decode is logged at once and queued; non-matching content
                            // is only buffered.
                            if (!requireGroupPromotion || IsGroupPromotionQrCode(decoded))
                            {
                                AddLog(LogType.Warning, $"视频帧{no}检测到{(requireGroupPromotion ? "群推广" : "")}二维码: {decoded}", groupId, userId);
                                hitResults.Enqueue(decoded);
                                return;
                            }
                            // Non-target contents are cut to 80 characters and written out only
                            // after all workers finish.
                            nonTargetLogs.Enqueue($"视频帧{no}二维码内容非目标类型: {decoded.Substring(0, Math.Min(80, decoded.Length))}");
                        }
                        finally
                        {
                            try { File.Delete(framePath); } catch { }
                        }
                    });
                // Buffered messages are logged in queue order, which depends on when workers
                // finished.
                foreach (var msg in nonTargetLogs)
                    AddLog(LogType.Info, msg, groupId, userId);
                AddLog(LogType.Info, $"视频二维码识别完成: 识别段耗时{sw.ElapsedMilliseconds / 1000.0:F1}秒{(hitResults.IsEmpty ? "，未命中" : "，已命中")}", groupId, userId);
                // The earliest queued hit is returned.
                if (hitResults.TryDequeue(out var hit))
                    return hit;
                return null;
            }
            finally
            {
                // This inner finally removes a self-downloaded video whether decoding succeeded or
                // threw.
                if (isTempFile && preDownloaded == null)
                    try { File.Delete(localPath); } catch { }
            }
        }
        catch (Exception ex)
        {
            AddLog(LogType.Error, "视频二维码检测异常: " + ex.Message, groupId, userId);
            return null;
        }
    }
    /// <summary>
    /// Lazily yields the text of every text segment in forwarded nodes, recursing into nested
    /// forwards. With maxDepth 1 only the top level is read; with 3, depths 0, 1 and 2 are read. A
    /// text segment without text yields an empty string.
    /// </summary>
    private static IEnumerable<string> GetForwardUrlTexts(JArray nodes, int depth, int maxDepth)
    {
        foreach (var node in nodes)
        {
            // Node content is looked up under data.content, then content, then message; nodes with
            // none of these are skipped.
            var content = node["data"]?["content"] as JArray ?? node["content"] as JArray ?? node["message"] as JArray;
            if (content == null) continue;
            foreach (var segment in content)
            {
                if (segment["type"]?.ToString() == "text")
                    yield return segment["data"]?["text"]?.ToString() ?? "";
                // A segment that is both text and forward is impossible, so these two tests never
                // both apply.
                if (segment["type"]?.ToString() == "forward" && depth + 1 < maxDepth)
                {
                    if (segment["data"]?["content"] is JArray nested)
                        foreach (var inner in GetForwardUrlTexts(nested, depth + 1, maxDepth))
                            yield return inner;
                }
            }
        }
    }
    /// <summary>
    /// Returns a category label for the first hit, or null when all sub-monitors are off, nothing
    /// is found or an exception occurs. urlSeen is passed on to the URL checks.
    /// </summary>
    private async Task<string?> CheckForwardContentAsync(MessageSegment seg, string forwardText, string groupId, string userId, HashSet<string> urlSeen)
    {
        try
        {
            bool textOn = _config.ForwardTextMonitorEnabled;
            // Image checking counts as on when any of the image, image-text or QR recall flags is
            // set.
            bool imageOn = _config.ForwardImageMonitorEnabled || _config.ForwardImageTextMonitorEnabled || _config.ForwardQrCodeRecallEnabled || _config.ForwardAllQrCodeRecallEnabled;
            bool videoOn = _config.ForwardVideoMonitorEnabled;
            bool voiceOn = _config.ForwardVoiceMonitorEnabled;
            bool wordOn = _config.ForwardWordLibraryEnabled;
            bool cardOn = _config.ForwardGroupCardRecallEnabled;
            if (!textOn && !imageOn && !videoOn && !voiceOn && !wordOn && !cardOn)
            { AddLog(LogType.Info, "转发监控: 各子监控均未开启，跳过转发内容检测", groupId, userId); return null; }
            string enabledTypes = string.Join("+", new[] { textOn ? "文字" : "", imageOn ? "图片" : "", videoOn ? "视频" : "", voiceOn ? "语音" : "", wordOn ? "词库" : "", cardOn ? "群卡片" : "" }.Where(t => t != ""));
            // A configured depth of zero or less is raised to 1.
            int maxDepth = Math.Max(1, _config.ForwardMonitorMaxDepth);
            AddLog(LogType.Info, $"转发监控: 将审核[{enabledTypes}]内容，嵌套层数上限={maxDepth}", groupId, userId);
            if (seg.Data?["content"] is JArray nodes && nodes.Count > 0)
            {
                AddLog(LogType.Info, $"转发消息: 检测到{nodes.Count}条嵌套消息，开始逐一审核", groupId, userId);
                // URLs in all nested text are checked in one pass before any node-by-node check,
                // and a URL hit ends the whole check.
                var textUrlHit = await CheckTextMediaUrlsAsync(string.Join("\n", GetForwardUrlTexts(nodes, 0, maxDepth)), isForward: true, groupId, userId, urlSeen);
                if (textUrlHit != null) return textUrlHit;
                return await CheckForwardNodesAsync(nodes, groupId, userId, "转发", 0, maxDepth);
            }
            // Plain forwardText is used only when there are no structured nodes.
            if (!string.IsNullOrWhiteSpace(forwardText))
                return await CheckForwardTextAsync(forwardText, groupId, userId, urlSeen);
            AddLog(LogType.Info, "转发消息: 无嵌套内容且无转发文本，跳过检测", groupId, userId);
            return null;
        }
        catch (Exception ex)
        {
            AddLog(LogType.Error, "转发消息检测异常: " + ex.Message, groupId, userId);
            return null;
        }
    }
    /// <summary>
    /// Checks run in a fixed order: media URLs first, then the keyword library, then the AI text
    /// judgement. The first hit returns its label, and later checks are skipped.
    /// </summary>
    private async Task<string?> CheckForwardTextAsync(string text, string groupId, string userId, HashSet<string> urlSeen)
    {
        var forwardUrlHit = await CheckTextMediaUrlsAsync(text, isForward: true, groupId, userId, urlSeen);
        if (forwardUrlHit != null) return forwardUrlHit;

        if (_config.ForwardWordLibraryEnabled && !string.IsNullOrWhiteSpace(_config.ForwardRecallKeywords))
        {
            // Keywords are separated by spaces and matched as substrings, ignoring case; the first
            // keyword in list order that matches is reported.
            string? hitKw = _config.ForwardRecallKeywords.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(kw =>
                text.Contains(kw, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(hitKw))
            {
                AddLog(LogType.Warning, $"转发词库违规: 命中关键词 [{hitKw}]", groupId, userId);
                return "词库";
            }
        }
        if (_config.ForwardTextMonitorEnabled)
        {
            // The forward-specific recall factor is passed as the threshold override.
            bool aiHit = await CheckTextViolationAsync(text, thresholdOverride: _config.ForwardTextRecallFactor);
            AddLog(LogType.Info, "转发文字检测: AI判定=" + (aiHit ? "违规" : "安全"), groupId, userId);
            if (aiHit) return "文字";
        }
        return null;
    }
}

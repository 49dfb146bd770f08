/*
 * Counts how often each incoming image is seen, keyed by the MD5 of its bytes. Once the count
 * reaches a configured threshold, the image is copied into a "learned" subfolder of the sticker
 * folder. Observe reads its settings from the config given to Init, so Init must be called first.
 * MemoryStore keeps each hash's count, group, path, extension and promoted flag between calls. A
 * first sighting is copied into an application-data folder so the image survives until promotion.
 * Any exception inside Observe is swallowed.
 */
using System.IO;
using System.Security.Cryptography;
using MelreRix.Models;

namespace MelreRix.Services;

/// <summary>收到表情包后静默学习：临时观察 → 达到阈值晋升到 biaoqingbao/learned/。</summary>
public static class StickerLearningService
{
    private static AppConfig _config = null!;

    /// <summary>
    /// The path is rebuilt on every access, and the folder is created if it is missing.
    /// </summary>
    private static string LearnTempDir
    {
        get
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MelreRix", "sticker_learned");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static void Init(AppConfig config) => _config = config;

    /// <summary>观察一次表情包图片（需已下载到本地路径）。</summary>
    public static void Observe(string? groupId, string localPath)
    {
        try
        {
            if (!_config.StickerLearnEnabled) return;
            if (string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath)) return;

            var ext = Path.GetExtension(localPath).ToLowerInvariant();
            // The extension is lowercased first, so ".PNG" is accepted.
            if (Array.IndexOf(new[] { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp" }, ext) < 0) return;

            var fi = new FileInfo(localPath);
            // Files larger than 8 MiB (8,388,608 bytes) are ignored.
            if (fi.Length > 8 * 1024 * 1024) return;

            var hash = ComputeMd5(localPath);
            if (string.IsNullOrEmpty(hash)) return;

            var seen = MemoryStore.GetStickerSeen(hash);
            // A first sighting stores a count of 1; later sightings store the previous count plus
            // one.
            var nextCount = (seen?.Count ?? 0) + 1;

            if (seen == null)
            {
                // 首次见：复制到临时目录观察
                var tempPath = Path.Combine(LearnTempDir, hash + ext);
                if (!File.Exists(tempPath))
                    File.Copy(localPath, tempPath, true);
                MemoryStore.UpsertStickerSeen(hash, groupId ?? "", tempPath, ext, nextCount, 0);
                return;
            }

            // Already-promoted images only get their count and group refreshed, and the stored
            // path stays the learned copy.
            if (seen.Promoted == 1)
            {
                MemoryStore.UpsertStickerSeen(hash, groupId ?? seen.GroupId, seen.FilePath, seen.Ext, nextCount, 1);
                return;
            }

            // The threshold is clamped to 2..20, so a configured 1 still needs two sightings. With
            // 3, promotion happens on the third Observe of the same hash.
            var threshold = Math.Clamp(_config.StickerLearnThreshold, 2, 20);
            if (nextCount >= threshold)
            {
                var learnDir = GetGalleryLearnedDir();
                if (learnDir == null)
                {
                    MemoryStore.UpsertStickerSeen(hash, groupId ?? seen.GroupId, seen.FilePath, seen.Ext, nextCount, 0);
                    return;
                }

                // When the promoted total has reached the cap, or when no learned folder is
                // available, the count still rises but the entry stays unpromoted. It is tried
                // again on its next sighting.
                var promotedCount = MemoryStore.GetPromotedStickerCount();
                var maxStickers = Math.Clamp(_config.StickerLearnMax, 10, 1000);
                if (promotedCount >= maxStickers)
                {
                    // 库已满，停止晋升
                    MemoryStore.UpsertStickerSeen(hash, groupId ?? seen.GroupId, seen.FilePath, seen.Ext, nextCount, 0);
                    return;
                }

                Directory.CreateDirectory(learnDir);
                var destPath = Path.Combine(learnDir, hash + seen.Ext);
                if (!File.Exists(destPath))
                {
                    // The stored path is preferred, then the temp copy named by hash. If neither
                    // exists, the method returns without updating the count.
                    var src = File.Exists(seen.FilePath) ? seen.FilePath : Path.Combine(LearnTempDir, hash + seen.Ext);
                    if (!File.Exists(src)) return;
                    File.Copy(src, destPath, true);
                }
                // From here on, the stored path points at the learned copy.
                MemoryStore.UpsertStickerSeen(hash, groupId ?? seen.GroupId, destPath, seen.Ext, nextCount, 1);
            }
            else
            {
                MemoryStore.UpsertStickerSeen(hash, groupId ?? seen.GroupId, seen.FilePath, seen.Ext, nextCount, 0);
            }
        }
        catch
        {
            // 学习失败不影响主流程
        }
    }

    private static string? GetGalleryLearnedDir()
    {
        var folder = _config.StickerFolder;
        if (string.IsNullOrWhiteSpace(folder))
            folder = Path.Combine(AppContext.BaseDirectory, "Models", "biaoqingbao");
        if (string.IsNullOrWhiteSpace(folder)) return null;
        try
        {
            Directory.CreateDirectory(folder);
            var learned = Path.Combine(folder, "learned");
            Directory.CreateDirectory(learned);
            return learned;
        }
        catch { return null; }
    }

    private static string ComputeMd5(string filePath)
    {
        try
        {
            using var stream = File.OpenRead(filePath);
            // The hash is 32 lowercase hex characters. Any read error yields "", which makes
            // Observe skip the file.
            return Convert.ToHexString(MD5.HashData(stream)).ToLowerInvariant();
        }
        catch { return ""; }
    }
}

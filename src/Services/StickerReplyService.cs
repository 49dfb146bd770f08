/*
 * Picks the image file whose name best matches a piece of reply text. Files are scanned
 * recursively into _stickerCache, which maps each path to its normalized name, and a rescan
 * happens at most every 30 seconds. FindBestMatchAsync scores each candidate with
 * CalculateMatchScore and accepts the highest score only if it is at least 0.3. An optional
 * avoid-repeat window keeps recently returned paths out of the first attempt, and that window is
 * dropped if it leaves no match. SetFolder resets the cache, the window and the scan time, so the
 * next lookup rescans.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;

namespace MelreRix.Services;

/// <summary>
/// QQ风格表情包匹配服务（增强版 - 支持模糊匹配）
/// 文件名即搜索标签，AI回复文字匹配表情包文件名后直接发送
/// </summary>
public class StickerReplyService
{
    private readonly ConcurrentDictionary<string, string> _stickerCache = new();
    /// <summary>防连点：记录最近用过的表情路径（FIFO 队列）。</summary>
    private readonly Queue<string> _recentUsed = new();
    private string? _folderPath;
    private DateTime _lastScanTime = DateTime.MinValue;
    private readonly object _scanLock = new();
    private bool _isScanning;

    public void SetFolder(string? folderPath)
    {
        _folderPath = folderPath;
        _stickerCache.Clear();
        _recentUsed.Clear();
        _lastScanTime = DateTime.MinValue;
    }

    /// <summary>最近一次选图的来源说明（调试日志用）：文字匹配 / 放宽防重复后匹配 / 无匹配。</summary>
    public string LastSelectSource { get; private set; } = "";

    /// <summary>根据AI回复文字匹配最佳表情包（支持模糊匹配）</summary>
    public async Task<(string? MatchedFile, string MatchedName)> FindBestMatchAsync(
        string aiText, bool onlyGif = false, int avoidRepeatCount = 0)
    {
        var result = await FindBestMatchCoreAsync(aiText, onlyGif, avoidRepeatCount);
        LastSelectSource = result.MatchedFile != null ? "文字匹配" : "无匹配";
        // A second pass runs only when the first found nothing and there was something to exclude.
        // It drops the repeat filter but keeps the GIF filter.
        if (result.MatchedFile == null && avoidRepeatCount > 0 && _recentUsed.Count > 0)
        {
            result = await FindBestMatchCoreAsync(aiText, onlyGif, 0);
            if (result.MatchedFile != null) LastSelectSource = "放宽防重复后匹配";
        }
        // The chosen path is recorded even when it came from the relaxed pass.
        if (result.MatchedFile != null)
            RecordUsed(result.MatchedFile, avoidRepeatCount);
        return result;
    }

    private async Task<(string? MatchedFile, string MatchedName)> FindBestMatchCoreAsync(
        string aiText, bool onlyGif, int avoidRepeatCount)
    {
        if (string.IsNullOrEmpty(_folderPath) || !Directory.Exists(_folderPath))
            return (null, "");

        EnsureStickersLoaded();

        if (_stickerCache.IsEmpty)
            return (null, "");

        string normalizedInput = NormalizeText(aiText);
        if (string.IsNullOrWhiteSpace(normalizedInput))
            return (null, "");

        // Scoring runs on the thread pool. Only a strictly higher score replaces the current best,
        // so ties keep the first candidate seen, and a score of 0 never selects anything.
        var bestMatch = await Task.Run(() =>
        {
            string? bestFile = null;
            double bestScore = 0;

            foreach (var kvp in _stickerCache)
            {
                // 检查GIF过滤
                if (onlyGif && !Path.GetExtension(kvp.Key).Equals(".gif", StringComparison.OrdinalIgnoreCase))
                    continue;

                // 防连点
                if (avoidRepeatCount > 0 && _recentUsed.Contains(kvp.Key))
                    continue;

                double score = CalculateMatchScore(normalizedInput, kvp.Value);

                if (score > bestScore)
                {
                    bestScore = score;
                    bestFile = kvp.Key;
                }
            }

            return (bestFile, bestScore);
        });

        // Example: a candidate whose only signal is an edit-distance similarity of 0.5 scores 0.25
        // and is rejected.
        if (bestMatch.bestFile != null && bestMatch.bestScore >= 0.3)
        {
            return (bestMatch.bestFile, Path.GetFileName(bestMatch.bestFile));
        }

        return (null, "");
    }

    private void RecordUsed(string filePath, int avoidRepeatCount)
    {
        // With a window of 3 holding A, B and C, recording D evicts A.
        if (avoidRepeatCount <= 0) return;
        _recentUsed.Enqueue(filePath);
        while (_recentUsed.Count > avoidRepeatCount)
            _recentUsed.Dequeue();
    }

    private void EnsureStickersLoaded()
    {
        lock (_scanLock)
        {
            // The flag lets only one caller scan at a time; any other caller returns at once and
            // uses whatever the cache holds.
            if (_isScanning) return;

            // A scan is skipped when the last one is under 30 seconds old and the cache is not
            // empty, so an empty folder is rescanned on every call.
            if ((DateTime.Now - _lastScanTime).TotalSeconds < 30 && !_stickerCache.IsEmpty)
                return;

            _isScanning = true;
        }

        try
        {
            ScanFolder();
        }
        finally
        {
            lock (_scanLock) _isScanning = false;
        }
    }

    private void ScanFolder()
    {
        if (string.IsNullOrEmpty(_folderPath) || !Directory.Exists(_folderPath))
            return;

        var extensions = new[] { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp" };
        // Keys are full paths, so identical names in different subfolders become separate entries.
        var files = Directory.GetFiles(_folderPath, "*.*", SearchOption.AllDirectories)
            .Where(f => extensions.Contains(Path.GetExtension(f).ToLower()));

        _stickerCache.Clear();

        foreach (var file in files)
        {
            var nameWithoutExt = Path.GetFileNameWithoutExtension(file);
            if (!string.IsNullOrWhiteSpace(nameWithoutExt))
            {
                _stickerCache.TryAdd(file, NormalizeText(nameWithoutExt));
            }
        }

        _lastScanTime = DateTime.Now;
    }

    /// <summary>标准化文本：去除标点、空格，转小写</summary>
    private static string NormalizeText(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        
        var sb = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            // Keeps letters, digits and U+4E00..U+9FFF characters, lowercased, so "Good Job!"
            // becomes "goodjob".
            if (char.IsLetterOrDigit(c) || IsChineseChar(c))
            {
                sb.Append(char.ToLower(c));
            }
        }
        return sb.ToString();
    }

    private static bool IsChineseChar(char c) => c >= 0x4E00 && c <= 0x9FFF;

    /// <summary>计算输入文本与表情包名的匹配分数（0-1，越高越匹配）</summary>
    private static double CalculateMatchScore(string input, string stickerName)
    {
        // A name that normalized to "" scores 0 here and can never be chosen.
        if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(stickerName))
            return 0;

        // 1. 完全匹配（最高分）
        if (input.Equals(stickerName, StringComparison.OrdinalIgnoreCase))
            return 1.0;

        // 2. 使用字符级匹配计算相似度（Jaccard系数变种）
        var inputChars = input.ToHashSet();
        var stickerChars = stickerName.ToHashSet();
        
        int commonChars = inputChars.Intersect(stickerChars).Count();
        int totalChars = inputChars.Union(stickerChars).Count();
        
        double charMatchScore = totalChars > 0 ? (double)commonChars / totalChars : 0;

        // 3. 子串匹配加成（如果输入包含表情包名或相反）
        double substringBonus = 0;
        // The sticker name containing the input scores 0.95, higher than the reverse case at 0.85;
        // an exact match already returned 1.0 above.
        if (stickerName.Contains(input, StringComparison.OrdinalIgnoreCase))
            substringBonus = 0.95;
        else if (input.Contains(stickerName, StringComparison.OrdinalIgnoreCase))
            substringBonus = 0.85;

        // 4. 词级匹配（中文按单字、其余按非字母数字字符分割后比较）
        var inputWords = SplitIntoWords(input);
        var stickerWords = SplitIntoWords(stickerName);
        
        double wordMatchScore = 0;
        if (inputWords.Count > 0 && stickerWords.Count > 0)
        {
            // Intersect counts distinct words, while the divisor uses the raw list lengths,
            // repeats included.
            int matchedWords = inputWords.Intersect(stickerWords, StringComparer.OrdinalIgnoreCase).Count();
            wordMatchScore = (double)matchedWords / Math.Max(inputWords.Count, stickerWords.Count);
        }

        // 5. Levenshtein距离相似度（编辑距离）
        double editDistanceScore = LevenshteinSimilarity(input, stickerName);

        // 综合评分（各项加权后取最大值）
        double finalScore = new[] {
            substringBonus * 1.0,           // 子串匹配最高权重
            charMatchScore * 0.6,            // 字符重叠60%权重
            wordMatchScore * 0.8,            // 词级匹配80%权重
            editDistanceScore * 0.5          // 编辑距离50%权重
        }.Max();

        // The weighted signals are combined by taking the maximum, not the sum. Example: for input
        // "哈哈哈" and name "哈哈", the substring signal gives 0.85, character overlap gives 1×0.6,
        // words give 1/3×0.8≈0.27, and edit distance gives about 0.67×0.5≈0.33, so the result is
        // 0.85.
        return finalScore;
    }

    /// <summary>将文本分割为词列表（中文单字为独立词，其余按非字母数字字符分割）</summary>
    private static List<string> SplitIntoWords(string text)
    {
        var words = new List<string>();
        var current = new StringBuilder();

        foreach (char c in text)
        {
            if (IsChineseChar(c))
            {
                if (current.Length > 0)
                {
                    words.Add(current.ToString());
                    current.Clear();
                }
                words.Add(c.ToString()); // 中文单字作为独立词
            }
            else if (!char.IsLetterOrDigit(c))
            {
                // 非字母数字字符：作为分隔符
                if (current.Length > 0)
                {
                    words.Add(current.ToString());
                    current.Clear();
                }
            }
            else
            {
                current.Append(char.ToLower(c));
            }
        }

        if (current.Length > 0)
            words.Add(current.ToString());

        return words;
    }

    /// <summary>计算Levenshtein相似度（1 - 归一化编辑距离）</summary>
    private static double LevenshteinSimilarity(string s1, string s2)
    {
        if (s1 == s2) return 1.0;
        if (string.IsNullOrEmpty(s1) || string.IsNullOrEmpty(s2)) return 0;

        int len1 = s1.Length, len2 = s2.Length;
        // Uses two-row dynamic programming. The rows swap after each character of s1, so prev ends
        // as the last row and prev[len2] is the full edit distance.
        int[] prev = Enumerable.Range(0, len2 + 1).ToArray();
        int[] curr = new int[len2 + 1];

        for (int i = 1; i <= len1; i++)
        {
            curr[0] = i;
            for (int j = 1; j <= len2; j++)
            {
                int cost = (s1[i - 1] == s2[j - 1]) ? 0 : 1;
                curr[j] = Math.Min(Math.Min(curr[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }
            (prev, curr) = (curr, prev);
        }

        int maxLen = Math.Max(len1, len2);
        // Example: "abc" against "abd" has distance 1 and a longer length of 3, giving a
        // similarity of about 0.667.
        return maxLen > 0 ? 1.0 - (double)prev[len2] / maxLen : 0;
    }
}

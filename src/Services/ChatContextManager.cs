/*
 * Keeps an in-memory, per-group chat history, trims it after every append, and deletes the media
 * files of messages that fall out. Append keeps only attached image and video paths that exist,
 * adds the message under a lock on that group's list, then calls Trim. Trim releases each removed
 * message's media and raises MessageEvicted for it. Video frames are sampled with OpenCvSharp into
 * the media store directory and cached per video path under one shared lock. Releasing a video's
 * message deletes that video's cached frames.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelreRix.Services {
public static class ChatContextManager {
public static int MaxRounds { get; set; } = 10;
public static int MaxEntries { get; set; } = 20;
/// <summary>
/// "entries" (any case) trims by message count; any other value trims by conversation rounds.
/// </summary>
public static string Mode { get; set; } = "rounds";

/// <summary>
/// Each group's list doubles as its own lock object, so every read and write of a list happens
/// inside lock(list).
/// </summary>
static readonly ConcurrentDictionary<string, List<ChatMessage>> _contexts = new();

public static event Action<string, string, string>? MessageEvicted;

/// <summary>
/// Keyed by video path with only one sampling variant per video, so a request with different
/// settings replaces the old frames and deletes their files.
/// </summary>
static readonly ConcurrentDictionary<string, (string variantKey, List<string> frames)> _frameCache = new();

static readonly object _frameLock = new();

static ChatContextManager()
{
    // Runs once before first use of the class and passes a 24-hour age to the store's cleanup.
    ContextMediaStore.CleanupStale(TimeSpan.FromHours(24));
}

/// <summary>
/// Returns a time-sorted copy taken under the lock, so callers never touch the shared list; blank
/// or unknown groups get an empty list.
/// </summary>
public static List<ChatMessage> GetContext(string groupId) {
    if (string.IsNullOrWhiteSpace(groupId))
        return new List<ChatMessage>();

    if (!_contexts.TryGetValue(groupId, out var list))
        return new List<ChatMessage>();

    lock (list)
        return list.OrderBy(m => m.Time).ToList();
}

public static void Append(string groupId, string role, string content,
                          List<string>? imagePaths = null, string videoPath = "") {
    if (string.IsNullOrWhiteSpace(groupId))
        return;

    // Paths to missing files are dropped silently, and a message with blank text and no remaining
    // media is not stored.
    var images = imagePaths?.Where(File.Exists).ToList() ?? new List<string>();
    var video = (!string.IsNullOrWhiteSpace(videoPath) && File.Exists(videoPath))
        ? videoPath : "";

    bool hasMedia = images.Count > 0 || video.Length > 0;
    if (string.IsNullOrWhiteSpace(content) && !hasMedia)
        return;

    var list = _contexts.GetOrAdd(groupId, _ => new List<ChatMessage>());
    lock (list) {
        list.Add(new ChatMessage {
            Role = role,
            Content = content ?? "",
            Time = DateTime.Now,
            ImagePaths = images,
            VideoPath = video
        });
        Trim(groupId, list);
    }
}

public static void Clear(string groupId) {
    if (string.IsNullOrWhiteSpace(groupId))
        return;

    // The group leaves the dictionary first, then the media of each of its messages is released
    // under the list's lock.
    if (_contexts.TryRemove(groupId, out var list)) {
        lock (list) {
            foreach (var msg in list)
                ReleaseMedia(msg);
        }
    }
}

public static void ClearAll() {
    foreach (var kv in _contexts) {
        lock (kv.Value) {
            foreach (var msg in kv.Value)
                ReleaseMedia(msg);
        }
    }
    _contexts.Clear();
    // Also deletes cached frames whose videos are not tied to any stored message.
    ClearFrameCache();
}

public static List<string> GetVideoFrames(string videoPath, string mode, int count, int intervalSeconds) {
    if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
        return new List<string>();

    // A count of 0 or less becomes 3, and larger counts are capped at 20; for example, 50 gives
    // 20, and mode "seconds" with interval 2 then gives the key "seconds|20|2".
    count = Math.Clamp(count <= 0 ? 3 : count, 1, 20);
    string variantKey = $"{mode}|{count}|{intervalSeconds}";
    lock (_frameLock) {
        if (_frameCache.TryGetValue(videoPath, out var hit) && hit.variantKey == variantKey)
            return hit.frames.Where(File.Exists).ToList();

        var frames = ExtractFramesCore(videoPath, mode, count, intervalSeconds);
        // The old frames are deleted only after the new extraction; if it yields nothing, no cache
        // entry is left for the video.
        if (_frameCache.TryRemove(videoPath, out var old)) {
            foreach (var f in old.frames)
                ContextMediaStore.DeleteOwned(f);
        }
        if (frames.Count > 0)
            _frameCache[videoPath] = (variantKey, frames);

        return frames;
    }
}

/// <summary>
/// Positions whose frame cannot be read are skipped, and any exception ends extraction, returning
/// the frames written so far.
/// </summary>
static List<string> ExtractFramesCore(string videoPath, string mode, int count, int intervalSeconds) {
    var result = new List<string>();
    try {
        using var cap = new OpenCvSharp.VideoCapture(videoPath);
        if (!cap.IsOpened())
            return result;

        int totalFrames = (int)cap.Get(OpenCvSharp.VideoCaptureProperties.FrameCount);
        double fps = cap.Get(OpenCvSharp.VideoCaptureProperties.Fps);
        var positions = ComputeFramePositions(totalFrames, fps, mode, count, intervalSeconds);
        if (positions.Count == 0)
            return result;

        Directory.CreateDirectory(ContextMediaStore.MediaDir);
        using var mat = new OpenCvSharp.Mat();
        foreach (int pos in positions) {
            cap.Set(OpenCvSharp.VideoCaptureProperties.PosFrames, pos);
            if (!cap.Read(mat) || mat.Empty())
                continue;
            string outPath = Path.Combine(ContextMediaStore.MediaDir,
                $"frame_{Guid.NewGuid():N}.jpg");
            mat.ImWrite(outPath);
            result.Add(outPath);
        }
    } catch (Exception) {
    }
    return result;
}

static List<int> ComputeFramePositions(int frameCount, double fps, string mode, int count, int intervalSeconds) {
    var positions = new List<int>();
    if (frameCount <= 0)
        return positions;

    if (string.Equals(mode, "seconds", StringComparison.OrdinalIgnoreCase) && intervalSeconds > 0 && fps > 0) {
        // Example: 2 seconds at 30 fps gives a step of 60, so positions are 0, 60, 120 and so on
        // across the whole video; count is ignored in this mode.
        int framesPerStep = Math.Max(1, (int)Math.Round(intervalSeconds * fps));
        for (int pos = 0; pos < frameCount; pos += framesPerStep)
            positions.Add(pos);
    } else {
        int requested = Math.Max(1, count <= 0 ? 3 : count);
        int sampleCount = Math.Min(requested, frameCount);
        // Example: 100 frames with count 3 gives step 33 and positions 0, 33, 66; 2 frames with
        // count 5 gives sampleCount 2 and positions 0, 1.
        int step = Math.Max(1, frameCount / sampleCount);
        for (int pos = 0; pos < frameCount && positions.Count < sampleCount; pos += step)
            positions.Add(pos);
    }
    return positions;
}

static void ClearFrameCache() {
    foreach (var kv in _frameCache) {
        foreach (var f in kv.Value.frames)
            ContextMediaStore.DeleteOwned(f);
    }
    _frameCache.Clear();
}

static void ReleaseMedia(ChatMessage msg) {
    if (msg.ImagePaths != null) {
        foreach (var p in msg.ImagePaths)
            ContextMediaStore.DeleteOwned(p);
    }
    if (!string.IsNullOrEmpty(msg.VideoPath)) {
        if (_frameCache.TryRemove(msg.VideoPath, out var entry)) {
            foreach (var f in entry.frames)
                ContextMediaStore.DeleteOwned(f);
        }
        ContextMediaStore.DeleteOwned(msg.VideoPath);
    }
}

static void Trim(string groupId, List<ChatMessage> list) {
    if (string.Equals(Mode, "entries", StringComparison.OrdinalIgnoreCase)) {
        // The oldest message by insertion order goes first, and a MaxEntries below 1 is treated as
        // 1.
        int max = Math.Max(1, MaxEntries);
        while (list.Count > max) {
            var removed = list[0];
            list.RemoveAt(0);
            ReleaseMedia(removed);
            RaiseEvicted(groupId, removed);
        }
        return;
    }

    var sorted = list.OrderBy(m => m.Time).ToList();
    var rounds = new List<List<ChatMessage>>();
    var current = new List<ChatMessage>();
    foreach (var msg in sorted) {
        // Each "user" message starts a new round, and messages before the first user message form
        // a round of their own. For example, with MaxRounds 2 and rounds A, B, C, A's messages are
        // evicted and the list is rebuilt from B then C in time order.
        if (msg.Role == "user" && current.Count > 0) {
            rounds.Add(current);
            current = new List<ChatMessage>();
        }
        current.Add(msg);
    }
    if (current.Count > 0)
        rounds.Add(current);

    if (rounds.Count <= MaxRounds)
        return;

    var kept = rounds.Skip(rounds.Count - MaxRounds).ToList();
    foreach (var removed in rounds.Take(rounds.Count - MaxRounds).SelectMany(r => r)) {
        ReleaseMedia(removed);
        RaiseEvicted(groupId, removed);
    }

    list.Clear();
    foreach (var round in kept)
        list.AddRange(round);
}

static void RaiseEvicted(string groupId, ChatMessage msg) {
    // Messages with blank text raise no event. Handler exceptions are swallowed so that trimming
    // continues.
    if (string.IsNullOrWhiteSpace(msg.Content))
        return;
    try { MessageEvicted?.Invoke(groupId, msg.Role, msg.Content); }
    catch { }
}
}
}

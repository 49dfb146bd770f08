/*
 * Holds two services. GeminiImageService posts a prompt, and an optional base64 PNG reference, to
 * a generateContent endpoint. It sends between 1 and 4 requests in parallel and returns the base64
 * data of the first inline image in each reply, turning failures into an error string instead of
 * throwing. In every path its result tuple's second list is empty. GroupActivityStore keeps the
 * latest message preview per group in a concurrent dictionary capped at 500 entries. It merges
 * that dictionary from a JSON file under local application data on first use, and rewrites the
 * file 3 seconds after the most recent Record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
namespace MelreRix.Services { public class GeminiImageService : IDisposable { private readonly System.Net.Http.HttpClient _httpClient; private readonly string _apiKey; private readonly string _baseUrl; private bool _disposed; public GeminiImageService(string apiKey, string baseUrl="https://generativelanguage.googleapis.com/v1beta") { _httpClient=new System.Net.Http.HttpClient { Timeout=TimeSpan.FromSeconds(300) }; _apiKey=apiKey; baseUrl=baseUrl.Trim().TrimEnd('/'); if(!baseUrl.StartsWith("http://",StringComparison.OrdinalIgnoreCase)&&!baseUrl.StartsWith("https://",StringComparison.OrdinalIgnoreCase)) baseUrl="https://"+baseUrl; _baseUrl=baseUrl; } public async System.Threading.Tasks.Task<(bool,List<string>,List<string>,string)> GenerateAsync(string prompt, string model="gemini-2.5-flash-image", string? aspectRatio=null, string? imageSize=null, string? referenceImageBase64=null, int count=1) { count=Math.Clamp(count,1,4); if(string.IsNullOrWhiteSpace(prompt)) return (false,new List<string>(),new List<string>(),"提示词不能为空"); if(string.IsNullOrEmpty(_apiKey)) return (false,new List<string>(),new List<string>(),"Gemini API Key 未配置"); try{var tasks=new List<System.Threading.Tasks.Task<(bool,string,string)>>();for(int i=0;i<count;i++)tasks.Add(GenerateSingleAsync(prompt,model,aspectRatio,imageSize,referenceImageBase64));var results=await System.Threading.Tasks.Task.WhenAll(tasks);var b64s=new List<string>();string e="";foreach(var(ok,d,err)in results){if(ok&&!string.IsNullOrWhiteSpace(d))b64s.Add(d);else if(string.IsNullOrEmpty(e))e=err;}if(b64s.Count==0)return(false,new List<string>(),new List<string>(),string.IsNullOrWhiteSpace(e)?"API未返回图片数据":e);return(true,new List<string>(),b64s,"");}catch(System.Threading.Tasks.TaskCanceledException){return(false,new List<string>(),new List<string>(),"请求超时（300秒），请稍后重试");}catch(Exception ex){return(false,new List<string>(),new List<string>(),"未知错误: "+ex.Message);} } private async System.Threading.Tasks.Task<(bool,string,string)> GenerateSingleAsync(string prompt, string model, string? aspectRatio, string? imageSize, string? referenceImageBase64) { try{var parts=new JArray{new JObject{["text"]=prompt}};if(!string.IsNullOrWhiteSpace(referenceImageBase64))parts.Add(new JObject{["inline_data"]=new JObject{["mime_type"]="image/png",["data"]=referenceImageBase64}});var body=new JObject{["contents"]=new JArray{new JObject{["parts"]=parts}}};var imgConfig=new JObject();if(!string.IsNullOrWhiteSpace(aspectRatio)&&!aspectRatio.Trim().Equals("auto",StringComparison.OrdinalIgnoreCase))imgConfig["aspectRatio"]=aspectRatio.Trim();if(!string.IsNullOrWhiteSpace(imageSize)&&!imageSize.Trim().Equals("auto",StringComparison.OrdinalIgnoreCase))imgConfig["imageSize"]=imageSize.Trim();if(imgConfig.HasValues)body["generationConfig"]=new JObject{["imageConfig"]=imgConfig};using var request=new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post,$"{_baseUrl}/models/{model}:generateContent");request.Content=new System.Net.Http.StringContent(body.ToString(Newtonsoft.Json.Formatting.None),System.Text.Encoding.UTF8,"application/json");request.Headers.Add("x-goog-api-key",_apiKey);using var response=await _httpClient.SendAsync(request);var rsp=await response.Content.ReadAsStringAsync();if(!response.IsSuccessStatusCode){try{var err=JObject.Parse(rsp);var m=err["error"]?["message"]?.ToString()??rsp;var c=err["error"]?["code"]?.ToString()??((int)response.StatusCode).ToString();return(false,null,$"API错误 [{c}]: {m}");}catch{return(false,null,$"HTTP错误: {(int)response.StatusCode}");}}var json=JObject.Parse(rsp);var candidates=json["candidates"]as JArray??new JArray();foreach(var cand in candidates){var cparts=cand?["content"]?["parts"]as JArray??new JArray();foreach(var part in cparts){var d=part?["inlineData"]?["data"]?.ToString()??part?["inline_data"]?["data"]?.ToString();if(!string.IsNullOrWhiteSpace(d))return(true,d,"");}}return(false,null,"API未返回图片数据（可能被安全策略拦截）");}catch(System.Threading.Tasks.TaskCanceledException){return(false,null,"请求超时（300秒）");}catch(Exception ex){return(false,null,"错误: "+ex.Message);} } public void Dispose(){Dispose(true);GC.SuppressFinalize(this);} protected virtual void Dispose(bool disposing){if(!_disposed){if(disposing)_httpClient?.Dispose();_disposed=true;}} }
    /// <summary>
    /// One preview per group; its public properties are also the shape written to and read from the
    /// JSON file.
    /// </summary>
    public sealed class GroupLastMessage
    {
        public string Nick { get; set; } = "";

        public string Content { get; set; } = "";

        /// <summary>
        /// Set from DateTime.Now in Record. It decides eviction order, the 90-day cutoff on reload,
        /// and which side wins when disk and memory disagree.
        /// </summary>
        public DateTime Time { get; set; }
    }

    public static class GroupActivityStore
    {
        /// <summary>
        /// Longer previews are cut to 60 characters plus an ellipsis, so stored content is at most
        /// 61 characters.
        /// </summary>
        private const int MaxPreviewLength = 60;
        /// <summary>
        /// When the count goes over this, the entries with the oldest Time are removed until 500
        /// remain.
        /// </summary>
        private const int MaxGroups = 500;

        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, GroupLastMessage> LastMessages =
            new(StringComparer.Ordinal);

        private static readonly string StoreDir =
            System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MelreRix");

        private static readonly string StorePath =
            System.IO.Path.Combine(StoreDir, "group_activity.json");

        /// <summary>
        /// IoLock serializes file writes in Save, while SaveLock only guards replacing or disposing
        /// the timer. Save runs on a timer thread, apart from callers of ScheduleSave.
        /// </summary>
        private static readonly object IoLock = new();
        private static readonly object SaveLock = new();
        private static System.Threading.Timer? _saveTimer;

        /// <summary>
        /// Runs once before the first member is used, so the first Record or TryGet already sees
        /// entries merged from disk.
        /// </summary>
        static GroupActivityStore()
        {
            Load();
        }

        public static void Record(string groupId, string nick, string content)
        {
            if (string.IsNullOrWhiteSpace(groupId))
                return;

            // Null content becomes empty, and line breaks become spaces so the preview stays on
            // one line.
            var preview = (content ?? "")
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Trim();

            // For example, a 75-character message keeps its first 60 characters followed by "…".
            if (preview.Length > MaxPreviewLength)
                preview = preview[..MaxPreviewLength] + "…";

            // Replaces any earlier entry for the group. The key is trimmed exactly as in TryGet so
            // the two match.
            LastMessages[groupId.Trim()] = new GroupLastMessage
            {
                Nick = (nick ?? "").Trim(),
                Content = preview,
                Time = DateTime.Now
            };

            // With 502 entries, the two with the oldest Time are selected; ToList fixes those keys
            // before any TryRemove runs.
            if (LastMessages.Count > MaxGroups)
            {
                foreach (var key in LastMessages
                             .OrderBy(kv => kv.Value.Time)
                             .Take(LastMessages.Count - MaxGroups)
                             .Select(kv => kv.Key)
                             .ToList())
                {
                    LastMessages.TryRemove(key, out _);
                }
            }

            // Every call restarts the countdown, so a burst of messages produces a single write 3
            // seconds after the last one.
            ScheduleSave();
        }

        /// <summary>从磁盘合并活跃记录</summary>
        public static void ReloadFromDisk()
        {
            // Merges rather than replaces. Entries only in memory stay, and a disk entry wins only
            // when it is newer than the in-memory one for the same trimmed key. Read or parse
            // errors are swallowed, leaving whatever was merged before the failure.
            try
            {
                if (!System.IO.File.Exists(StorePath))
                    return;

                var json = System.IO.File.ReadAllText(StorePath);
                var disk = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, GroupLastMessage>>(json);
                if (disk == null)
                    return;

                // With a 90-day window, a record stamped 91 days ago is skipped while one from 89
                // days ago is merged.
                var cutoff = DateTime.Now - TimeSpan.FromDays(90);
                foreach (var kv in disk)
                {
                    var gid = kv.Key;
                    var rec = kv.Value;
                    if (string.IsNullOrWhiteSpace(gid) || rec == null || rec.Time < cutoff)
                        continue;

                    var key = gid.Trim();
                    if (!LastMessages.TryGetValue(key, out var existing) || existing.Time < rec.Time)
                        LastMessages[key] = rec;
                }
            }
            catch
            {
                // 忽略锁竞争或格式异常
            }
        }

        /// <summary>
        /// Drops the pending timer, clears memory, then writes the empty dictionary at once instead
        /// of waiting for the 3-second delay, so the file is emptied as well.
        /// </summary>
        public static void ClearAll()
        {
            lock (SaveLock)
            {
                _saveTimer?.Dispose();
                _saveTimer = null;
            }
            LastMessages.Clear();
            Save();
        }

        /// <summary>
        /// Returns false with message null for a blank id or an unknown group.
        /// </summary>
        public static bool TryGet(string groupId, out GroupLastMessage? message)
        {
            message = null;
            if (string.IsNullOrWhiteSpace(groupId))
                return false;

            if (!LastMessages.TryGetValue(groupId.Trim(), out var found))
                return false;

            message = found;
            return true;
        }

        private static void ScheduleSave()
        {
            lock (SaveLock)
            {
                _saveTimer?.Dispose();
                // One-shot timer: it fires once after 3000 ms because the period is Infinite.
                _saveTimer = new System.Threading.Timer(_ => Save(), null, 3000, System.Threading.Timeout.Infinite);
            }
        }

        private static void Save()
        {
            lock (IoLock)
            {
                try
                {
                    Directory.CreateDirectory(StoreDir);
                    // Copies into a plain dictionary so the serializer works on a snapshot while
                    // Record may keep changing the live one.
                    var snapshot = LastMessages.ToDictionary(
                        kv => kv.Key,
                        kv => kv.Value,
                        StringComparer.Ordinal);
                    var json = System.Text.Json.JsonSerializer.Serialize(
                        snapshot,
                        new System.Text.Json.JsonSerializerOptions
                        {
                            WriteIndented = false
                        });
                    // Writes the whole JSON to a temporary file, then moves it over the store
                    // path, instead of writing into the store file directly.
                    var tempPath = StorePath + ".tmp";
                    File.WriteAllText(tempPath, json);
                    File.Move(tempPath, StorePath, overwrite: true);
                }
                catch
                {
                    // 静默失败：群预览缓存不影响主流程
                }
            }
        }
        /// <summary>从磁盘合并记录</summary>
        private static void Load()
        {
            // Only delegates to the merge, so startup follows the same 90-day and newer-wins rules
            // as an explicit reload.
            ReloadFromDisk();
        }
    }
}

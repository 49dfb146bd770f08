/*
 * Plain data holders for an incoming group message. The event args carry group, sender and message
 * identifiers plus the raw text, and the parsed content as an ordered list of typed segments whose
 * payload stays a raw JSON object. GroupInfo pairs a group id with its name.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace MelreRix.Services
{
    public class GroupMessageEventArgs : EventArgs
    {
        /// <summary>
        /// String properties default to empty so readers can skip null checks, but
        /// OfficialMessageId and ForwardText have no initializer and stay null until set.
        /// </summary>
        public string GroupId { get; set; } = "";
        public string UserId { get; set; } = "";
        public string SelfId { get; set; } = "";
        public string RawMessage { get; set; } = "";
        public string Card { get; set; } = "";
        public string Nickname { get; set; } = "";
        public string MemberRole { get; set; } = "";
        public long MessageId { get; set; }
        public long Time { get; set; }

        /// <summary>流式收发：官方侧消息 ID（user_id:id），用于发群消息被动回复。</summary>
        public string OfficialMessageId { get; set; }

        /// <summary>流式收发：合并转发节点文本（由 api_callback ws 填充）。</summary>
        public string ForwardText { get; set; }

        /// <summary>api_callback 已写入 GroupContextMonitor，本地 ParseGroupMessage 勿再录。</summary>
        public bool ContextRecorded { get; set; }

        /// <summary>
        /// Starts as an empty list so segments can be appended directly; a segment's Data may still
        /// be null.
        /// </summary>
        public List<MessageSegment> Segments { get; set; } = new List<MessageSegment>();
    }

    public class MessageSegment
    {
        public string Type { get; set; } = "";
        public JObject? Data { get; set; }
    }

    public class GroupInfo
    {
        public string GroupId { get; set; } = "";
        public string GroupName { get; set; } = "";
    }
}

/*
 * Data objects for QQ official bot events: incoming private or group messages with their
 * attachments, group member changes, and requests that invite the bot into a group. Each string
 * property defaults to an empty string rather than null.
 */
using Newtonsoft.Json.Linq;

namespace MelreRix.Services;

/// <summary>QQ 官方机器人消息事件参数</summary>
public class QQOfficialMessageEventArgs : EventArgs
{
    /// <summary>是否私聊消息</summary>
    public bool IsPrivate { get; set; }

    /// <summary>是否 @机器人消息</summary>
    public bool IsAtMessage { get; set; } = true;

    public string MessageId { get; set; } = "";
    public string GroupId { get; set; } = "";
    public string UserId { get; set; } = "";
    public string NickName { get; set; } = "";

    /// <summary>群角色：ADMIN/OWNER/MEMBER，仅群消息可用</summary>
    public string MemberRole { get; set; } = "";
    public string Content { get; set; } = "";
    /// <summary>
    /// Has no default, so code that reads it must handle null.
    /// </summary>
    public JToken? Elements { get; set; }

    /// <summary>
    /// Starts as an empty list, so a message with no attachments can be looped over without a null
    /// check.
    /// </summary>
    public List<QQOfficialAttachment> Attachments { get; set; } = new();
}

/// <summary>
/// FileInfoDownloadUrl is rebuilt from FileInfo on every read, so setting FileInfo is enough to
/// change it. An empty FileInfo still yields a URL whose file_info parameter is empty.
/// </summary>
public class QQOfficialAttachment
{
    public string ContentType { get; set; } = "";
    public string Url { get; set; } = "";

    /// <summary>群语音等 C2C 资源上传所需 file_info（client_msg 路由）</summary>
    public string FileInfo { get; set; } = "";

    /// <summary>按 file_info 拼出的 QQ 富媒体下载地址（file_info 放在查询串里，需转义）</summary>
    public string FileInfoDownloadUrl
        => $"https://multimedia.nt.qq.com/download?file_info={Uri.EscapeDataString(FileInfo)}&file_spec=0";

    /// <summary>语音附件 ASR 提供的网络可访问 WAV 链接（优先转写此链接，直连原始 silk_v3 稳定性更差）</summary>
    public string VoiceWavUrl { get; set; } = "";

    /// <summary>语音转文字参考文本（ASR 结果）</summary>
    public string AsrReferText { get; set; } = "";
    /// <summary>
    /// Width, Height and Size are nullable, so null rather than zero marks a value that was never
    /// set.
    /// </summary>
    public long? Width { get; set; }
    public long? Height { get; set; }
    public long? Size { get; set; }

    /// <summary>富媒体文件资源唯一标识（roaming/kingbase_local），用于 ext_info.file_uuid 校验</summary>
    public string FileUuid { get; set; } = "";
}

/// <summary>群成员/群状态事件参数（门禁：入群验证、退群注销）</summary>
public class QQOfficialMemberEventArgs : EventArgs
{
    public string GroupId { get; set; } = "";
    /// <summary>发生变动的成员 openid</summary>
    public string UserId { get; set; } = "";
    /// <summary>退群时可能携带被踢用户 openid</summary>
    public string OpUserId { get; set; } = "";
    /// <summary>
    /// Stays 0 when the event carried no timestamp.
    /// </summary>
    public long Timestamp { get; set; }
}

/// <summary>Bot 被邀请入群申请事件参数（官方群回调测试：GROUP_ADD_ROBOT）</summary>
public class QQOfficialGroupRequestEventArgs : EventArgs
{
    public string GroupId { get; set; } = "";
    /// <summary>邀请者 openid（op_member_openid / operator）</summary>
    public string UserId { get; set; } = "";
    public string RequestId { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// Kept as a string, so the sequence value is passed along without numeric parsing.
    /// </summary>
    public string MsgSeq { get; set; } = "";
}

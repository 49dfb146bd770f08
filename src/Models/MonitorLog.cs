/*
 * Holds one monitor log entry and turns it into text in two forms. ToExportString writes the full
 * date and time, puts a space before the category tag and labels the content as 内容, while
 * ToDisplayString shows only the time, attaches the category tag directly and appends the content
 * without a label. Both skip the category, group, user and content parts when they are null or
 * empty. For example, a Warning entry with Category "spam", Message "x" and GroupId "123" displays
 * as "[12:30:05] [WARN][spam] x | 群:123".
 */
namespace MelreRix.Models
{
    /// <summary>
    /// 监控日志条目
    /// </summary>
    public class MonitorLog
    {
        /// <summary>
        /// Defaults to the local time at which the entry object is created, not to when it is
        /// written out.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;

        /// <summary>日志类型</summary>
        public LogType Type { get; set; }

        /// <summary>日志消息</summary>
        public string Message { get; set; } = "";

        /// <summary>群ID</summary>
        public string? GroupId { get; set; }

        /// <summary>用户ID</summary>
        public string? UserId { get; set; }

        /// <summary>消息内容</summary>
        public string? Content { get; set; }

        /// <summary>
        /// 触发分类。
        /// </summary>
        public string? Category { get; set; }

        /// <summary>时间字符串（只显示时间）</summary>
        public string TimeString => Timestamp.ToString("HH:mm:ss");

        /// <summary>日期字符串</summary>
        public string DateString => Timestamp.ToString("yyyy-MM-dd");

        /// <summary>类型字符串</summary>
        public string TypeString => Type switch
        {
            LogType.Info => "INFO",
            LogType.Warning => "WARN",
            LogType.Error => "ERROR",
            LogType.Success => "OK",
            LogType.Recall => "RECALL",
            LogType.Mute => "MUTE",
            LogType.ForwardSuccess => "SENT",
            LogType.ForwardFailed => "FAILED",
            _ => "INFO"
        };

        /// <summary>
        /// 导出为不带颜色的日志内容
        /// </summary>
        public string ToExportString()
        {
            // Parts are appended in a fixed order: timestamp, type, optional category, message,
            // then the optional group, user and content fields.
            var sb = new System.Text.StringBuilder();
            sb.Append('[').Append(Timestamp.ToString("yyyy-MM-dd HH:mm:ss")).Append(']');
            sb.Append(" [").Append(TypeString).Append(']');
            if (!string.IsNullOrEmpty(Category)) { sb.Append(" [").Append(Category).Append(']'); }
            sb.Append(' ').Append(Message);
            if (!string.IsNullOrEmpty(GroupId)) { sb.Append(" | 群:").Append(GroupId); }
            if (!string.IsNullOrEmpty(UserId)) { sb.Append(" | 用户:").Append(UserId); }
            if (!string.IsNullOrEmpty(Content)) { sb.Append(" | 内容:").Append(Content); }
            return sb.ToString();
        }

        /// <summary>
        /// 格式化为显示字符串
        /// </summary>
        public string ToDisplayString()
        {
            // Uses TimeString and leaves out the date, so entries from different days look the
            // same here. ToExportString keeps the full date for that case.
            var sb = new System.Text.StringBuilder();
            sb.Append('[').Append(TimeString).Append("] [").Append(TypeString).Append(']');
            if (!string.IsNullOrEmpty(Category)) { sb.Append('[').Append(Category).Append(']'); }
            sb.Append(' ').Append(Message);
            if (!string.IsNullOrEmpty(GroupId)) { sb.Append($" | 群:{GroupId}"); }
            if (!string.IsNullOrEmpty(UserId)) { sb.Append($" | 用户:{UserId}"); }
            if (!string.IsNullOrEmpty(Content)) { sb.Append($" | {Content}"); }
            return sb.ToString();
        }
    }

    /// <summary>
    /// 日志类型枚举
    /// </summary>
    public enum LogType
    {
        /// <summary>
        /// Declaration order sets the numeric values, starting at 0. Every member has its own label
        /// in TypeString, so that switch falls back to "INFO" only for values outside this list.
        /// </summary>
        Info,
        Warning,
        Error,
        Success,
        Recall,
        Mute,
        ForwardSuccess,
        ForwardFailed
    }
}

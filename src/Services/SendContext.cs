namespace MelreRix.Services;

  /// <summary>
  /// 发送上下文：传递当次发送的关联信息，用于判断发送状态。
  /// 优先使用结构化 MsgId（不依赖 UI 文本匹配），支持私聊+群聊。
  /// </summary>
  public class SendContext
  {
      /// <summary>计算出的结构化消息ID（最可靠的判断标准）</summary>
      public string? MsgId { get; set; }
      /// <summary>
      /// Picks which of GroupId or UserId names the conversation for this send.
      /// </summary>
      public bool IsPrivate { get; set; }
      public string GroupId { get; set; } = "";
      public string UserId { get; set; } = "";
  }

/*
 * Plain result holders passed back from the AI service layer, with no behaviour of their own.
 * AiReplyResult carries a single reply, whose payload is text, audio bytes or image bytes
 * alongside a success flag and an error message. AiImageSetResult carries one drawing round:
 * parallel URL and byte lists in image order, plus the prompt that was actually sent.
 * AiImageGenParams holds inline overrides where every null field means the form's own setting
 * applies.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.WebSockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelreRix.Models;

namespace MelreRix.Services
{
    /// <summary>
    /// AI回复结果
    /// </summary>
    public class AiReplyResult
    {
        /// <summary>
        /// Defaults to Text, so a result whose type is never set is treated as a text reply.
        /// </summary>
        public ReplyType Type { get; set; } = ReplyType.Text;
        /// <summary>
        /// Starts as an empty string rather than null, so callers can read it without a null check.
        /// </summary>
        public string Content { get; set; } = "";
        public byte[]? AudioData { get; set; }
        public byte[]? ImageData { get; set; }
        /// <summary>
        /// Defaults to false, so a producer must set it explicitly for the result to count as
        /// successful.
        /// </summary>
        public bool Success { get; set; }
        public string Error { get; set; } = "";
    }

    /// <summary>
    /// /画图 的一轮多图结果
    /// </summary>
    public class AiImageSetResult
    {
        /// <summary>
        /// Defaults to false; Urls and Datas start as empty lists, never null.
        /// </summary>
        public bool Success { get; set; }
        public bool Polished { get; set; }
        /// <summary>各张图的下载地址，按图序</summary>
        public List<string> Urls { get; set; } = new();
        /// <summary>各张图的字节，按图序</summary>
        public List<byte[]?> Datas { get; set; } = new();
        /// <summary>
        /// Empty by default, so an unset error reads as an empty string rather than null.
        /// </summary>
        public string Error { get; set; } = "";
        /// <summary>本轮送去画的最终提示词</summary>
        public string FinalPrompt { get; set; } = "";
    }

    /// <summary>
    /// /画图行内参数提取结果：各字段为 null 时按表单设置
    /// </summary>
    public class AiImageGenParams
    {
        /// <summary>尺寸字符串，如 "1024x1024"；null=不指定</summary>
        public string? Size;
        /// <summary>Size 是否由行内指令解出</summary>
        public bool SizeFromInline;
        /// <summary>宽高比原文；null=不指定</summary>
        public string? Aspect;
        /// <summary>张数；null=按表单份数</summary>
        public int? Count;
        /// <summary>质量；null=按表单质量</summary>
        public string? Quality;
        /// <summary>背景；null=按表单背景</summary>
        public string? Background;
        /// <summary>尺寸档；null=按表单</summary>
        public string? ImageSize;
        /// <summary>采样步数；null=按表单</summary>
        public int? Steps;
        /// <summary>CFG；null=按表单</summary>
        public double? Guidance;
        /// <summary>重绘幅度；null=按表单</summary>
        public double? Strength;
    }
}

namespace MelreRix.Services;

/// <summary>一张卡片：头部（图标、标题、右侧文字）加若干内容块，由 CardCanvas 画成图片或由 CardMarkdown 转成 markdown。</summary>
public sealed class CardPage
{
    /// <summary>卡片标题</summary>
    public string Title { get; set; } = "";
    /// <summary>头部图标名（CardIcon 可画的名字）</summary>
    public string Icon { get; set; } = "";
    /// <summary>头部右侧的短文字（时间、计数等），可为空</summary>
    public string HeadRight { get; set; } = "";
    /// <summary>头部右侧文字用强调色</summary>
    public bool HeadRightAcc { get; set; }
    /// <summary>头部下方画分隔线</summary>
    public bool ShowDivider { get; set; } = true;
    /// <summary>内容块，按顺序自上而下</summary>
    public List<CardBlock> Blocks { get; set; } = new();
}

/// <summary>卡片内容块的基类；渲染器按具体类型分派。</summary>
public abstract class CardBlock
{
}

/// <summary>分隔线</summary>
public sealed class DividerBlock : CardBlock
{
}

/// <summary>一行「标签：值」</summary>
public sealed class KvBlock : CardBlock
{
    public KvBlock(string label, string value)
    {
        Label = label;
        Value = value;
    }

    /// <summary>标签</summary>
    public string Label { get; }
    /// <summary>值</summary>
    public string Value { get; }
}

/// <summary>带小图标的说明文字</summary>
public sealed class NoteBlock : CardBlock
{
    public NoteBlock(string text, string? icon = null)
    {
        Text = text;
        Icon = icon;
    }

    /// <summary>说明文字</summary>
    public string Text { get; }
    /// <summary>图标名；为空时画默认的 info 图标</summary>
    public string? Icon { get; }
}

/// <summary>弱化（灰色）文字</summary>
public sealed class MutedBlock : CardBlock
{
    public MutedBlock(string text) => Text = text;

    /// <summary>文字</summary>
    public string Text { get; }
}

/// <summary>引用块（左侧竖条）</summary>
public sealed class QuoteBlock : CardBlock
{
    public QuoteBlock(string text) => Text = text;

    /// <summary>引用文字</summary>
    public string Text { get; }
}

/// <summary>正文文字，可加粗</summary>
public sealed class BodyBlock : CardBlock
{
    public BodyBlock(string text, bool bold = false)
    {
        Text = text;
        Bold = bold;
    }

    /// <summary>正文（可含换行）</summary>
    public string Text { get; }
    /// <summary>粗体</summary>
    public bool Bold { get; }
}

/// <summary>大号数字，后跟单位与胶囊徽章</summary>
public sealed class BigBlock : CardBlock
{
    public BigBlock(string value, string? unit, string? badge)
    {
        Value = value;
        Unit = unit;
        Badge = badge;
    }

    /// <summary>大号数值文字</summary>
    public string Value { get; }
    /// <summary>单位，可为空</summary>
    public string? Unit { get; }
    /// <summary>徽章文字，可为空</summary>
    public string? Badge { get; }
}

/// <summary>一行：胶囊徽章加尾随说明</summary>
public sealed class BadgeLineBlock : CardBlock
{
    public BadgeLineBlock(string badge, string? tail)
    {
        Badge = badge;
        Tail = tail;
    }

    /// <summary>徽章文字</summary>
    public string Badge { get; }
    /// <summary>徽章后的说明，可为空</summary>
    public string? Tail { get; }
}

/// <summary>进度条（0~100）</summary>
public sealed class ProgressBlock : CardBlock
{
    public ProgressBlock(float percent) => Percent = percent;

    /// <summary>百分比，0~100</summary>
    public float Percent { get; }
}

/// <summary>并排两个数据格</summary>
public sealed class Stat2Block : CardBlock
{
    public Stat2Block(string k1, string v1, bool v1Acc, string k2, string v2, bool v2Acc = false)
    {
        K1 = k1;
        V1 = v1;
        V1Acc = v1Acc;
        K2 = k2;
        V2 = v2;
        V2Acc = v2Acc;
    }

    /// <summary>左格标题</summary>
    public string K1 { get; }
    /// <summary>左格数值</summary>
    public string V1 { get; }
    /// <summary>左格数值用强调色</summary>
    public bool V1Acc { get; }
    /// <summary>右格标题</summary>
    public string K2 { get; }
    /// <summary>右格数值</summary>
    public string V2 { get; }
    /// <summary>右格数值用强调色</summary>
    public bool V2Acc { get; }
}

/// <summary>菜单分类行：图标、分类名、已开启数/总数</summary>
public sealed class CatRowBlock : CardBlock
{
    public CatRowBlock(string icon, string name, int on, int total)
    {
        Icon = icon;
        Name = name;
        On = on;
        Total = total;
    }

    /// <summary>图标名</summary>
    public string Icon { get; }
    /// <summary>分类名</summary>
    public string Name { get; }
    /// <summary>已开启的功能数</summary>
    public int On { get; }
    /// <summary>功能总数</summary>
    public int Total { get; }
}

/// <summary>功能列表（两列，✓/✕ 表示开关）</summary>
public sealed class FeatListBlock : CardBlock
{
    public FeatListBlock(List<(string name, bool on)> items) => Items = items;

    /// <summary>功能名与是否开启</summary>
    public List<(string name, bool on)> Items { get; }
}

/// <summary>「用法」条目列表</summary>
public sealed class UsageBlock : CardBlock
{
    public UsageBlock(string[] items) => Items = items;

    /// <summary>用法条目</summary>
    public string[] Items { get; }
}

/// <summary>左右两位成员（头像字、小标题、名字），中间可有圆形标记，左侧名字后可带徽章</summary>
public sealed class PairBlock : CardBlock
{
    /// <summary>左侧头像字</summary>
    public string LeftAva { get; set; } = "";
    /// <summary>左侧小标题</summary>
    public string LeftK { get; set; } = "";
    /// <summary>左侧名字</summary>
    public string LeftN { get; set; } = "";
    /// <summary>右侧头像字；为空时不画右侧</summary>
    public string RightAva { get; set; } = "";
    /// <summary>右侧小标题</summary>
    public string RightK { get; set; } = "";
    /// <summary>右侧名字</summary>
    public string? RightN { get; set; }
    /// <summary>中间圆形里的字（如「胜」），可为空</summary>
    public string? Center { get; set; }
    /// <summary>左侧名字后的徽章，可为空</summary>
    public string? Badge { get; set; }
}

/// <summary>排行领奖台（前几名竖块）加其后的名次行与脚注</summary>
public sealed class PodiumBlock : CardBlock
{
    /// <summary>领奖台：名次、名字、提示（如条数）、是否第一</summary>
    public List<(int rank, string name, string hint, bool first)> Pods { get; } = new();
    /// <summary>领奖台下的名次行：名次、头像字、名字、数值</summary>
    public List<(int rank, string ava, string name, string val)> Rows { get; } = new();
    /// <summary>脚注，可为空</summary>
    public string? Footnote { get; set; }
}

/// <summary>棋盘（Size×Size），棋子按 (行, 列, 是否黑子)</summary>
public sealed class GobanBlock : CardBlock
{
    /// <summary>棋盘路数</summary>
    public int Size { get; set; }
    /// <summary>棋子：行、列、是否黑子</summary>
    public List<(int r, int c, bool black)> Stones { get; } = new();
    /// <summary>最后一手（行, 列），无则为 null</summary>
    public (int r, int c)? LastMove { get; set; }
}

/// <summary>卡片下挂的按钮键盘（QQ 自定义按钮，最多 5 行、每行 5 个）</summary>
public sealed class CardKeyboard
{
    /// <summary>按钮行</summary>
    public List<List<CardButton>> Rows { get; set; } = new();

    /// <summary>单行键盘</summary>
    public static CardKeyboard Of(params CardButton[] b) => new CardKeyboard().AddRow(b);

    /// <summary>追加一行按钮，返回自身</summary>
    public CardKeyboard AddRow(params CardButton[] b)
    {
        Rows.Add(new List<CardButton>(b));
        return this;
    }

    /// <summary>转成消息体 keyboard 字段：{"content":{"rows":[{"buttons":[…]}]}}</summary>
    public JObject ToJObject()
    {
        var rows = new JArray();
        int id = 0;
        foreach (var row in Rows)
        {
            var buttons = new JArray();
            foreach (var b in row)
            {
                // Command buttons (action.type 2) put "@bot data" into the input box, so a tap
                // comes back as an ordinary group message that the command handlers already parse.
                buttons.Add(new JObject
                {
                    ["id"] = (++id).ToString(),
                    ["render_data"] = new JObject
                    {
                        ["label"] = b.Label,
                        ["visited_label"] = b.Label,
                        ["style"] = b.Primary ? 1 : 0
                    },
                    ["action"] = new JObject
                    {
                        ["type"] = 2,
                        ["permission"] = new JObject { ["type"] = 2 },
                        ["data"] = b.Data,
                        ["enter"] = b.Enter,
                        ["unsupport_tips"] = "当前 QQ 版本不支持此按钮，请升级"
                    }
                });
            }
            rows.Add(new JObject { ["buttons"] = buttons });
        }
        return new JObject { ["content"] = new JObject { ["rows"] = rows } };
    }
}

/// <summary>键盘上的一个指令按钮</summary>
public sealed class CardButton
{
    public CardButton(string label, string data, bool enter = true, bool primary = false)
    {
        Label = label;
        Data = data;
        Enter = enter;
        Primary = primary;
    }

    /// <summary>按钮文字</summary>
    public string Label { get; }
    /// <summary>点击后发送的指令文字</summary>
    public string Data { get; }
    /// <summary>点击后直接发送（否则只填入输入框）</summary>
    public bool Enter { get; }
    /// <summary>蓝色线框（否则灰色）</summary>
    public bool Primary { get; }
}

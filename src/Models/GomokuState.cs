namespace MelreRix.Models
{
    /// <summary>
    /// 五子棋游戏状态
    /// </summary>
    public class GomokuState
    {
        /// <summary>
        /// 群ID
        /// </summary>
        public string GroupId { get; set; } = "";

        /// <summary>
        /// 黑子玩家ID
        /// </summary>
        public string PlayerBlack { get; set; } = "";

        /// <summary>
        /// 白子玩家ID
        /// </summary>
        public string PlayerWhite { get; set; } = "";

        /// <summary>
        /// 当前回合玩家ID
        /// </summary>
        public string CurrentPlayer { get; set; } = "";

        /// <summary>
        /// 棋盘大小
        /// </summary>
        public int BoardSize { get; set; } = 15;

        /// <summary>
        /// 棋盘数据 (0=空, 1=黑, 2=白)
        /// </summary>
        public GomokuCell[,] Board { get; set; } = new GomokuCell[15, 15];

        /// <summary>
        /// 赌注金额
        /// </summary>
        public long Bet { get; set; } = 500;

        /// <summary>
        /// 游戏开始时间
        /// </summary>
        public DateTime StartedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// 最后一手棋的位置
        /// </summary>
        public (int x, int y)? LastMove { get; set; }

        /// <summary>
        /// 是否为AI模式（与机器人下棋）
        /// </summary>
        public bool IsAiMode { get; set; } = false;

        /// <summary>
        /// AI玩家ID
        /// </summary>
        public string AiPlayer { get; set; } = "";

        /// <summary>
        /// 检查玩家是否是黑子
        /// </summary>
        public bool IsPlayerBlack(string userId) => PlayerBlack == userId;

        /// <summary>
        /// 检查玩家是否是白子
        /// </summary>
        public bool IsPlayerWhite(string userId) => PlayerWhite == userId;

        /// <summary>
        /// 获取玩家的棋子类型
        /// </summary>
        public GomokuCell GetPlayerCell(string userId)
        {
            // A user who is neither player gets Empty, so callers can treat Empty as "not in this
            // game"; if both IDs are equal, Black wins.
            if (IsPlayerBlack(userId)) return GomokuCell.Black;
            if (IsPlayerWhite(userId)) return GomokuCell.White;
            return GomokuCell.Empty;
        }

        /// <summary>
        /// 切换到下一个玩家
        /// </summary>
        public void SwitchTurn()
        {
            // Any CurrentPlayer that is not the black player, including an empty or unknown ID,
            // hands the turn to Black.
            CurrentPlayer = IsPlayerBlack(CurrentPlayer) ? PlayerWhite : PlayerBlack;
        }

        /// <summary>
        /// 检查棋盘是否已满
        /// </summary>
        public bool IsBoardFull()
        {
            // Scans only BoardSize by BoardSize cells; if BoardSize exceeds the array's dimensions
            // this throws, and if it is smaller, cells outside it are ignored.
            for (int i = 0; i < BoardSize; i++)
                for (int j = 0; j < BoardSize; j++)
                    if (Board[i, j] == GomokuCell.Empty)
                        return false;
            return true;
        }
    }

    /// <summary>
    /// 棋盘格子状态
    /// </summary>
    public enum GomokuCell
    {
        /// <summary>
        /// Values are fixed at 0, 1 and 2 to match the board encoding described on Board; a
        /// default-initialised board is therefore all Empty.
        /// </summary>
        Empty = 0,
        Black = 1,
        White = 2,
        /// <summary>Empty 的别名，对局代码用它判断空位。</summary>
        None = Empty
    }
}

/*
 * Runs a per-group gomoku (five-in-a-row) game. A game starts from a message that @-mentions an
 * opponent or only the bot, and players then move by sending coordinates. HandleGomokuStartAsync
 * checks the request and both bank balances against the bet, then stores a GomokuState in
 * _gomokuStates keyed by group id. HandleGomokuMoveAsync finds that state, places a stone, and
 * checks for five in a row or a full board before handing the turn to the other player or to
 * HandleAiMoveAsync. A win removes the state and moves the bet between bank balances, while a draw
 * or an end command removes it with no payout. Each board is sent as a rendered card.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using MelreRix.Models;
using MelreRix.Services;

namespace MelreRix
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns true when the message was consumed as a gomoku command, including refusals that
        /// got a reply, and false to let other handlers see it. The master-only toggle and
        /// style-preview commands are checked before GomokuEnabled, so they still work while the
        /// game is switched off.
        /// </summary>
        private async Task<bool> HandleGomokuStartAsync(QQOfficialMessageEventArgs args)
        {
            var groupId = args.GroupId;
            var userId = args.UserId;

            if (!IsGroupMonitored(groupId))
            {
                return false;
            }

            var content = CleanCqCodes(args.Content ?? "").Trim();

            // End commands and anything starting with the difficulty prefix are deliberately left
            // unconsumed so that other handlers can process them.
            if (IsGomokuEndCommand(content) || content.StartsWith("五子棋难度"))
            {
                return false;
            }

            if (content == "五子棋开启" || content == "五子棋打开" || content == "五子棋关闭" || content == "五子棋关上")
            {
                if (!IsMaster(userId))
                {
                    await SendGomokuTextAsync(groupId, userId, "❌ 只有主人才能开启/关闭五子棋哦~");
                    return true;
                }

                var enable = content == "五子棋开启" || content == "五子棋打开";
                // GomokuToggle is a WPF control, so its IsChecked must be set on the UI thread
                // through the Dispatcher.
                await Dispatcher.InvokeAsync(() =>
                {
                    GomokuToggle.IsChecked = enable;
                });
                var status = enable ? "已开启" : "已关闭";
                await SendGomokuTextAsync(groupId, userId, $"✅ 五子棋{status}");
                return true;
            }

            if (content == "五子棋样式")
            {
                if (!IsMaster(userId))
                {
                    await SendGomokuTextAsync(groupId, userId, "❌ 只有主人才能预览五子棋样式哦~");
                    return true;
                }

                await SendGomokuStylePreviewAsync(groupId, userId);
                return true;
            }

            if (!_config.GomokuEnabled)
            {
                return false;
            }

            var atTargets = ExtractAtTargets(content, args.Elements, groupId);
            // The opponent is the first @-target that is not the sender; FirstOrDefault yields
            // null when there is none, which the IsNullOrEmpty checks below treat as no target.
            var targetUserId = atTargets.FirstOrDefault(t => t != userId);

            // An @-message with no other-user target, for example one that only mentions the bot,
            // is treated as a game against the bot.
            var isAiMode = string.IsNullOrEmpty(targetUserId) && args.IsAtMessage;

            if (string.IsNullOrEmpty(targetUserId) && !isAiMode)
            {
                await SendGomokuTextAsync(groupId, userId, _config.GomokuHintText);
                return true;
            }

            if (isAiMode)
            {
                targetUserId = GomokuAiPlayerId;
            }
            else if (targetUserId == userId)
            {
                await SendGomokuTextAsync(groupId, userId, _config.GomokuSelfText);
                return true;
            }

            // Only one game can run per group, and a second start request gets the busy text.
            if (_gomokuStates.ContainsKey(groupId))
            {
                await SendGomokuTextAsync(groupId, userId, _config.GomokuBusyText);
                return true;
            }

            // Non-positive configured values fall back to a bet of 500 and a size of 10, and any
            // size outside 5..10 is forced to 10, so a configured 15 still gives a 10×10 board.
            var bet = _config.GomokuBet > 0 ? _config.GomokuBet : 500L;
            var boardSize = _config.GomokuBoardSize > 0 ? _config.GomokuBoardSize : 10;
            if (boardSize < 5 || boardSize > 10)
            {
                boardSize = 10;
            }

            // Only the bank balance counts toward the bet, and GetOrAdd creates a zero entry for
            // users who have none. Nothing is deducted here; money moves only in
            // HandleGomokuWinAsync.
            var blackBank = _coinData.BankBalance.GetOrAdd(CoinKeyOf(userId), 0L);

            if (!isAiMode)
            {
                var whiteBank = _coinData.BankBalance.GetOrAdd(CoinKeyOf(targetUserId), 0L);

                if (blackBank < bet || whiteBank < bet)
                {
                    await SendGomokuTextAsync(groupId, userId,
                        _config.GomokuNoMoneyText.Replace("{bet}", bet.ToString()) + $"\n当前小金库：你 {blackBank:N0} · 对方 {whiteBank:N0}（随身积分不计入），发送「{_config.TriggerBankDeposit}」可把随身积分存入小金库");
                    return true;
                }
            }
            else
            {
                if (blackBank < bet)
                {
                    await SendGomokuTextAsync(groupId, userId,
                        _config.GomokuNoMoneyText.Replace("{bet}", bet.ToString()) + $"\n当前小金库：{blackBank:N0}（随身积分不计入），发送「{_config.TriggerBankDeposit}」可把随身积分存入小金库");
                    return true;
                }
            }

            // The challenger always plays black and moves first, and in AI mode white is the bot
            // id, which is also stored as AiPlayer.
            var state = new GomokuState
            {
                GroupId = groupId,
                PlayerBlack = userId,
                PlayerWhite = targetUserId,
                CurrentPlayer = userId,
                Bet = bet,
                BoardSize = boardSize,
                Board = new GomokuCell[boardSize, boardSize],
                StartedAt = DateTime.Now,
                IsAiMode = isAiMode,
                AiPlayer = isAiMode ? GomokuAiPlayerId : ""
            };

            // AddOrUpdate replaces any state stored for this group after the ContainsKey check, so
            // the newest start wins.
            _gomokuStates.AddOrUpdate(groupId, state, (_, _) => state);

            var blackName = await GetGroupMemberDisplayNameAsync(groupId, userId);
            string whiteName;
            if (isAiMode)
            {
                whiteName = "机器人";
            }
            else
            {
                whiteName = await GetGroupMemberDisplayNameAsync(groupId, targetUserId);
            }
            // The text placeholders receive raw user ids, while the card itself shows display
            // names.
            var message = _config.GomokuStartText
                .Replace("{black}", userId)
                .Replace("{white}", isAiMode ? GomokuAiPlayerId : targetUserId)
                .Replace("{bet}", bet.ToString())
                .Replace("{current}", userId);

            await SendGomokuBoardAsync(groupId, state, blackName, whiteName, message, "黑方 " + blackName + " 先手", $"对局积分 {bet}");

            Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
            {
                Type = LogType.Info,
                Message = $"[五子棋] 群 {groupId} 对战开始：{userId}(黑) vs {targetUserId}(白)，对局积分 {bet}",
                Timestamp = DateTime.Now,
                GroupId = groupId,
                UserId = userId
            }));

            return true;
        }

        /// <summary>
        /// Acts only on messages from the two players of the group's active game. Ordinary chat
        /// from a player that is neither an end command nor a parseable coordinate returns false
        /// and passes through.
        /// </summary>
        private async Task<bool> HandleGomokuMoveAsync(QQOfficialMessageEventArgs args)
        {
            var groupId = args.GroupId;
            var userId = args.UserId;

            if (!IsGroupMonitored(groupId))
            {
                return false;
            }

            if (!_gomokuStates.TryGetValue(groupId, out var state))
            {
                return false;
            }

            if (!state.IsPlayerBlack(userId) && !state.IsPlayerWhite(userId))
            {
                return false;
            }

            var rawContent = CleanCqCodes(args.Content ?? "").Trim();

            // Either player can end the game at any time, and the bet is not moved.
            if (IsGomokuEndCommand(rawContent))
            {
                _gomokuStates.TryRemove(groupId, out _);
                await SendGomokuTextAsync(groupId, userId, "五子棋对战已结束。");
                return true;
            }

            // Parsing comes before the turn check, so out-of-turn messages that aren't coordinates
            // get no "wait your turn" reply.
            if (!TryParseGomokuCoordinate(rawContent, state.BoardSize, out var x, out var y))
            {
                return false;
            }

            if (state.CurrentPlayer != userId)
            {
                await SendGomokuTextAsync(groupId, userId,
                    _config.GomokuWaitTurnText.Replace("{current}", state.CurrentPlayer));
                return true;
            }

            // This first occupancy check is unlocked and gives a quick reply; the locked re-check
            // below decides when two messages race for the same cell.
            if (x < 0 || x >= state.BoardSize || y < 0 || y >= state.BoardSize || state.Board[x, y] != GomokuCell.None)
            {
                await SendGomokuTextAsync(groupId, userId, _config.GomokuInvalidMoveText);
                return true;
            }

            bool occupied;
            // Locking on the state object serializes board writes between concurrent move messages
            // and the bot's move.
            lock (state)
            {
                occupied = state.Board[x, y] != GomokuCell.None;
                if (!occupied)
                {
                    var cell = state.GetPlayerCell(userId);
                    state.Board[x, y] = cell;
                    state.LastMove = (x, y);
                }
            }

            if (occupied)
            {
                await SendGomokuTextAsync(groupId, userId, _config.GomokuInvalidMoveText);
                return true;
            }

            // Only lines through the new stone are checked, because any earlier five would already
            // have ended the game.
            if (CheckGomokuWin(state, x, y))
            {
                await HandleGomokuWinAsync(state, userId);
                return true;
            }

            if (state.IsBoardFull())
            {
                await HandleGomokuDrawAsync(state);
                return true;
            }

            // The turn switches only after the win and draw checks, so a finished game never hands
            // over the turn.
            state.SwitchTurn();

            var coordStr = GomokuCoordinateToString(x, y);
            var blackName = await GetGroupMemberDisplayNameAsync(groupId, state.PlayerBlack);
            string whiteName;
            if (state.PlayerWhite == GomokuAiPlayerId)
            {
                whiteName = "机器人";
            }
            else
            {
                whiteName = await GetGroupMemberDisplayNameAsync(groupId, state.PlayerWhite);
            }

            await SendGomokuTurnBoardAsync(groupId, state, blackName, whiteName, coordStr + " 落子成功！", $"对局积分 {state.Bet}");

            // In AI mode the bot answers within the same call, right after the human's board is
            // sent, so two cards go out per human move.
            if (state.IsAiMode && state.CurrentPlayer == state.AiPlayer)
            {
                await HandleAiMoveAsync(state, blackName, whiteName);
            }

            return true;
        }

        /// <summary>
        /// Builds a throwaway 15×15 state with fixed stones and renders it. The state is never put
        /// in _gomokuStates, so it cannot receive moves, and the 15 bypasses the 5..10 limit
        /// applied to real games.
        /// </summary>
        private async Task SendGomokuStylePreviewAsync(string groupId, string userId)
        {
            const int size = 15;
            var state = new GomokuState
            {
                GroupId = groupId,
                PlayerBlack = userId,
                PlayerWhite = GomokuAiPlayerId,
                CurrentPlayer = GomokuAiPlayerId,
                Bet = 0,
                BoardSize = size,
                Board = new GomokuCell[size, size],
                IsAiMode = true,
                AiPlayer = GomokuAiPlayerId
            };

            var stones = new (int X, int Y, GomokuCell Cell)[]
            {
                (7, 7, GomokuCell.Black),
                (7, 8, GomokuCell.Black),
                (8, 7, GomokuCell.White),
                (6, 8, GomokuCell.Black),
                (8, 8, GomokuCell.White),
                (7, 6, GomokuCell.White),
                (9, 8, GomokuCell.White),
                (6, 7, GomokuCell.Black),
                (8, 6, GomokuCell.Black),
                (9, 6, GomokuCell.Black),
                (5, 8, GomokuCell.Black),
            };

            foreach (var (x, y, cell) in stones)
            {
                state.Board[x, y] = cell;
            }

            // Marks (7,8) as the highlighted last move in the preview.
            state.LastMove = (7, 8);

            var blackName = await GetGroupMemberDisplayNameAsync(groupId, userId);
            await SendGomokuBoardAsync(groupId, state, blackName, "样式预览", "五子棋方格样式预览（方案B · markdown）", "当前回合：样式预览", "样式预览 · 不计积分");
        }

        /// <summary>
        /// Called after SwitchTurn, so CurrentPlayer and the status line name the side that moves
        /// next.
        /// </summary>
        private async Task SendGomokuTurnBoardAsync(string groupId, GomokuState state, string blackName, string whiteName, string message, string footerText)
        {
            var currentName = state.IsPlayerBlack(state.CurrentPlayer) ? blackName : whiteName;
            var currentColor = state.IsPlayerBlack(state.CurrentPlayer) ? "黑棋" : "白棋";
            await SendGomokuBoardAsync(groupId, state, blackName, whiteName, message, $"当前回合：{currentName}（{currentColor}）", footerText);
        }

        /// <summary>
        /// Reuses the caller's display names instead of fetching them again.
        /// </summary>
        private async Task HandleAiMoveAsync(GomokuState state, string blackName, string whiteName)
        {
            var groupId = state.GroupId;
            var (aiX, aiY) = GetAiMove(state, _config.GomokuAiDifficulty);

            // GetAiMove returns (-1,-1) only when no empty cell remains, which is scored as a
            // draw.
            if (aiX < 0 || aiY < 0)
            {
                await HandleGomokuDrawAsync(state);
                return;
            }

            lock (state)
            {
                // If the chosen cell was filled between scoring and placing, the game is removed
                // with no message.
                if (state.Board[aiX, aiY] != GomokuCell.None)
                {
                    _gomokuStates.TryRemove(groupId, out _);
                    return;
                }

                var cell = state.GetPlayerCell(state.AiPlayer);
                state.Board[aiX, aiY] = cell;
                state.LastMove = (aiX, aiY);
            }

            if (CheckGomokuWin(state, aiX, aiY))
            {
                await HandleGomokuWinAsync(state, state.AiPlayer);
                return;
            }

            if (state.IsBoardFull())
            {
                await HandleGomokuDrawAsync(state);
                return;
            }

            state.SwitchTurn();

            var coordStr = GomokuCoordinateToString(aiX, aiY);
            await SendGomokuTurnBoardAsync(groupId, state, blackName, whiteName, "机器人落子 " + coordStr, $"对局积分 {state.Bet}");
        }

        /// <summary>
        /// For each of the four axes, counts same-colour stones contiguous with (x,y), going up to
        /// four steps each way and stopping at an edge or a different cell. For example, with a new
        /// stone at x=4 and same stones at 2, 3, 5 and 6 on that row, forward adds 2 and backward
        /// adds 2, so count=5 and the move wins. Lines longer than five also count.
        /// </summary>
        private static bool CheckGomokuWin(GomokuState state, int x, int y)
        {
            var cell = state.Board[x, y];
            if (cell == GomokuCell.None)
            {
                return false;
            }

            var directions = new[]
            {
                (dx: 1, dy: 0),
                (dx: 0, dy: 1),
                (dx: 1, dy: 1),
                (dx: 1, dy: -1)
            };

            foreach (var (dx, dy) in directions)
            {
                var count = 1;

                for (var step = 1; step < 5; step++)
                {
                    var nx = x + dx * step;
                    var ny = y + dy * step;
                    if (nx < 0 || nx >= state.BoardSize || ny < 0 || ny >= state.BoardSize)
                    {
                        break;
                    }

                    if (state.Board[nx, ny] != cell)
                    {
                        break;
                    }

                    count++;
                }

                for (var step = 1; step < 5; step++)
                {
                    var nx = x - dx * step;
                    var ny = y - dy * step;
                    if (nx < 0 || nx >= state.BoardSize || ny < 0 || ny >= state.BoardSize)
                    {
                        break;
                    }

                    if (state.Board[nx, ny] != cell)
                    {
                        break;
                    }

                    count++;
                }

                if (count >= 5)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Scores every empty cell by the bot's attack value (selfScore), its value for blocking
        /// the opponent (opponentScore) and a centre bonus, weighted by difficulty. For selfScore
        /// 1000, opponentScore 3000 and bonus 15, the default weighting gives 1100+3000+15=4115 and
        /// difficulty 2 gives 1400+2400+15=3815. Difficulty 0 ignores selfScore entirely.
        /// </summary>
        private (int x, int y) GetAiMove(GomokuState state, int difficulty)
        {
            var aiCell = state.GetPlayerCell(state.AiPlayer);
            var opponentCell = aiCell == GomokuCell.Black ? GomokuCell.White : GomokuCell.Black;

            var candidates = new List<(int x, int y)>();
            var scoredMoves = new List<((int x, int y) move, int score)>();

            for (var x = 0; x < state.BoardSize; x++)
            {
                for (var y = 0; y < state.BoardSize; y++)
                {
                    if (state.Board[x, y] != GomokuCell.None)
                    {
                        continue;
                    }

                    candidates.Add((x, y));

                    var selfScore = EvaluateMove(state, x, y, aiCell);
                    var opponentScore = EvaluateMove(state, x, y, opponentCell);
                    var centerBonus = GetAiCenterBonus(state, x, y);

                    int score;
                    switch (difficulty)
                    {
                        case 0:
                            score = opponentScore + centerBonus;
                            break;
                        case 2:
                            score = (int)(selfScore * 1.4 + opponentScore * 0.8) + centerBonus;
                            break;
                        default:
                            score = (int)(selfScore * 1.1 + opponentScore) + centerBonus;
                            break;
                    }

                    scoredMoves.Add(((x, y), score));
                }
            }

            if (candidates.Count == 0)
            {
                return (-1, -1);
            }

            // Easy mode picks at random among the top 30% of moves, with at least one; 40 empty
            // cells give 12 choices.
            if (difficulty == 0)
            {
                scoredMoves = scoredMoves.OrderByDescending(m => m.score).ToList();
                var goodMoveCount = Math.Max(1, (int)(scoredMoves.Count * 0.3));
                var goodMoves = scoredMoves.Take(goodMoveCount).Select(m => m.move).ToList();
                return goodMoves[new Random().Next(goodMoves.Count)];
            }

            // OrderByDescending is stable, so ties go to the first cell scanned, the one with the
            // lowest x and then the lowest y.
            return scoredMoves.OrderByDescending(m => m.score).First().move;
        }

        /// <summary>
        /// Places the stone temporarily so the built lines include it, sums the line scores over
        /// the four axes, and restores the original cell before returning. The shared board is
        /// briefly changed while this runs.
        /// </summary>
        private static int EvaluateMove(GomokuState state, int x, int y, GomokuCell cell)
        {
            var originalCell = state.Board[x, y];
            state.Board[x, y] = cell;

            var score = 0;
            var directions = new[]
            {
                (dx: 1, dy: 0),
                (dx: 0, dy: 1),
                (dx: 1, dy: 1),
                (dx: 1, dy: -1)
            };

            foreach (var (dx, dy) in directions)
            {
                var line = BuildGomokuLine(state, x, y, dx, dy, cell);
                score += ScoreGomokuLine(line);
            }

            state.Board[x, y] = originalCell;
            return score;
        }

        /// <summary>
        /// Builds a 9-character window from offset -4 to +4 along (dx,dy), with 'O' for the given
        /// colour, '_' for empty, and 'X' for the opponent or off-board. On a 10-wide board at x=1,
        /// the horizontal offsets -4..-2 fall off the edge and become 'X', so edges block patterns
        /// the same way opposing stones do.
        /// </summary>
        private static string BuildGomokuLine(GomokuState state, int x, int y, int dx, int dy, GomokuCell cell)
        {
            var sb = new StringBuilder();
            for (var offset = -4; offset <= 4; offset++)
            {
                var nx = x + dx * offset;
                var ny = y + dy * offset;
                if (nx < 0 || nx >= state.BoardSize || ny < 0 || ny >= state.BoardSize)
                {
                    sb.Append('X');
                }
                else if (state.Board[nx, ny] == GomokuCell.None)
                {
                    sb.Append('_');
                }
                else if (state.Board[nx, ny] == cell)
                {
                    sb.Append('O');
                }
                else
                {
                    sb.Append('X');
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Tests patterns from strongest to weakest and returns only the first match, so each line
        /// contributes one score. For example, "X__OOO_X_" fails the five- and four-stone patterns,
        /// then matches "_OOO_" for 1000. The centre character is always 'O' because EvaluateMove
        /// placed the stone before the line was built.
        /// </summary>
        private static int ScoreGomokuLine(string line)
        {
            if (line.Contains("OOOOO"))
            {
                return 100000;
            }
            if (line.Contains("_OOOO_"))
            {
                return 10000;
            }
            if (line.Contains("OOOO_") || line.Contains("_OOOO") ||
                line.Contains("OO_OOO") || line.Contains("OOO_OO") ||
                line.Contains("O_OOO") || line.Contains("OOO_O"))
            {
                return 3000;
            }
            if (line.Contains("_OOO_"))
            {
                return 1000;
            }
            if (line.Contains("__OOO__") || line.Contains("_OO_O_") || line.Contains("_O_OO_") ||
                line.Contains("_OOO__") || line.Contains("__OOO_"))
            {
                return 500;
            }
            if (line.Contains("_OO_"))
            {
                return 200;
            }
            if (line.Contains("_O__") || line.Contains("__O_") ||
                line.Contains("_O_O_") || line.Contains("__OO__"))
            {
                return 50;
            }
            return 0;
        }

        /// <summary>
        /// Gives up to 20 points minus the Manhattan distance from the board centre at size/2.0. On
        /// a 10 board the centre is 5.0, so (5,5) gets 20, (4,4) gets 18 and (0,0) gets 10.
        /// </summary>
        private static int GetAiCenterBonus(GomokuState state, int x, int y)
        {
            var center = state.BoardSize / 2.0;
            var dist = Math.Abs(x - center) + Math.Abs(y - center);
            return Math.Max(0, (int)(20 - dist));
        }

        private async Task HandleGomokuWinAsync(GomokuState state, string winnerId)
        {
            // The loser is whichever player the winner isn't, and the bot id is treated like any
            // player here.
            var loserId = state.IsPlayerBlack(winnerId) ? state.PlayerWhite : state.PlayerBlack;

            // The game is removed before any payout or awaited send, so later moves no longer find
            // this state and only the caller that removes it settles the bet.
            if (!_gomokuStates.TryRemove(state.GroupId, out _))
            {
                return;
            }

            // The loser's balance is floored at zero. In AI games the bot id goes through
            // CoinKeyOf like a player, so its bank entry is updated too.
            _coinData.BankBalance.AddOrUpdate(CoinKeyOf(loserId), 0L, (_, old) => Math.Max(0, old - state.Bet));
            _coinData.BankBalance.AddOrUpdate(CoinKeyOf(winnerId), 0L, (_, old) => old + state.Bet);
            _coinData.Save();

            string winnerName;
            if (winnerId == GomokuAiPlayerId)
            {
                winnerName = "机器人";
            }
            else
            {
                winnerName = await GetGroupMemberDisplayNameAsync(state.GroupId, winnerId);
            }
            string loserName;
            if (loserId == GomokuAiPlayerId)
            {
                loserName = "机器人";
            }
            else
            {
                loserName = await GetGroupMemberDisplayNameAsync(state.GroupId, loserId);
            }
            // The full [CQ:at,...] forms are replaced before the bare placeholders, so a whole
            // at-code becomes the name instead of leaving "[CQ:at,qq=" fragments around it.
            var message = _config.GomokuWinText
                .Replace("[CQ:at,qq={winner}]", winnerName)
                .Replace("[CQ:at,qq={loser}]", loserName)
                .Replace("{winner}", winnerName)
                .Replace("{loser}", loserName)
                .Replace("{bet}", state.Bet.ToString());

            // 胜负卡：顶部已有「对局结束」头，过滤文案里自带的彩带表情
            message = message.Replace("🎉", "").Replace("🎊", "").Replace("🏆", "")
                             .Replace("✨", "").Replace("🎈", "").Replace("🎆", "").TrimStart();
            // The result card is sent after the balances are saved, so a failed send does not undo
            // the payout.
            await SendGomokuResultAsync(state, winnerName, loserName, message, $"{winnerName} 赢得 {state.Bet} 积分");

            Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
            {
                Type = LogType.Info,
                Message = $"[五子棋] 群 {state.GroupId} {winnerId} 获胜，{loserId} 输掉 {state.Bet} 积分",
                Timestamp = DateTime.Now,
                GroupId = state.GroupId,
                UserId = winnerId
            }));
        }

        /// <summary>
        /// Sends the configured draw text as a plain message rather than a card, then drops the
        /// game with no payout.
        /// </summary>
        private async Task HandleGomokuDrawAsync(GomokuState state)
        {
            await _sender.SendAsync(new SendContext { GroupId = state.GroupId }, _config.GomokuDrawText);

            _gomokuStates.TryRemove(state.GroupId, out _);

            Dispatcher.Invoke(() => AddLogEntry(new MonitorLog
            {
                Type = LogType.Info,
                Message = "[五子棋] 群 " + state.GroupId + " 对战平局",
                Timestamp = DateTime.Now,
                GroupId = state.GroupId,
                UserId = ""
            }));
        }

        /// <summary>
        /// Accepts two numbers joined by a separator (hyphen, ASCII or full-width comma, ASCII or
        /// full-width dot, or space), or a letter and a number in either order. The 1-based input
        /// becomes 0-based output: "3-5" gives (2,4), and "c5" or "5C" gives x=2 (from C) and y=4.
        /// </summary>
        private static bool TryParseGomokuCoordinate(string raw, int boardSize, out int x, out int y)
        {
            x = -1;
            y = -1;

            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            // CQ codes are stripped again here because the method does not rely on the caller
            // having done it.
            var cleaned = Regex.Replace(raw, @"\[CQ:[^\]]*\]", "").Trim();
            if (string.IsNullOrWhiteSpace(cleaned))
            {
                return false;
            }

            var matchNum = Regex.Match(cleaned, @"^(\d{1,2})\s*[-,，.． ]\s*(\d{1,2})$");
            if (matchNum.Success)
            {
                if (!int.TryParse(matchNum.Groups[1].Value, out int parsedX) || !int.TryParse(matchNum.Groups[2].Value, out int parsedY))
                {
                    return false;
                }

                parsedX--;
                parsedY--;
                if (parsedX < 0 || parsedX >= boardSize || parsedY < 0 || parsedY >= boardSize)
                {
                    return false;
                }

                x = parsedX;
                y = parsedY;
                return true;
            }

            var matchAlphaNum = Regex.Match(cleaned, @"^([A-Za-z])(\d{1,2})$");
            if (!matchAlphaNum.Success)
            {
                matchAlphaNum = Regex.Match(cleaned, @"^(\d{1,2})([A-Za-z])$");
            }

            if (!matchAlphaNum.Success)
            {
                return false;
            }

            var first = matchAlphaNum.Groups[1].Value;
            var second = matchAlphaNum.Groups[2].Value;
            // Swaps the groups so that first always holds the letter and second the number,
            // whichever order they were typed in.
            if (char.IsDigit(first[0]))
            {
                var tempAlpha = second;
                second = first;
                first = tempAlpha;
            }

            if (!int.TryParse(second, out var yNum))
            {
                return false;
            }

            // Letters past the board are rejected; 'K' maps to 10, which is out of range on a
            // 10×10 board.
            var xCoord = char.ToUpper(first[0]) - 'A';
            var yCoord = yNum - 1;

            if (xCoord < 0 || xCoord >= boardSize || yCoord < 0 || yCoord >= boardSize)
            {
                return false;
            }

            x = xCoord;
            y = yCoord;
            return true;
        }

        /// <summary>
        /// Produces the same 1-based "x-y" form that the numeric parser accepts, so a printed
        /// coordinate can be typed back as a move.
        /// </summary>
        private static string GomokuCoordinateToString(int x, int y)
        {
            return $"{x + 1}-{y + 1}";
        }

        private async Task SendGomokuBoardAsync(string groupId, GomokuState state, string blackName, string whiteName, string message, string statusText, string footerText)
        {
            var stoneCount = 0;
            // The card board is sized to the game board and receives only the occupied cells as
            // stones.
            var board = new GobanBlock { Size = state.BoardSize };
            if (state.LastMove.HasValue)
            {
                var lastMove = state.LastMove.Value;
                board.LastMove = (lastMove.y, lastMove.x); // 卡片图坐标 (x=列, y=行)
            }
            // The game indexes Board[x,y], while the card takes (column,row), so each stone is
            // added as (y, x, isBlack), matching the swapped LastMove above.
            for (var x = 0; x < state.BoardSize; x++)
            {
                for (var y = 0; y < state.BoardSize; y++)
                {
                    var cell = state.Board[x, y];
                    if (cell == GomokuCell.None) continue;
                    stoneCount++;
                    board.Stones.Add((y, x, cell == GomokuCell.Black));
                }
            }

            // The move number in the header is the stone count, so "开局" appears only on an empty
            // board.
            var page = new CardPage
            {
                Icon = "goban",
                Title = "五子棋对战",
                HeadRight = stoneCount > 0 ? $"第 {stoneCount} 手" : "开局"
            };
            page.Blocks.Add(new BodyBlock($"⚫ {blackName}（黑）\n⚪ {whiteName}（白）", bold: false));
            page.Blocks.Add(board);
            page.Blocks.Add(new BadgeLineBlock(statusText, footerText));
            // The single button carries 五子棋结束 as its command text.
            var keyboard = CardKeyboard.Of(new CardButton("五子棋结束", "五子棋结束", false));
            await _sender.SendCardAsync(new SendContext { GroupId = groupId }, page, "goban", keyboard, message);
        }

        // 对局结束卡片（胜负）：参赛双方 + 积分 → 渲染后发出，文字消息随图附带
        private async Task SendGomokuResultAsync(GomokuState state, string winnerName, string loserName, string message, string footerText)
        {
            // The move total is recomputed by counting stones, because the state keeps no move
            // counter.
            var stoneCount = 0;
            for (var x = 0; x < state.BoardSize; x++)
            {
                for (var y = 0; y < state.BoardSize; y++)
                {
                    if (state.Board[x, y] != GomokuCell.None)
                    {
                        stoneCount++;
                    }
                }
            }

            var page = new CardPage { Icon = "goban", Title = "对局结束", HeadRight = $"共 {stoneCount} 手" };
            page.Blocks.Add(new PairBlock
            {
                LeftAva = CardCanvas.AvaText(winnerName),
                LeftK = "胜方",
                LeftN = winnerName,
                Center = "胜",
                RightK = "负方",
                RightN = loserName,
                RightAva = CardCanvas.AvaText(loserName)
            });
            page.Blocks.Add(new QuoteBlock(footerText));
            // The result card offers a button whose command is the plain word 五子棋.
            var keyboard = CardKeyboard.Of(new CardButton("再战机器人", "五子棋", false));
            await _sender.SendCardAsync(new SendContext { GroupId = state.GroupId }, page, "gomoku_result", keyboard, message);
        }

        /// <summary>
        /// Returns false if the key is already in flight; callers are expected to pair a successful
        /// call with EndUserOp. The stored value 0 carries no meaning.
        /// </summary>
        private bool TryBeginUserOp(string key)
        {
            return _userOpsInFlight.TryAdd(key, 0);
        }

        private void EndUserOp(string key)
        {
            _userOpsInFlight.TryRemove(key, out _);
        }

        private SemaphoreSlim GetCoinLock(string coinKey)
        {
            // Lazily creates one SemaphoreSlim(1,1) per coin key and keeps it in the dictionary.
            // Under a race GetOrAdd may run the factory twice, but only one semaphore is stored
            // and returned to all callers.
            return _coinUserLocks.GetOrAdd(coinKey, _ => new SemaphoreSlim(1, 1));
        }
    }
}

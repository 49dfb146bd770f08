using MelreRix.Models;
using Xunit;

namespace MelreRix.Tests
{
    public class GomokuStateTests
    {
        // The win check lives in MainWindow.Gomoku.cs (MainWindow can't be created on Linux); the state holds
        // seat lookup, turn switching and the draw test, exercised here as a move loop uses them.
        [Fact]
        public void MovesAlternateSeatsUntilBoardIsFull()
        {
            var s = new GomokuState { PlayerBlack = "a", PlayerWhite = "b", CurrentPlayer = "a", BoardSize = 2, Board = new GomokuCell[2, 2] };
            Assert.Equal(GomokuCell.Empty, s.GetPlayerCell("stranger"));

            var placed = new List<GomokuCell>();
            foreach (var (x, y) in new[] { (0, 0), (0, 1), (1, 0), (1, 1) })
            {
                Assert.False(s.IsBoardFull());
                s.Board[x, y] = s.GetPlayerCell(s.CurrentPlayer);
                placed.Add(s.Board[x, y]);
                s.SwitchTurn();
            }

            Assert.True(s.IsBoardFull());
            Assert.Equal(new[] { GomokuCell.Black, GomokuCell.White, GomokuCell.Black, GomokuCell.White }, placed);

            s.CurrentPlayer = "";   // an unknown current player hands the turn to Black
            s.SwitchTurn();
            Assert.Equal("a", s.CurrentPlayer);
        }
    }
}

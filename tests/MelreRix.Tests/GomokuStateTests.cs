using MelreRix.Models;
using Xunit;

namespace MelreRix.Tests
{
    public class GomokuStateTests
    {
        [Fact]
        public void Placeholder() { Assert.NotNull(typeof(GomokuState)); }
    }
}

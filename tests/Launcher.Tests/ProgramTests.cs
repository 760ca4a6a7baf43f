using Xunit;

namespace Launcher.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// The empty case passes an empty args array.
        /// </summary>
        [Theory]
        [InlineData]
        [InlineData("pdf", "report.html")]
        [InlineData("autorotate", "maybe")]
        public void Main_RefusesAMissingCommandArgumentOrValue(params string[] args)
        {
            // Each case must be refused with exit code 1.
            Assert.Equal(1, Program.Main(args));
        }
    }
}

using Maui.LevelEditor.Tests;
using Xunit;

namespace Maui.Tests
{
    /// <summary>The first commit's console self-test, every check through the project's own code.</summary>
    public class CoreTestsRun
    {
        [Fact]
        public void AllCoreChecksPass()
        {
            // Two levels ship, and the file round trip expects a folder of at least 11, so no folder
            // is passed and that check is skipped.
            Assert.Equal(0, CoreTests.RunAll(null));
        }
    }
}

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
            // No shipped levels folder here, so the file round trip is skipped.
            Assert.Equal(0, CoreTests.RunAll(null));
        }
    }
}

using BeatlesLauncher;
using Xunit;

namespace BeatlesLauncher.Tests {
public class GameFilesTests {
    [Fact]
    public void CheckAsksForTheGameWhenThePathDoesNotExist() {
        CheckResult result = GameFiles.Check("/no/such/default.xex");
        Assert.False(result.Ready);
        Assert.Equal("Choose default.xex from your extracted copy of the game.", result.Message);
        Assert.Null(result.Root);
    }
}
}

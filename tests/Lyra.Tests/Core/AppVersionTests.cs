using Lyra.Core.Updates;

namespace Lyra.Tests.Core;

public class AppVersionTests
{
    [Fact]
    public void Compares_part_by_part_and_ignores_build_metadata()
    {
        Assert.True(AppVersion.TryParse("1.10.0+abc", out var a));
        Assert.True(AppVersion.TryParse("1.9.3", out var b));
        Assert.True(a > b);
        Assert.Equal("1.10.0", a.ToString());
        Assert.False(AppVersion.TryParse("one.two", out _));
    }
}

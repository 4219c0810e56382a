/*
 * Checks McText on titles that mix formatting codes with visible text: stripping them, counting
 * visible characters and judging validity under an 8-character limit.
 */
using ModUpdater2.Services;
using Xunit;

namespace ModUpdater2.Tests;

public class McTextTests
{
    [Fact]
    public void StripAndVisibleLengthPassOverColourBoldAndRgbCodes()
    {
        const string title = "&b&l星空&#ff88cc之旅";

        Assert.Equal("星空之旅", McText.Strip(title));
        Assert.Equal(4, McText.VisibleLength(title));
        Assert.True(McText.IsValidTitle(title, 8));
    }

    /// <summary>
    /// Each case must be refused under the same limit of 8; the reason expected for each title is
    /// in the note beside it.
    /// </summary>
    [Theory]
    [InlineData("&a星空!")]          // disallowed character
    [InlineData("&a星空之旅abcde")]  // 9 visible characters, 8 allowed
    [InlineData("&a星&#111111&#222222&#333333&#444444&#555555&#666666&#777777&#888888空")] // 68 in all
    [InlineData("星&空")]            // stray &
    [InlineData("&a&l")]             // nothing visible
    public void IsValidTitleRefuses(string title)
    {
        Assert.False(McText.IsValidTitle(title, 8));
    }
}

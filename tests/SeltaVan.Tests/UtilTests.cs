/*
 * Uses xUnit tests to fix the expected results of the version-comparison, wildcard-matching and
 * elapsed-time text helpers.
 */
using Xunit;

namespace SeltaVan.Tests
{
    public class UtilTests
    {
        [Theory]
        [InlineData("12.4.2.610", "12.4.2.609", 1)]
        [InlineData("9.1", "10.0", -1)]
        [InlineData("1.2", "1.2.5", 0)]
        [InlineData(null, "1.0", 0)]
        public void CompareVersionByNumericParts(string v1, string v2, int expected)
        {
            Assert.Equal(expected, Util.CompareVersion(v1, v2));
        }

        [Fact]
        public void WildcardsMatchWholeNamesAndIsLikeAnywhere()
        {
            Assert.Matches(Util.WildcardToRegex("a*.t?t"), "abc.txt");
            Assert.DoesNotMatch(Util.WildcardToRegex("a*.txt"), "xabc.txt");
            // Case differs and the match sits mid-string, so IsLike ignores case and matches
            // anywhere.
            Assert.True(Util.IsLike("c:\\prog*", "Path C:\\Program Files"));
            Assert.False(Util.IsLike("a.c", "abc"));
        }

        [Fact]
        public void PlainTextTimeCountsWholeDaysAsHours()
        {
            // 90060 seconds gives 25 hours with no day unit, and a singular minute.
            Assert.Equal("25 hours 1 minute", GUIUtil.GetPlainTextTime(25 * 3600 + 60));
        }
    }
}

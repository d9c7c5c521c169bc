using Runeskald.Pure;
using Xunit;

namespace Runeskald.Tests {
    public class RuleTests {
        [Fact]
        public void SemVerReadsSuffixedAndShortVersionsAndComparesNumberByNumber() {
            Assert.Equal(new SemVer(1, 2, 0), SemVer.Parse("1.2"));
            Assert.Equal(new SemVer(2, 4, 6), SemVer.Parse("2.4.6+ptb34"));
            Assert.True(SemVer.Parse("1.10.0") > SemVer.Parse("1.9.9"));
            SemVer v;
            Assert.False(SemVer.TryParse("1..2", out v));
            Assert.False(SemVer.TryParse("1.2.3.4.5", out v));
        }
    }
}

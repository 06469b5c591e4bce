using System.Globalization;
using Xunit;

public class StatsTests
{
    [Fact]
    public void Memory_and_speed_read_as_the_bar_shows_them()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            Assert.Equal("8.0 / 16 GB", Stats.Gb(8_589_934_592, 17_179_869_184));
            Assert.Equal("1.5 MB/s", Stats.Speed(0, 1_572_864, 1));
            Assert.Equal("50 KB/s", Stats.Speed(0, 102_400, 2));
            // A counter that went backwards (an adapter left the sum) is no negative speed,
            // and a zero span is no division by zero.
            Assert.Equal("0 KB/s", Stats.Speed(5000, 1000, 1));
            Assert.Equal("1000 KB/s", Stats.Speed(0, 1024, 0));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}

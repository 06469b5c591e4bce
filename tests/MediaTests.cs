using Xunit;

public class MediaTests
{
    [Theory]
    [InlineData(0, "0:00")]
    [InlineData(65.9, "1:05")]
    [InlineData(3600, "1:00:00")]
    [InlineData(90000, "25:00:00")]
    public void Clock_is_m_ss_under_an_hour_and_h_mm_ss_from_an_hour_up(double seconds, string shown) =>
        Assert.Equal(shown, Media.Clock(TimeSpan.FromSeconds(seconds)));
}

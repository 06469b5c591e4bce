using Xunit;

public class WindowsTests
{
    [Fact]
    public void Turning_fullscreen_optimizations_on_drops_only_their_flag_and_the_value_once_empty()
    {
        // The flag is matched case-insensitively, and null means the whole value can be deleted.
        Assert.Equal("~ RUNASADMIN HIGHDPIAWARE", Fso.Without("~ RUNASADMIN DISABLEDXMAXIMIZEDWINDOWEDMODE HIGHDPIAWARE"));
        Assert.Equal("~ RUNASADMIN", Fso.Without("~ disabledxmaximizedwindowedmode  RUNASADMIN"));
        Assert.Null(Fso.Without("~ DISABLEDXMAXIMIZEDWINDOWEDMODE"));
        Assert.Null(Fso.Without("DISABLEDXMAXIMIZEDWINDOWEDMODE"));
    }
}

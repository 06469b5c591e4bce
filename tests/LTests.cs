using Xunit;

public class LTests
{
    [Fact]
    public void Hebrew_only_for_he_and_unknown_keys_stay_english()
    {
        var saved = Prefs.Current;
        try
        {
            Prefs.Current = new Prefs { Language = "he" };
            Assert.Equal("מדיה", L.T("Media"));
            Assert.Equal("no such key", L.T("no such key"));
            Prefs.Current = new Prefs { Language = "HE" };
            Assert.Equal("Media", L.T("Media"));
        }
        finally { Prefs.Current = saved; }
    }
}

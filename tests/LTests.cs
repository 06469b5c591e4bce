using Xunit;

public class LTests
{
    [Fact]
    public void Hebrew_only_for_exactly_he_and_unknown_keys_stay_english()
    {
        var saved = Prefs.Current;
        try
        {
            Prefs.Current = new Prefs { Language = "he" };
            Assert.Equal("מדיה", L.T("Media"));
            Assert.Equal("no such key", L.T("no such key"));
            Assert.Equal(new[] { "מדיה", "x" }, L.T(new[] { "Media", "x" }));
            Assert.Contains("12", L.F("Couldn't open {0}: {1}", "12", "e"));
            // Only the exact lowercase "he" selects Hebrew.
            Prefs.Current = new Prefs { Language = "HE" };
            Assert.Equal("Media", L.T("Media"));
        }
        finally { Prefs.Current = saved; }
    }

    [Fact]
    public void Every_hebrew_template_keeps_the_placeholders_of_its_key()
    {
        // Each Hebrew template must have the same {0} to {2} placeholders as its English key, or
        // arguments would be lost or misplaced.
        foreach (var (en, he) in L.Hebrew)
            for (int i = 0; i < 3; i++)
                Assert.True(en.Contains("{" + i + "}") == he.Contains("{" + i + "}"), en);
    }
}

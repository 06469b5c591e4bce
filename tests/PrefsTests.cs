using Xunit;

public class PrefsTests
{
    [Fact]
    public void Old_bare_array_gets_every_other_field_defaulted()
    {
        // A bare JSON array is read as the app list alone, so every other field must come out at
        // its default.
        var p = Prefs.Parse("""[{"Name":"Explorer","Path":"C:\\Windows\\explorer.exe"}]""")!;
        Assert.Equal("Explorer", Assert.Single(p.Apps).Name);
        Assert.Equal("Bottom", p.Edge);
        Assert.Equal(new byte[] { 0x7B }, p.Hotkey);
        Assert.Contains("Share", p.HiddenModules);
    }

    [Fact]
    public void Object_shape_fills_missing_fields_drops_broken_entries_and_migrates_top()
    {
        // Broken entries are dropped, not fatal: a null app, an app without a name, an upload off
        // temp.sh and a phone without a token hash.
        var p = Prefs.Parse("""
            {"Top": true, "HiddenModules": null, "ShareKnown": false,
             "Apps": [null, {"Name": null, "Path": "x"}, {"Name": "Steam", "Path": "steam.exe"}],
             "Uploads": [{"Name": "a", "Url": "https://temp.sh/abc/a.zip", "Expires": "2030-01-01T00:00:00Z"},
                         {"Name": "b", "Url": "https://evil.example/b", "Expires": "2030-01-01T00:00:00Z"}],
             "Phones": [{"Name": "p", "TokenHash": null, "Added": "2026-01-01T00:00:00Z"}]}
            """)!;
        // The boolean "Top" is carried over into Edge.
        Assert.Equal("Top", p.Edge);
        Assert.Equal("Steam", Assert.Single(p.Apps).Name);
        Assert.Equal("a", Assert.Single(p.Uploads).Name);
        Assert.Empty(p.Phones);
        // HiddenModules was null, so it took the default, which already hides Share.
        Assert.Equal(new[] { "Stats", "Share" }, p.HiddenModules);
        // ShareKnown is true after parsing even though the file said false.
        Assert.True(p.ShareKnown);
        // Absent fields get non-null values, so callers need no null checks.
        Assert.NotNull(p.Mute);
    }

    [Fact]
    public void Share_is_hidden_once_for_files_from_before_it_and_a_null_document_is_not_prefs()
    {
        // Without ShareKnown, Share is added to HiddenModules once; with it set, an empty list
        // stays empty.
        Assert.Equal(new[] { "Share" }, Prefs.Parse("""{"HiddenModules": []}""")!.HiddenModules);
        Assert.Empty(Prefs.Parse("""{"HiddenModules": [], "ShareKnown": true}""")!.HiddenModules);
        // The JSON literal null gives null rather than default prefs, so callers must handle it.
        Assert.Null(Prefs.Parse("null"));
    }

    [Fact]
    public void What_save_writes_load_reads_back()
    {
        var p = new Prefs { Edge = "Left", Tint = 0.5, Hotkey = [0x11, 0x7A] };
        p.Apps.Add(new AppEntry("Firefox", "firefox.exe") { Sites = [new Site("YouTube", "https://youtube.com/")] });
        // This goes through the plain serializer, so anything Save writes must survive Parse.
        var back = Prefs.Parse(System.Text.Json.JsonSerializer.Serialize(p))!;
        Assert.Equal(("Left", 0.5), (back.Edge, back.Tint));
        Assert.Equal(p.Hotkey, back.Hotkey);
        Assert.Equal("https://youtube.com/", Assert.Single(Assert.Single(back.Apps).Sites!).Url);
    }

    [Fact]
    public void Site_normalize_takes_web_addresses_only()
    {
        Assert.Equal("https://youtube.com/", Site.Normalize(" youtube.com "));
        Assert.Equal("http://a.example/x", Site.Normalize("http://a.example/x"));
        Assert.Null(Site.Normalize("localhost"));
        Assert.Null(Site.Normalize("ftp://a.example"));
        Assert.Null(Site.Normalize("   "));
        Assert.Null(Site.Normalize(null));
    }
}

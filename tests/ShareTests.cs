using Xunit;

public class ShareTests
{
    [Fact]
    public void Only_an_https_link_to_a_file_on_temp_sh_counts()
    {
        // Surrounding whitespace and the trailing newline are trimmed from the reply.
        Assert.Equal("https://temp.sh/AbC/file.zip", Share.Link(" https://temp.sh/AbC/file.zip\n"));
        Assert.Null(Share.Link("http://temp.sh/AbC/file.zip"));
        // The host must equal temp.sh exactly; a longer host that starts with it is refused.
        Assert.Null(Share.Link("https://temp.sh.evil.example/AbC/file.zip"));
        // A link with no file path is refused.
        Assert.Null(Share.Link("https://temp.sh/"));
        Assert.Null(Share.Link("Error: too big"));
        Assert.Null(Share.Link(null));
    }

    [Fact]
    public void Live_keeps_only_what_has_not_expired()
    {
        var now = new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);
        // An entry expiring exactly at now counts as gone, and null entries are skipped.
        var live = Share.Live([new("a", "u", now.AddSeconds(1)), new("b", "u", now), null!], now);
        Assert.Equal("a", Assert.Single(live).Name);
    }

    class Seen : IProgress<int> { public List<int> All = []; public void Report(int v) => All.Add(v); }

    [Fact]
    public async Task Sending_reports_each_whole_percent_once_and_an_empty_file_as_done()
    {
        var seen = new Seen();
        var data = new byte[200_000];
        using (var body = new Share.Sending(new MemoryStream(data), data.Length, seen))
        {
            var to = new MemoryStream();
            await body.CopyToAsync(to);
            Assert.Equal(data.Length, to.Length);
            Assert.Equal(data.Length, body.Headers.ContentLength);
        }
        // 81,920-byte reads of 200,000 bytes: 40 %, 81 %, then the rest.
        Assert.Equal(new[] { 40, 81, 100 }, seen.All);

        var none = new Seen();
        // A zero-length body still reports 100 once, so progress never stays at nothing.
        using (var empty = new Share.Sending(new MemoryStream(), 0, none)) await empty.CopyToAsync(new MemoryStream());
        Assert.Equal(new[] { 100 }, none.All);
    }
}

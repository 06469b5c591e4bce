using Xunit;

public class UpdaterTests
{
    /// <summary>
    /// A null sig stands for an unsigned entry.
    /// </summary>
    static string Latest(string file, string hash, string? sig) =>
        System.Text.Json.JsonSerializer.Serialize(new { version = "9.9.9", file, sha256 = hash, sig });

    [Fact]
    public void Unsigned_badly_signed_and_off_site_entries_are_refused()
    {
        var hash = new string('a', 64);
        Assert.Throws<InvalidDataException>(() => Updater.Parse(Latest("GlassDock-9.9.9.exe", hash, null)));
        // A well-formed base64 signature that fails to verify is refused like a missing one.
        Assert.Throws<InvalidDataException>(() => Updater.Parse(Latest("GlassDock-9.9.9.exe", hash, Convert.ToBase64String(new byte[384]))));
        Assert.Throws<InvalidDataException>(() => Updater.Parse(Latest("GlassDock-9.9.9.exe", hash, "not base64!")));
        Assert.Throws<InvalidDataException>(() => Updater.Parse(Latest("../GlassDock-9.9.9.exe", hash, null)));
        Assert.Throws<InvalidDataException>(() => Updater.Parse(Latest("https://evil.example/GlassDock-9.9.9.exe", hash, null)));
        // A hash that is not 64 characters is refused.
        Assert.Throws<InvalidDataException>(() => Updater.Parse(Latest("GlassDock-9.9.9.exe", "1234", null)));
    }

    [Fact]
    public void Malformed_documents_throw()
    {
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => Updater.Parse("{ not json"));
        // A missing key throws KeyNotFoundException, not JsonException, so callers must catch
        // both.
        Assert.Throws<KeyNotFoundException>(() => Updater.Parse("""{"version": "1.0.0"}"""));
    }
}

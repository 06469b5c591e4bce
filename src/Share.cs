using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

/// One file the user sent off, kept so it can be sent again.
internal record Upload(string Name, string Url, DateTime Expires);

/// Sends files to temp.sh, which holds them for three days without asking for anything.
internal static class Share
{
    /// temp.sh's ceiling.
    public const long MaxBytes = 4L << 30;

    /// How long a file stays there.
    public static readonly TimeSpan Keeps = TimeSpan.FromDays(3);

    /// <summary>
    /// No overall timeout, so a multi-gigabyte upload is never cut off midway; only the caller's
    /// token stops it.
    /// </summary>
    private static readonly HttpClient web = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

    public static async Task<Upload> Send(string path, IProgress<int>? progress, CancellationToken stop)
    {
        var info = new FileInfo(path);
        // Checked before opening the file, so an oversized file fails without sending a byte.
        if (info.Length > MaxBytes) throw new InvalidOperationException(L.T("temp.sh takes files up to 4 GB."));

        // FileShare.ReadWrite lets the file be sent while another program still has it open for
        // writing.
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 81920, true);
        using var body = new MultipartFormDataContent
        {
            { new Sending(file, info.Length, progress), "file", info.Name },
        };
        // The body is read while it is being sent, so the file must stay open until this call
        // returns.
        using var reply = await web.PostAsync("https://temp.sh/upload", body, stop);
        var answer = await reply.Content.ReadAsStringAsync(stop);
        if (!reply.IsSuccessStatusCode)
            throw new HttpRequestException($"temp.sh: {(int)reply.StatusCode} {reply.ReasonPhrase}");

        // A success status alone isn't enough; the reply text must itself be an https link on
        // temp.sh.
        var link = Link(answer) ?? throw new InvalidDataException(L.T("temp.sh sent back no link."));
        // The expiry is counted from when the reply arrived, not from when sending began.
        return new Upload(info.Name, link, DateTime.UtcNow + Keeps);
    }

    /// <summary>What came back after the upload, if it looks like a link.</summary>
    internal static string? Link(string? reply)
    {
        // Null, blank or relative text gives null rather than throwing.
        if (!Uri.TryCreate(reply?.Trim(), UriKind.Absolute, out var link)) return null;
        // A link to the bare host, with path "/", is treated as no link.
        if (link.Scheme != Uri.UriSchemeHttps || link.Host != "temp.sh" || link.AbsolutePath.Length <= 1)
            return null;
        return link.AbsoluteUri;
    }

    /// <summary>Only the files that have not yet run out of time.</summary>
    internal static List<Upload> Live(IEnumerable<Upload> all, DateTime utcNow)
        => all.Where(u => u != null && u.Expires > utcNow).ToList();

    /// <summary>Counts the bytes going out, so the tile can show how far it is.</summary>
    internal sealed class Sending : HttpContent
    {
        private readonly Stream file;
        private readonly long length;
        private readonly IProgress<int>? progress;

        public Sending(Stream file, long length, IProgress<int>? progress)
        {
            this.file = file;
            this.length = length;
            this.progress = progress;
        }

        protected override async Task SerializeToStreamAsync(Stream to, TransportContext? context, CancellationToken stop)
        {
            var buffer = new byte[81920];
            long sent = 0;
            int shown = -1;
            // Progress is counted from bytes written to the request, not from bytes read off disk.
            while (await file.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, length - sent)), stop) is var read and > 0)
            {
                await to.WriteAsync(buffer.AsMemory(0, read), stop);
                sent += read;
                // An empty file would divide by zero, so it reports 100 at once.
                var percent = length == 0 ? 100 : (int)(sent * 100 / length);
                // Only a change of whole percent is reported, so a 4 GB file gives about a hundred
                // reports, not one per buffer.
                if (percent != shown) progress?.Report(shown = percent);
            }
            // When nothing was read, the caller still gets a final 100.
            if (shown < 0) progress?.Report(100);
        }

        protected override Task SerializeToStreamAsync(Stream to, TransportContext? context)
            => SerializeToStreamAsync(to, context, CancellationToken.None);

        /// <summary>
        /// Giving the length up front lets the request carry a Content-Length instead of being
        /// chunked.
        /// </summary>
        protected override bool TryComputeLength(out long size)
        {
            size = length;
            return true;
        }
    }
}

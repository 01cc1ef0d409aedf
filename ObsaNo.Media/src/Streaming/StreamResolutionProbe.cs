using System.IO;
using System.Net.Http;
using System.Text;
using ObsaNo.Media.Streaming.Mpeg;

namespace ObsaNo.Media.Streaming;

/// <summary>
/// On-demand probe of an HTTP/HLS source's video height.
/// <para>
/// A media playlist's newest MPEG-TS segment carries the rendition height near its start, so
/// one short sequential read starting at byte 0 suffices. The probe never seeks.
/// </para>
/// <para>
/// Master playlists are resolved recursively: the tallest declared RESOLUTION of any variant,
/// followed by a probe of the highest-bandwidth variant's media playlist when the master
/// declares no RESOLUTION. A source that is not a playlist is sniffed as MPEG-TS.
/// </para>
/// <para>
/// A height that cannot be found is answered with <c>null</c>; failed requests and timeouts
/// surface as exceptions.
/// </para>
/// </summary>
public static class StreamResolutionProbe
{
    static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);

    // Playlist hops followed before giving up; stops a cycle of playlists pointing at each other.
    const int MaxPlaylistDepth = 2;

    // Caps the playlist text read so the height query stays small.
    const int MaxPlaylistBytes = 1024 * 1024;

    const int MaxTsProbeBytes = 4 * 1024 * 1024;

    static readonly HttpClient s_http = CreateHttpClient();

    /// <summary>
    /// Probes the video height of an http(s) source; <c>null</c> when unknowable.
    /// </summary>
    public static Task<int?> ProbeVideoHeightAsync(Uri source, CancellationToken cancellationToken)
        => ProbeAsync(source, 0, cancellationToken);

    private static async Task<int?> ProbeAsync(Uri uri, int depth,
        CancellationToken cancellationToken)
    {
        var (text, baseUri, height) = await ReadSourceAsync(uri, cancellationToken).ConfigureAwait(false);
        if (text is null) return height; // height may be null
        if (depth >= MaxPlaylistDepth) return null;
        return text.Contains("#EXT-X-STREAM-INF", StringComparison.Ordinal)
            ? await ProbeMasterPlaylistAsync(
                text,
                baseUri!,
                depth,
                cancellationToken).ConfigureAwait(false)
            : await ProbeMediaPlaylistAsync(
                text,
                baseUri!,
                depth,
                cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// One byte-0 read, classified: a UTF-8 HLS text document (the document text and its base
    /// for relative rooting, height null) versus a media body sniffed as MPEG-TS for its height
    /// (text null). The whole request runs under <see cref="RequestTimeout"/> and the body
    /// stream is always released.
    /// </summary>
    private static async Task<(string? Text, Uri? BaseUri, int? Height)> ReadSourceAsync(Uri uri, CancellationToken cancellationToken)
    {
        using var requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        requestCancellation.CancelAfter(RequestTimeout);
        using var response = await s_http
            .GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, requestCancellation.Token)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var stream = await response.Content.ReadAsStreamAsync(requestCancellation.Token)
            .ConfigureAwait(false);
        try
        {
            var baseUri = response.RequestMessage?.RequestUri ?? uri; // follow-down target
            byte[] head = new byte[64 * 1024];
            int count = await stream.ReadAtLeastAsync(head.AsMemory(),
                head.Length, throwOnEndOfStream: false, requestCancellation.Token).ConfigureAwait(false);
            if (count == 0) return (null, baseUri, null);
            if (IsPlaylist(head.AsSpan(0, count)))
                return (await ReadPlaylistTextAsync(stream, head.AsMemory(0, count),
                    requestCancellation.Token).ConfigureAwait(false), baseUri, null);
            return (null, baseUri, await ReadTsHeightAsync(stream, head.AsMemory(0, count), requestCancellation.Token)
                .ConfigureAwait(false));
        }
        finally
        {
            if (stream is not null)
                await stream.DisposeAsync();
        }
    }

    private static async Task<int?> ProbeMasterPlaylistAsync(string text, Uri baseUri,
        int depth, CancellationToken cancellationToken)
    {
        Uri? bestUri = null;
        long bestBandwidth = -1;
        int declaredHeight = 0;

        var lines = UpstreamHlsReader.SplitLines(text);
        for (int i = 0; i < lines.Count - 1; i++)
        {
            if (!lines[i].StartsWith("#EXT-X-STREAM-INF:", StringComparison.Ordinal)
                || lines[i + 1].StartsWith('#'))
                continue;
            var resolution = UpstreamHlsReader.ReadAttribute(lines[i], "RESOLUTION");
            if (resolution is not null)
            {
                // WxH — keep the tallest declared height.
                var parts = resolution.Split('x');
                if (parts.Length == 2 && int.TryParse(parts[1], out int h))
                    declaredHeight = Math.Max(declaredHeight, h);
            }
            var declaredBandwidth = UpstreamHlsReader.ReadAttribute(lines[i], "BANDWIDTH");
            long bandwidth = declaredBandwidth is not null && long.TryParse(declaredBandwidth, out long parsed) ? parsed : 0;
            if (bandwidth > bestBandwidth)
            {
                bestBandwidth = bandwidth;
                bestUri = new Uri(baseUri, lines[i + 1]);
            }
        }

        if (declaredHeight > 0) return declaredHeight;
        return bestUri is null ? null
            : await ProbeAsync(bestUri, depth + 1, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<int?> ProbeMediaPlaylistAsync(string text, Uri baseUri,
        int depth, CancellationToken cancellationToken)
    {
        var playlist = UpstreamHlsReader.ParseMediaPlaylist(text, baseUri);
        // Fragmented, encrypted or empty playlists cannot be sniffed as MPEG-TS.
        if (playlist.HasInitSegment || playlist.Encrypted || playlist.Segments.Count == 0)
            return null;
        // The newest segment of the playlist.
        var segmentUri = playlist.Segments[^1].Uri;
        return await ProbeAsync(segmentUri, depth + 1, cancellationToken).ConfigureAwait(false);
    }

    /// Reads a UTF-8 HLS text document (bounded by <see cref="MaxPlaylistBytes"/>), starting
    /// with the bytes already read.
    private static async Task<string?> ReadPlaylistTextAsync(Stream stream,
        ReadOnlyMemory<byte> head, CancellationToken cancellationToken)
    {
        using var buffer = new MemoryStream();
        buffer.Write(head.Span);
        byte[] chunk = new byte[16 * 1024];
        int read;
        while (buffer.Length < MaxPlaylistBytes
            && (read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
            buffer.Write(chunk, 0, read);
        return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
    }

    /// <summary>
    /// Demuxes the stream until a video PES payload declares a picture height, the stream
    /// ends, or <see cref="MaxTsProbeBytes"/> have been read.
    /// </summary>
    private static async Task<int?> ReadTsHeightAsync(Stream stream,
        ReadOnlyMemory<byte> head, CancellationToken cancellationToken)
    {
        int? height = null;
        var demuxer = new TsDemuxer();
        demuxer.Pes += (elementary, pes) =>
        {
            if (height is null && elementary.IsVideo)
                height = TryReadHeight(elementary.Kind, pes.Payload);
        };
        demuxer.Write(head.Span);

        int total = head.Length;
        byte[] chunk = new byte[64 * 1024];
        while (height is null && total < MaxTsProbeBytes)
        {
            int read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false);
            if (read == 0) { demuxer.Flush(); break; }
            demuxer.Write(chunk.AsSpan(0, read));
            total += read;
        }
        return height;
    }

    /// <summary>One video PES payload → its SPS's declared height, or null when this payload
    /// carries no usable parameter set.</summary>
    private static int? TryReadHeight(StreamKind kind, byte[] payload)
    {
        if (kind == StreamKind.Mpeg2Video) return ReadMpeg2Height(payload);
        foreach (var (at, length) in Hevc.SplitAnnexB(payload))
        {
            var nalUnit = payload.AsSpan(at, length);
            if (nalUnit.Length < 4) continue;
            try
            {
                if (kind == StreamKind.H264 && H264.NalType(nalUnit) == H264.NalSps)
                    return Positive(H264.ParseSpsSize(nalUnit).Height);
                if (kind == StreamKind.Hevc && Hevc.NalType(nalUnit) == Hevc.NalSps)
                    return Positive(Hevc.ParseSps(nalUnit).Height);
            }
            catch (Exception ex) when (ex is InvalidDataException or ArgumentOutOfRangeException)
            {
                // a damaged SPS reads as "no height in this payload" — keep scanning
            }
        }
        return null;
    }

    /// <summary>
    /// The MPEG-2 video rendition: the vertical size from the sequence header (start code 0xB3).
    /// </summary>
    private static int? ReadMpeg2Height(ReadOnlySpan<byte> payload)
    {
        for (int i = 0; i + 6 < payload.Length; i++)
        {
            if (payload[i] == 0 && payload[i + 1] == 0 && payload[i + 2] == 1
                && payload[i + 3] == 0xB3)
                return Positive(((payload[i + 5] & 0xF) << 8) | payload[i + 6]);
        }
        return null;
    }

    private static int? Positive(int value) => value > 0 ? value : null;

    private static bool IsPlaylist(ReadOnlySpan<byte> head)
    {
        string text = Encoding.UTF8.GetString(head[..Math.Min(head.Length, 64)]).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        return text.StartsWith("#EXTM3U", StringComparison.Ordinal);
    }

    /// <summary>
    /// Follows redirects automatically; the overall deadline is applied per request.
    /// </summary>
    private static HttpClient CreateHttpClient()
    {
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            ConnectTimeout = TimeSpan.FromSeconds(15),
        };
        var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("ObsaNo");
        return client;
    }
}

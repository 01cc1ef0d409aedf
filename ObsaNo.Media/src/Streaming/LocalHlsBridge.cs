/*
 * PrepareAsync decides whether a source needs relaying. Non-HTTP sources and playlists come back
 * as they are; a raw stream is sniffed with TsDemuxer until its streams are known. A relayed
 * bridge then runs two loops over one SegmentStore: PumpAsync feeds upstream bytes into the chosen
 * segmenter, and ServeAsync answers the player's playlist and segment requests on a free loopback
 * port. PrepareAsync returns only once a segment exists, so the first playlist the player fetches
 * lists one. Dispose cancels both loops and closes the listener.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using ObsaNo.Media.Streaming.Fmp4;
using ObsaNo.Media.Streaming.Mpeg;

namespace ObsaNo.Media.Streaming;

/// <summary>
/// Local HLS relay for sources a native player cannot open directly.
/// <para>
/// HLS sources are played as they are. A continuous MPEG-TS source is read once, cut into live
/// segments (HEVC remuxed to fMP4, everything else passed through as TS) and served as a live
/// playlist from 127.0.0.1.
/// </para>
/// </summary>
internal sealed class LocalHlsBridge : IDisposable
{
    /// <summary>
    /// This caps the sniff at 2 MiB: if the program map has not named any stream by then, sniffing
    /// stops.
    /// </summary>
    private const int MaxSniffBytes = 2 * 1024 * 1024;
    /// <summary>
    /// This bounds how long PrepareAsync waits for the first cut segment before giving up with a
    /// timeout.
    /// </summary>
    private static readonly TimeSpan FirstSegmentTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// An infinite timeout is used because a continuous stream's body never finishes; a finite
    /// client timeout would break the pump partway through.
    /// </summary>
    private static readonly HttpClient s_http = new() { Timeout = Timeout.InfiniteTimeSpan };

    private readonly SegmentStore _store;
    private readonly ILiveSegmenter _segmenter;
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// With asynchronous continuations, completing this from Feed does not run the rest of
    /// PrepareAsync inline on the pump's thread.
    /// </summary>
    private readonly TaskCompletionSource _firstSegment = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Raised once when the upstream ends or fails.</summary>
    public event Action<string>? Failed;

    public Uri PlaylistUri { get; }

    private LocalHlsBridge(SegmentFormat format)
    {
        _store = new SegmentStore(format);
        _segmenter = format == SegmentFormat.Fmp4 ? new HevcFmp4Segmenter(_store) : new TsPassthroughSegmenter(_store);
        // Binding to port 0 lets the operating system choose a free port. The probe is released at
        // once so that HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        PlaylistUri = new Uri($"http://127.0.0.1:{port}/index.m3u8");
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    /// <summary>The URI to hand the player and, for a relayed source, the bridge serving it.</summary>
    public static async Task<(Uri PlaybackUri, LocalHlsBridge? Bridge)> PrepareAsync(Uri source,
        CancellationToken cancellationToken)
    {
        // A non-HTTP source, or a path ending in .m3u8, goes to the player unchanged, with no
        // bridge.
        if (source.Scheme is not ("http" or "https")
            || source.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
            return (source, null);

        // Reading headers only means the body is streamed rather than buffered; a continuous
        // stream would otherwise never complete.
        var response = await s_http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);

        // Sniff until the program map names the streams.
        var head = new MemoryStream();
        var demuxer = new TsDemuxer();
        byte[] chunk = new byte[64 * 1024];
        // Sniffing stops when the program map names at least one stream, when 2 MiB have been
        // read, or when the stream ends (read returns 0).
        while (demuxer.Streams.Count == 0 && head.Length < MaxSniffBytes)
        {
            int read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false);
            if (read == 0) break;
            // Only the first chunk is checked. A reply that starts with #EXTM3U is a playlist
            // without the .m3u8 extension, so the response is released and the source is played
            // directly.
            if (head.Length == 0 && Encoding.ASCII.GetString(chunk, 0, Math.Min(read, 7)) == "#EXTM3U")
            {
                response.Dispose();
                return (source, null);
            }
            // The sniffed bytes are kept so that PumpAsync can replay them to the segmenter first;
            // without this, the start of the stream would be lost.
            head.Write(chunk, 0, read);
            demuxer.Write(chunk.AsSpan(0, read));
        }

        // Any HEVC stream selects fMP4. Otherwise, including when sniffing ended with no streams
        // found, segments are passed through as TS.
        var format = demuxer.Streams.Any(s => s.Kind == StreamKind.Hevc) ? SegmentFormat.Fmp4 : SegmentFormat.MpegTs;
        var bridge = new LocalHlsBridge(format);
        try
        {
            bridge._listener.Start();
            // Both loops run unawaited; Dispose stops them.
            _ = bridge.ServeAsync();
            _ = bridge.PumpAsync(response, stream, head.ToArray());
            // This throws a TimeoutException after 20 seconds. It also throws the pump's
            // IOException if the upstream ends or fails before the first segment, and the catch
            // below then disposes the bridge.
            await bridge._firstSegment.Task.WaitAsync(FirstSegmentTimeout, cancellationToken).ConfigureAwait(false);
            return (bridge.PlaylistUri, bridge);
        }
        catch
        {
            bridge.Dispose();
            throw;
        }
    }

    private async Task PumpAsync(HttpResponseMessage response, Stream stream, byte[] head)
    {
        // This is the reason reported when the upstream ends normally, with a read of 0.
        string reason = "The stream ended.";
        try
        {
            using (response)
            {
                Feed(head);
                byte[] chunk = new byte[64 * 1024];
                int read;
                while ((read = await stream.ReadAsync(chunk, _cts.Token).ConfigureAwait(false)) > 0)
                    Feed(chunk.AsSpan(0, read));
            }
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
            // Cancellation caused by Dispose ends the pump quietly, without completing the
            // first-segment wait and without raising Failed.
            return;
        }
        catch (Exception ex)
        {
            reason = ex.Message;
        }
        // This has no effect once a segment has already completed the wait; before that, it makes
        // a waiting PrepareAsync throw.
        _firstSegment.TrySetException(new IOException(reason));
        // Failed is raised only while the bridge is not disposed.
        if (!_cts.IsCancellationRequested) Failed?.Invoke(reason);
    }

    private void Feed(ReadOnlySpan<byte> data)
    {
        _segmenter.Write(data);
        // TrySetResult ignores repeat calls, so checking after every chunk completes the wait just
        // once.
        if (_store.SegmentCount > 0) _firstSegment.TrySetResult();
    }

    /// <summary>
    /// Requests are handled one at a time, in the order the listener delivers them.
    /// </summary>
    private async Task ServeAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception) when (_cts.IsCancellationRequested || !_listener.IsListening)
            {
                return;
            }
            // The response is disposed at the end of each pass, including the 404 path whose
            // continue leaves this scope, so every request gets an answer.
            using var response = context.Response;
            // The leading slash is removed, so "/seg12.ts" becomes "seg12.ts".
            var (body, type) = Resolve(context.Request.Url?.AbsolutePath.TrimStart('/') ?? "");
            if (body is null)
            {
                response.StatusCode = 404;
                continue;
            }
            response.ContentType = type;
            // The body length is set before writing, so the reply carries a Content-Length header.
            response.ContentLength64 = body.Length;
            try
            {
                // Write errors are swallowed, so one dropped request does not end the serving
                // loop.
                await response.OutputStream.WriteAsync(body, _cts.Token).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // The player dropped the request.
            }
        }
    }

    private (byte[]? Body, string Type) Resolve(string path)
    {
        if (path == "index.m3u8")
            return (Encoding.UTF8.GetBytes(_store.BuildPlaylist()), "application/vnd.apple.mpegurl");
        // For "init3.mp4", the slice [4..^4] removes "init" and ".mp4", leaving "3".
        if (path.StartsWith("init", StringComparison.Ordinal) && int.TryParse(path[4..^4], out int initId))
            return (_store.GetInitSegment(initId), "video/mp4");
        // For "seg12.m4s", the slice from 3 up to the dot gives "12"; the content type follows the
        // store's format.
        if (path.StartsWith("seg", StringComparison.Ordinal) && int.TryParse(path[3..path.IndexOf('.')], out int sequence))
            return (_store.GetSegment(sequence), _store.Format == SegmentFormat.Fmp4 ? "video/iso.segment" : "video/mp2t");
        // Any other path gets a null body, which the serving loop answers with 404.
        return (null, "");
    }

    public void Dispose()
    {
        // The cancellation flag makes a second Dispose do nothing.
        if (_cts.IsCancellationRequested) return;
        // Cancelling before closing means the exceptions that Close causes in both loops are seen
        // as shutdown, not as failure.
        _cts.Cancel();
        try { _listener.Close(); } catch (ObjectDisposedException) { }
        _cts.Dispose();
    }
}

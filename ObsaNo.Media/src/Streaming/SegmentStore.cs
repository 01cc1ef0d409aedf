/*
 * A segmenter adds init segments and media segments under one lock. The store keeps at most
 * windowSize media segments, dropping the oldest, while init segments are kept by id and never
 * removed. The local server reads segments by number and asks BuildPlaylist for a playlist of the
 * current window. The playlist's sequence numbers and discontinuity count move forward as segments
 * leave the window.
 */
using System.Globalization;
using System.Text;

namespace ObsaNo.Media.Streaming;

/// <summary>
/// Rolling window of the live segments a segmenter has cut, served as an HLS media playlist.
/// Thread-safe: the segmenter adds from the pump, the local server reads from its requests.
/// </summary>
internal sealed class SegmentStore(SegmentFormat format, int windowSize = 6)
{
    private readonly object _gate = new();
    private readonly Dictionary<int, byte[]> _initSegments = new();
    /// <summary>
    /// An InitId below zero marks a segment with no init segment; BuildPlaylist writes no map line
    /// for it.
    /// </summary>
    private readonly List<(int Sequence, byte[] Data, double Duration, bool Discontinuity, int InitId)> _segments = [];
    /// <summary>
    /// Sequence numbers start at 0 and only increase, so a number is never reused after its segment
    /// is dropped.
    /// </summary>
    private int _nextSequence;
    private int _nextInitId;
    /// <summary>
    /// This counts the discontinuities that have left the front of the window.
    /// </summary>
    private int _discontinuitySequence;

    public SegmentFormat Format => format;

    public int SegmentCount { get { lock (_gate) return _segments.Count; } }

    public int AddInitSegment(byte[] data)
    {
        lock (_gate)
        {
            _initSegments[_nextInitId] = data;
            // The id is returned before it is incremented, so the first init segment gets id 0.
            return _nextInitId++;
        }
    }

    public void AddSegment(byte[] data, double duration, bool discontinuity, int initId)
    {
        lock (_gate)
        {
            _segments.Add((_nextSequence++, data, duration, discontinuity, initId));
            while (_segments.Count > windowSize)
            {
                // Segment [1] becomes the new first entry. Its discontinuity mark is not written
                // for the first entry, so it is counted here instead. With a window of 6, adding
                // segment 6 removes segment 0; if segment 1 had a discontinuity, the count goes
                // from 0 to 1.
                if (_segments[1].Discontinuity) _discontinuitySequence++;
                _segments.RemoveAt(0);
            }
        }
    }

    public byte[]? GetSegment(int sequence)
    {
        // An unknown or dropped number matches no entry, so the default tuple yields a null Data
        // value, which becomes a 404.
        lock (_gate) return _segments.FirstOrDefault(s => s.Sequence == sequence).Data;
    }

    public byte[]? GetInitSegment(int initId)
    {
        // An unknown id yields null.
        lock (_gate) return _initSegments.GetValueOrDefault(initId);
    }

    /// <summary>The live media playlist over the current window.</summary>
    public string BuildPlaylist()
    {
        lock (_gate)
        {
            var text = new StringBuilder("#EXTM3U\n");
            string extension = format == SegmentFormat.Fmp4 ? "m4s" : "ts";
            // The target is the longest duration in the window, rounded up: 5.2 seconds gives 6.
            // An empty window uses 2.
            int target = (int)Math.Ceiling(_segments.Count == 0 ? 2 : _segments.Max(s => s.Duration));
            text.Append(CultureInfo.InvariantCulture, $"#EXT-X-VERSION:{(format == SegmentFormat.Fmp4 ? 7 : 3)}\n");
            text.Append(CultureInfo.InvariantCulture, $"#EXT-X-TARGETDURATION:{target}\n");
            // The media sequence is the first number in the window, or the next number to be
            // assigned when the window is empty.
            text.Append(CultureInfo.InvariantCulture, $"#EXT-X-MEDIA-SEQUENCE:{(_segments.Count == 0 ? _nextSequence : _segments[0].Sequence)}\n");
            text.Append(CultureInfo.InvariantCulture, $"#EXT-X-DISCONTINUITY-SEQUENCE:{_discontinuitySequence}\n");
            int initId = -1;
            for (int i = 0; i < _segments.Count; i++)
            {
                var segment = _segments[i];
                if (i > 0 && segment.Discontinuity) text.Append("#EXT-X-DISCONTINUITY\n");
                // A map line is written only when the init id changes: ids 0, 0, 1 give two map
                // lines.
                if (segment.InitId >= 0 && segment.InitId != initId)
                {
                    initId = segment.InitId;
                    text.Append(CultureInfo.InvariantCulture, $"#EXT-X-MAP:URI=\"init{initId}.mp4\"\n");
                }
                // Durations are written with three decimals in invariant culture, so 4.5 becomes
                // 4.500.
                text.Append(CultureInfo.InvariantCulture, $"#EXTINF:{segment.Duration:0.000},\n");
                text.Append(CultureInfo.InvariantCulture, $"seg{segment.Sequence}.{extension}\n");
            }
            return text.ToString();
        }
    }
}

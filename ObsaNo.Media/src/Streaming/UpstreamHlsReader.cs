/*
 * SplitLines and ReadAttribute are the building blocks. ParseMediaPlaylist walks each line once,
 * resolves segment URIs against the playlist's own URI and notes whether any init map or active
 * key appears.
 */
namespace ObsaNo.Media.Streaming;

/// <summary>Reads the parts of an upstream HLS playlist that the resolution probe follows.</summary>
internal static class UpstreamHlsReader
{
    internal sealed record Segment(Uri Uri);

    internal sealed record MediaPlaylist(IReadOnlyList<Segment> Segments, bool HasInitSegment, bool Encrypted);

    /// <summary>Non-empty, trimmed lines of a playlist text.</summary>
    public static IReadOnlyList<string> SplitLines(string text) =>
        text.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    /// <summary>The value of <paramref name="name"/> in a tag's attribute list, unquoted; null if absent.</summary>
    public static string? ReadAttribute(string line, string name)
    {
        // The attribute list starts after the first colon, so a line with no colon has no
        // attributes.
        int colon = line.IndexOf(':');
        if (colon < 0) return null;
        int at = colon + 1;
        while (at < line.Length)
        {
            int equals = line.IndexOf('=', at);
            if (equals < 0) return null;
            string key = line[at..equals].Trim();
            int start = equals + 1, end;
            string value;
            // A quoted value runs to its closing quote, so commas inside it stay: from
            // METHOD=AES-128,URI="k,1", reading URI gives k,1. The search for the next comma then
            // starts after that quote.
            if (start < line.Length && line[start] == '"')
            {
                end = line.IndexOf('"', start + 1);
                // An unclosed quote takes the rest of the line as the value.
                if (end < 0) end = line.Length;
                value = line[(start + 1)..end];
                end = line.IndexOf(',', Math.Min(end, line.Length));
            }
            else
            {
                end = line.IndexOf(',', start);
                value = line[start..(end < 0 ? line.Length : end)];
            }
            if (key == name) return value;
            // When no comma follows, this was the last attribute and the name was not found.
            if (end < 0) return null;
            at = end + 1;
        }
        return null;
    }

    public static MediaPlaylist ParseMediaPlaylist(string text, Uri baseUri)
    {
        var segments = new List<Segment>();
        bool hasInit = false, encrypted = false;
        foreach (var line in SplitLines(text))
        {
            if (line.StartsWith("#EXT-X-MAP:", StringComparison.Ordinal)) hasInit = true;
            else if (line.StartsWith("#EXT-X-KEY:", StringComparison.Ordinal))
                encrypted |= ReadAttribute(line, "METHOD") is { } method && method != "NONE";
            else if (!line.StartsWith('#')) segments.Add(new Segment(new Uri(baseUri, line)));
        }
        return new MediaPlaylist(segments, hasInit, encrypted);
    }
}

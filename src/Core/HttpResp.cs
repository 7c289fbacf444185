/*
 * The two shapes the HTTP server passes around: a parsed request head and a response, either a
 * buffered body or a file region that SendResponseAsync streams from disk.
 */
namespace HiddenPadWin.Core;

public sealed record HttpResp(
    int StatusCode,
    string ContentType,
    byte[] Body,
    Dictionary<string, string>? ExtraHeaders = null,
    bool ForceClose = false)
{
    public string? StreamFilePath { get; init; }
    public long StreamStartOffset { get; init; }
    public long? StreamByteLength { get; init; }
}

/// <summary>Header keys are lowercase; Path has no query, RawTarget keeps it.</summary>
public sealed record ParsedHead(
    string Method,
    string RawTarget,
    string Path,
    Dictionary<string, string> Query,
    string HttpVersion,
    Dictionary<string, string> Headers,
    bool AmbiguousFraming)
{
    public string ContentType => Headers.GetValueOrDefault("content-type", "");
    public bool IsChunked => Headers.GetValueOrDefault("transfer-encoding", "").Contains("chunked", StringComparison.OrdinalIgnoreCase);
    public bool ExpectsContinue => Headers.GetValueOrDefault("expect", "").Equals("100-continue", StringComparison.OrdinalIgnoreCase);

    /// <summary>HTTP/1.1 keeps the connection unless told to close; HTTP/1.0 only when asked.</summary>
    public bool WantsKeepAlive
    {
        get
        {
            var connection = Headers.GetValueOrDefault("connection", "");
            return HttpVersion == "HTTP/1.1"
                ? !connection.Equals("close", StringComparison.OrdinalIgnoreCase)
                : connection.Equals("keep-alive", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>False for ambiguous framing or a Content-Length that is not a non-negative number.</summary>
    public bool TryGetContentLength(out long? contentLength)
    {
        contentLength = null;
        if (AmbiguousFraming) return false;
        if (!Headers.TryGetValue("content-length", out var raw)) return true;
        if (!long.TryParse(raw, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var n)) return false;
        contentLength = n;
        return true;
    }
}

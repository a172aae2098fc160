/*
 * Data shapes for a runtime feed: a schema number, a version, and assets keyed by platform, each
 * with URL, SHA-256 and byte size.
 */
namespace TALRILIX.ClientCore;

public sealed class RuntimeAsset
{
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Bytes { get; set; }
}

public sealed class RuntimeFeed
{
    public int Schema { get; set; }
    public string Version { get; set; } = "";
    public Dictionary<string, RuntimeAsset> Platforms { get; set; } = [];
}

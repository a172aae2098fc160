/*
 * Property bag for an update plan: nonce and creation time, parent and its start value, target,
 * source, expected hash and size, play flag, profile and version.
 */
namespace TALRILIX.ClientCore;

public sealed class UpdatePlan
{
    public string Nonce { get; set; } = "";
    public long CreatedAt { get; set; }
    public int Parent { get; set; }
    public long ParentStarted { get; set; }
    public string Target { get; set; } = "";
    public string Source { get; set; } = "";
    public string Hash { get; set; } = "";
    public long Bytes { get; set; }
    public bool Play { get; set; }
    public string ProfileId { get; set; } = "";
    public string Version { get; set; } = "";
}

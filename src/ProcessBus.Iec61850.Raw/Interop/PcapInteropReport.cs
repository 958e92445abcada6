/*
 * Mutable counters and lists filled by PcapInteropInspector during one scan, holding per-stream
 * wire evidence and per-control-block comparison results.
 */
namespace ProcessBus.Iec61850.Raw.Interop;

public sealed class PcapInteropReport
{
    public long FramesRead { get; set; }
    public long SvFrames { get; set; }
    public long PtpMessages { get; set; }
    public long GooseFrames { get; set; }
    public long RejectedOrUnsupportedFrames { get; set; }
    public List<SvWireEvidence> SvStreams { get; } = [];
    public long CapacityRejectedAsdus { get; set; }
    public List<SclInteropComparison> Comparisons { get; } = [];
    /// <summary>
    /// Distinct PTP source port identities, so one clock with two ports counts twice.
    /// </summary>
    public int PtpSources { get; set; }
    public long MatchedTwoStep { get; set; }
    public long UnmatchedFollowUp { get; set; }
    public string EvidenceLimitations =>
        "A capture cannot show IED subscription, VLAN visibility on another NIC, hardware timing or PTP lock.";
}

public sealed record SvWireEvidence(
    string SvId, int AppId, string DestinationMac, int? VlanId, int? VlanPriority)
{
    /// <summary>
    /// Sample counter of the latest ASDU, used to detect non-consecutive steps.
    /// </summary>
    internal int LastSampleCount;
    /// <summary>
    /// Streams with this svID suffix are left out of SCL comparisons.
    /// </summary>
    public bool IsArstackDiagnosticMirror =>
        SvId.EndsWith("_ARSTACK_MIRROR", StringComparison.OrdinalIgnoreCase);
    public long AsduCount { get; set; }
    public long NonUnitCounterSteps { get; set; }
}

public sealed record SclInteropComparison(
    string ControlBlockReference, string Status, string Explanation);

/*
 * Immutable records carrying each sampled-value control block and its SCL-declared addressing.
 */
namespace ProcessBus.Core.Models.Scl;

public sealed record SclSemanticModel(IReadOnlyList<SclSvStreamModel> SvStreams);

public sealed record SclSvStreamModel(
    string ControlBlockReference, string SvId, int? AppId,
    string? DestinationMac, int? VlanId, int? VlanPriority);

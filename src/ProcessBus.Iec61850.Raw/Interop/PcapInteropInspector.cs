/*
 * Scans a classic PCAP stream, counting GOOSE, PTP and sampled-value Ethernet frames and rejecting
 * the rest. Sampled-value payloads are parsed as BER for each ASDU's svID and sample counter, and
 * grouped per svID, APPID, destination MAC and VLAN. Two-step PTP Syncs are paired with
 * Follow_Ups. Each SCL expectation is then matched by svID against the collected streams.
 */
using System.Text;
using ProcessBus.Core.Models.Scl;

namespace ProcessBus.Iec61850.Raw.Interop;

public sealed class PcapInteropInspector
{
    /// <summary>
    /// Once this many identities exist, ASDUs of new identities are only counted.
    /// </summary>
    private const int MaxIdentities = 1024;

    public PcapInteropReport Inspect(
        Stream stream, IReadOnlyList<SclSvStreamModel> expectations, int maxFrames)
    {
        var header = new byte[24];
        // The magic must be the microsecond or nanosecond PCAP value and the link type must be 1
        // (Ethernet); byte-swapped files fail.
        if (stream.ReadAtLeast(header, header.Length, false) < header.Length ||
            BitConverter.ToUInt32(header) is not (0xA1B2C3D4 or 0xA1B23C4D) ||
            BitConverter.ToUInt32(header, 20) != 1)
        {
            throw new InvalidDataException("Not a classic little-endian Ethernet PCAP.");
        }
        var report = new PcapInteropReport();
        var identities = new Dictionary<(string, int, string, int?), SvWireEvidence>();
        var ptpSources = new HashSet<string>();
        var twoStepSyncs = new HashSet<string>();
        var record = new byte[16];
        // A partial trailing record header still counts as a frame and ends up rejected.
        for (int read; report.FramesRead < maxFrames &&
             (read = stream.ReadAtLeast(record, record.Length, false)) > 0;)
        {
            report.FramesRead++;
            var f = new byte[read < record.Length ? 0 : BitConverter.ToUInt32(record, 8)];
            // Frames under 18 bytes or truncated by the stream keep type 0.
            bool whole = stream.ReadAtLeast(f, f.Length, false) == f.Length && f.Length >= 18,
                tagged = whole && U16(f, 12) == 0x8100;
            // The payload starts after the EtherType, 4 bytes later when the frame is 802.1Q
            // tagged; the VLAN ID is the low 12 bits and the priority the top 3 bits of the tag
            // control field.
            int offset = tagged ? 18 : 14, type = whole ? U16(f, offset - 2) : 0;
            int? vlanId = tagged ? U16(f, 14) & 0xFFF : null, priority = tagged ? f[14] >> 5 : null;
            if (type == 0x88B8)
            {
                report.GooseFrames++;
            }
            else if (type == 0x88F7 && f.Length >= offset + 34)
            {
                report.PtpMessages++;
                // Source port identity (10 bytes) plus sequence ID; its first 20 hex characters
                // identify the sender.
                var key = Convert.ToHexString(f, offset + 20, 12);
                ptpSources.Add(key[..20]);
                // Message type 0 with the two-step flag is a Sync awaiting a type-8 Follow_Up with
                // the same key.
                if ((f[offset] & 0x0F) == 0 && (f[offset + 6] & 0x02) != 0)
                {
                    twoStepSyncs.Add(key);
                }
                else if ((f[offset] & 0x0F) == 8)
                {
                    _ = twoStepSyncs.Remove(key) ? report.MatchedTwoStep++ : report.UnmatchedFollowUp++;
                }
            }
            else if (type == 0x88BA && ReadAsdus(f, offset) is { } asdus)
            {
                report.SvFrames++;
                var mac = BitConverter.ToString(f, 0, 6);
                var appId = U16(f, offset);
                foreach (var (svId, count) in asdus)
                {
                    var identity = (svId, appId, mac, vlanId);
                    if (!identities.TryGetValue(identity, out var sv) && identities.Count == MaxIdentities)
                    {
                        report.CapacityRejectedAsdus++;
                        continue;
                    }
                    if (sv is null)
                    {
                        report.SvStreams.Add(identities[identity] = sv = new(svId, appId, mac, vlanId, priority));
                    }
                    else if (count != sv.LastSampleCount + 1 && count != 0)
                    {
                        sv.NonUnitCounterSteps++;
                    }
                    sv.AsduCount++;
                    sv.LastSampleCount = count;
                }
            }
            else
            {
                report.RejectedOrUnsupportedFrames++;
            }
        }
        report.PtpSources = ptpSources.Count;

        foreach (var expected in expectations)
        {
            var reference = expected.ControlBlockReference;
            // For each same-svID stream, joins its mismatches on the fields the SCL sets; an empty
            // string is a full match. E.g. SCL APPID 4000 against wire 4001 gives "APPID wire=4001
            // SCL=4000".
            var differences = report.SvStreams
                .Where(sv => !sv.IsArstackDiagnosticMirror && sv.SvId == expected.SvId)
                .Select(sv => string.Join("; ",
                    from x in new (string Field, string? Wire, string? Scl)[]
                    {
                        ("APPID", sv.AppId.ToString("X4"), expected.AppId?.ToString("X4")),
                        ("MAC", sv.DestinationMac, expected.DestinationMac),
                        ("VLAN-ID", sv.VlanId?.ToString(), expected.VlanId?.ToString()),
                        ("VLAN-PRIORITY", sv.VlanPriority?.ToString(), expected.VlanPriority?.ToString()),
                    }
                    where x.Scl is not null && !string.Equals(x.Wire, x.Scl, StringComparison.OrdinalIgnoreCase)
                    select $"{x.Field} wire={x.Wire ?? "untagged"} SCL={x.Scl}"))
                .ToList();
            // Any fully matching stream wins; otherwise the first stream's mismatches are
            // reported.
            report.Comparisons.Add(differences.Count == 0
                ? new(reference, "NOT_OBSERVED", "svID not in the capture")
                : differences.Contains("") ? new(reference, "WIRE_FIELDS_MATCH", "wire fields match the SCL")
                : new(reference, "WIRE_FIELDS_DIFFER", differences[0]));
        }
        return report;
    }

    private static int U16(byte[] f, int index) => f[index] << 8 | f[index + 1];

    private static List<(string, int)>? ReadAsdus(byte[] f, int offset)
    {
        // Rejects the whole frame unless the part after the 8-byte APPID, length and reserved
        // header is one 0x60 PDU starting with 0x80 and ending with an 0xA2 ASDU sequence.
        if (f.Length < offset + 8 ||
            Fields(f, offset + 8, Math.Min(f.Length, offset + U16(f, offset + 2)))
                is not [(0x60, var pduStart, var pduEnd)] ||
            Fields(f, pduStart, pduEnd) is not [(0x80, _, _), .., (0xA2, var start, var end)] ||
            Fields(f, start, end) is not { Count: > 0 } sequence)
        {
            return null;
        }
        List<(string, int)> asdus = [];
        foreach (var asdu in sequence)
        {
            // Each ASDU needs an 0x80 svID and a 2-byte 0x82 count; FirstOrDefault's zero tag
            // fails the pattern.
            if (asdu.Tag != 0x30 || Fields(f, asdu.Start, asdu.End) is not { } fields ||
                fields.FirstOrDefault(x => x.Tag == 0x80) is not (0x80, var idStart, var idEnd) ||
                fields.FirstOrDefault(x => x.Tag == 0x82 && x.End - x.Start == 2) is not (0x82, var countStart, _))
            {
                return null;
            }
            asdus.Add((Encoding.UTF8.GetString(f, idStart, idEnd - idStart), U16(f, countStart)));
        }
        return asdus;
    }

    // The BER fields from start to end, lengths short or 0x81/0x82; null when one overruns.
    private static List<(int Tag, int Start, int End)>? Fields(byte[] f, int start, int end)
    {
        List<(int Tag, int Start, int End)> fields = [];
        for (int position = start; position < end;)
        {
            // E.g. 80 01 05 gives length 1 and the field (0x80, 2, 3); long-form length bytes past
            // end set length to end, so the overrun check rejects it.
            int value = position + 2, first = value > end ? 0x80 : f[position + 1],
                count = first is 0x81 or 0x82 ? first - 0x80 : 0,
                length = count == 0 ? first : value + count > end ? end : count == 1 ? f[value] : U16(f, value);
            if (first is 0x80 or > 0x82 || (value += count) + length > end)
            {
                return null;
            }
            fields.Add((f[position], value, position = value + length));
        }
        return fields;
    }
}

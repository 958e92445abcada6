/*
 * Screens a packet capture offline: it optionally loads expected SV control blocks from an SCL
 * file, feeds the PCAP stream and those expectations to PcapInteropInspector, prints frame counts,
 * replay cost, per-stream SV evidence, SCL comparisons and PTP totals, and can save the whole
 * report as indented JSON. Run reads every option through Option. It returns 2 for usage, input or
 * read errors, 3 when any comparison status is not WIRE_FIELDS_MATCH, and 0 otherwise.
 */
using System.Text.Json;
using ProcessBus.Iec61850.Raw.Interop;
using ProcessBus.Core.Models.Scl;
using ProcessBus.Core.Services.Scl;

internal class Program
{
    // ── Entry point ───────────────────────────────────────────────
    private static int Main(string[] args) => Run(args);

    private static int Run(string[] args)
    {
        // A bare invocation prints usage but still counts as a usage error, so it exits with 2. An
        // explicit --help exits with 0.
        if (args.Length == 0 || args.Contains("--help", StringComparer.OrdinalIgnoreCase))
        {
            Console.WriteLine(
                """
                DigSubAnalyzer / Process Bus Insight — offline interop screening
                Usage: dotnet run --project tools/ProcessBus.InteropCli -- --pcap capture.pcap [--scl project.scd] [--json report.json] [--max-frames 15000000]
                Output is wire-observation screening only. NEVER proof of IED subscription,
                canonical VLAN visibility on another NIC, hardware timing or PTP lock.
                Supports classic Ethernet PCAP; data never leaves the local computer.
                """);
            return args.Length == 0 ? 2 : 0;
        }

        var pcap = Option(args, "--pcap");
        if (string.IsNullOrWhiteSpace(pcap))
        {
            Console.Error.WriteLine(
                "ERROR: --pcap is required.");
            return 2;
        }
        // The default cap is used when --max-frames is absent. A non-numeric value, zero or a
        // negative value is rejected, so "--max-frames abc" and "--max-frames 0" both exit with 2.
        int maxFrames = 1_000_000;
        var maxText = Option(args, "--max-frames");
        if (maxText is not null &&
            (!int.TryParse(maxText, out maxFrames) || maxFrames <= 0))
        {
            Console.Error.WriteLine(
                "ERROR: --max-frames must be a positive integer.");
            return 2;
        }

        try
        {
            // Without --scl the inspector receives an empty expectation list.
            IReadOnlyList<SclSvStreamModel> expectations = [];
            var sclPath = Option(args, "--scl");
            if (sclPath is not null)
            {
                expectations = new SclSemanticParser()
                    .Load(sclPath).SvStreams;
                Console.WriteLine(
                    $"SCL expectations: {expectations.Count} SV control blocks");
            }

            using var stream = File.OpenRead(pcap);
            var process = System.Diagnostics.Process
                .GetCurrentProcess();
            // CPU time is read for the whole process, and allocation uses the precise total. Both
            // are baselines taken just before Inspect, so the differences below cover the replay
            // plus any other threads running at the same time.
            var cpuBefore = process.TotalProcessorTime;
            var memoryBefore = GC.GetTotalAllocatedBytes(
                precise: true);
            var timer = System.Diagnostics.Stopwatch.StartNew();
            var report = new PcapInteropInspector()
                .Inspect(stream, expectations, maxFrames);
            timer.Stop();
            var cpuUsed = process.TotalProcessorTime
                - cpuBefore;
            var memoryUsed = GC.GetTotalAllocatedBytes(
                precise: true) - memoryBefore;
            // The 0.001 s floor prevents division by zero. For example, 500 frames timed at 0 s
            // report 500,000 frames/s.
            var rate = report.FramesRead
                / Math.Max(0.001, timer.Elapsed.TotalSeconds);
            // Integer division, with a floor of one frame. An empty capture therefore reports its
            // total allocation instead of failing.
            var bytesPerFrame = memoryUsed
                / Math.Max(1L, report.FramesRead);
            Console.WriteLine(
                $"Capture: {report.FramesRead} frames | " +
                $"{report.SvFrames} SV | {report.PtpMessages} PTP | " +
                $"{report.GooseFrames} GOOSE | {report.RejectedOrUnsupportedFrames} rejected/unsupported");
            Console.WriteLine(
                $"Local replay screening: {rate:0} frames/s, " +
                $"CPU {cpuUsed.TotalSeconds:0.##} s, " +
                $"allocated {bytesPerFrame:0} bytes/frame " +
                "(not live NIC benchmark)");
            Console.WriteLine(
                $"SV identities: {report.SvStreams.Count} | " +
                $"capacity-rejected ASDUs: {report.CapacityRejectedAsdus}");

            foreach (SvWireEvidence sv in report.SvStreams)
            {
                // Streams the inspector flags as diagnostic mirrors are labelled apart so they are
                // not read as real publisher traffic.
                var label =
                    sv.IsArstackDiagnosticMirror
                    ? "DIAGNOSTIC MIRROR" : "OBSERVED SV";
                Console.WriteLine(
                    $"  [{label}] {sv.SvId} " +
                    $"APPID=0x{sv.AppId:X4} " +
                    $"MAC={sv.DestinationMac} " +
                    $"VLAN={sv.VlanId?.ToString() ?? "untagged"} " +
                    $"PCP={sv.VlanPriority?.ToString() ?? "-"} " +
                    $"ASDUs={sv.AsduCount}, " +
                    $"discontinuities={sv.NonUnitCounterSteps}");
            }

            foreach (
                SclInteropComparison c
                in report.Comparisons)
            {
                Console.WriteLine(
                    $"  [{c.Status}] {c.ControlBlockReference}: " +
                    $"{c.Explanation}");
            }

            Console.WriteLine(
                $"PTP: {report.PtpSources} source(s), " +
                $"matched two-step={report.MatchedTwoStep}, " +
                $"unmatched Follow_Up={report.UnmatchedFollowUp}");

            Console.WriteLine(
                "LIMITATION: " + report.EvidenceLimitations);

            var jsonOut = Option(args, "--json");
            if (jsonOut is not null)
            {
                // The full report object is serialized, so the JSON holds more than the console
                // summary, including MAC and IED identities.
                var json = JsonSerializer.Serialize(report,
                    new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(jsonOut, json);
                Console.WriteLine(
                    "Local report saved. Inspect before sharing; may contain MAC/IED identities.");
            }

            // A capture with no frames, or one where every frame was rejected or unsupported,
            // yields 2. Otherwise any comparison that is not WIRE_FIELDS_MATCH yields 3, and the
            // remaining cases yield 0.
            return report.FramesRead == 0 ||
                   report.RejectedOrUnsupportedFrames == report.FramesRead
                ? 2 : report.Comparisons.Any(x =>
                       x.Status != "WIRE_FIELDS_MATCH") ? 3 : 0;
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException
                      or UnauthorizedAccessException
                      or ArgumentException or System.Xml.XmlException)
        {
            // Only file, data-format, permission, argument and XML failures are reported this way.
            // Any other exception propagates out of Main.
            Console.Error.WriteLine("ERROR: " + exception.Message);
            return 2;
        }
    }

    // ── Arg helper ────────────────────────────────────────────────
    internal static string? Option(
        string[] arguments, string name)
    {
        // The loop stops one short of the end, so a flag given as the last argument has no value
        // and yields null. Matching ignores case, the first occurrence wins, and the next token is
        // returned even if it is another flag.
        for (int index = 0;
            index < arguments.Length - 1; index++)
        {
            if (string.Equals(arguments[index], name,
                StringComparison.OrdinalIgnoreCase))
            {
                return arguments[index + 1];
            }
        }
        return null;
    }
}

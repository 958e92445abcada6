/*
 * Reads an SCL XML file into one stream model per SampledValueControl, joining it to the SMV
 * address element that names the same IED, logical device instance and control block. A missing
 * SMV or address entry gives null fields.
 */
using System.Globalization;
using System.Xml.Linq;
using ProcessBus.Core.Models.Scl;

namespace ProcessBus.Core.Services.Scl;

public sealed class SclSemanticParser
{
    public SclSemanticModel Load(string path)
    {
        var elements = XDocument.Load(path).Descendants().ToLookup(e => e.Name.LocalName);
        var streams = new List<SclSvStreamModel>();
        foreach (var control in elements["SampledValueControl"])
        {
            // The control must sit two levels below its logical device, and First throws when no
            // IED ancestor exists.
            var device = control.Parent!.Parent!;
            string? ied = device.Ancestors().First(e => e.Name.LocalName == "IED").Attribute("name")?.Value,
                inst = device.Attribute("inst")?.Value, name = control.Attribute("name")?.Value;
            var address = elements["SMV"].FirstOrDefault(smv => smv.Parent!.Attribute("iedName")?.Value == ied &&
                smv.Attribute("ldInst")?.Value == inst && smv.Attribute("cbName")?.Value == name);
            // Field takes the first address child with this type; Number parses it as hex, so
            // APPID "4000" gives 16384, while missing text gives null.
            string? Field(string type) => address?.Descendants()
                .FirstOrDefault(p => p.Attribute("type")?.Value == type)?.Value.Trim();
            // VLAN-PRIORITY (0-7) reads the same in hex.
            int? Number(string type) => int.TryParse(Field(type), NumberStyles.HexNumber, null, out var value) ? value : null;
            streams.Add(new($"{ied}{inst}/LLN0.{name}", control.Attribute("smvID")?.Value ?? "",
                Number("APPID"), Field("MAC-Address"),
                Number("VLAN-ID"), Number("VLAN-PRIORITY")));
        }
        return new(streams);
    }
}

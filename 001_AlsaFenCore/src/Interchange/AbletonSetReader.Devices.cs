/*
 * Provides the XML value readers shared by every part of the reader, plus the device and plug-in
 * helpers that ReadChain calls. Num, Bool and Str follow a slash-separated element path and read
 * one attribute, giving a fallback or null when a step or the value is missing. ResolvePlugin
 * matches a plug-in element against the installed list and packs its saved state, recording a
 * warning whenever it gives up. DeviceTargets collects the map from pointee id to engine parameter
 * that ReadMixerAutomation uses to build device automation lanes.
 */
namespace AlsaFen.Core.Interchange;

using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using AlsaFen.Core.Model;
using AlsaFen.Core.Plugins;

public static partial class AbletonSetReader
{
    private sealed partial class Reader
    {
        private static double Num(XElement? e, string path, double fallback = 0, string attribute = "Value")
        {
            XElement? node = path.Length == 0
                ? e
                : path.Split('/').Aggregate(e, (x, n) => x?.Element(n));
            return node?.Attribute(attribute)?.Value is { } raw &&
                   double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) &&
                   double.IsFinite(v)
                ? v
                : fallback;
        }

        /// <summary>
        /// As with Num, an empty path reads e's own Value attribute; sends-pre flags and warp
        /// markers use this.
        /// </summary>
        private static bool Bool(XElement? e, string path, bool fallback = false)
        {
            // "true"/"false" only — Live's string booleans; anything else keeps the fallback
            XElement? node = path.Length == 0
                ? e
                : path.Split('/').Aggregate(e, (x, n) => x?.Element(n));
            return node?.Attribute("Value")?.Value switch
            {
                "true" => true,
                "false" => false,
                _ => fallback,
            };
        }

        /// <summary>
        /// Any missing element along the path, or a missing Value attribute, gives null.
        /// </summary>
        private static string? Str(XElement? e, string path) =>
            path.Split('/').Aggregate(e, (x, n) => x?.Element(n))?.Attribute("Value")?.Value;

        #region devices

        /// <summary>
        /// Keys are pointee ids compared ordinally.
        /// </summary>
        private sealed class DeviceTargets
            : Dictionary<string, (AutomationTarget Target, Func<double, double> FromLive)>
        {
            public DeviceTargets()
                : base(StringComparer.Ordinal) { }

            /// <summary>
            /// Device id 0 marks the track's instrument and 1 or more mark effects, matching how
            /// ReadChain numbers them. The indexer lets a later mapping of the same pointee replace
            /// an earlier one.
            /// </summary>
            public void Add(LiveDevices.Targets mapped, ulong deviceId)
            {
                foreach ((string pointee, (string parameter, Func<double, double> fromLive)) in mapped)
                {
                    this[pointee] = (AutomationTarget.Device(deviceId, parameter), fromLive);
                }
            }
        }

        /// <summary>A plug-in matched against what is installed.</summary>
        private sealed record ResolvedPlugin(string TypeId, string Name, byte[]? State, bool? Instrument);

        #endregion

        #region plug-ins

        /// <summary>
        /// Restores a plug-in by its installed identity — VST3 by uid, Audio Unit by
        /// type/subtype/manufacturer — so Live's state bytes load into the right plugin on
        /// this machine; a VST2 plug-in gets an installed stand-in without its settings;
        /// unmatched or unknown formats are left out with a warning.
        /// </summary>
        private ResolvedPlugin? ResolvePlugin(XElement d, string trackName)
        {
            // VST3 is tried first, then Audio Unit, then VST2. Each is looked up as the first
            // matching descendant of the device element.
            XElement? vst3 = d.Descendants("Vst3PluginInfo").FirstOrDefault();
            if (vst3 is not null)
            {
                string name = Str(vst3, "Name") ?? "VST3 plug-in";
                // Each of the four uid fields is cast through long to uint and written as 8
                // uppercase hex digits, giving 32 characters. A field of -1 becomes FFFFFFFF. The
                // match against installed ids ignores case.
                string id = string.Concat(
                    Enumerable.Range(0, 4)
                        .Select(i => ((uint)(long)Num(vst3, $"Uid/Fields.{i}")).ToString("X8", CultureInfo.InvariantCulture)));
                PluginInfo? known =
                    _installed.FirstOrDefault(
                        p => p.Format == "vst3" && string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
                if (known is null)
                {
                    _warnings.Add(
                        $"{trackName}: VST3 plug-in “{name}” is not installed (or not scanned) — left out.");
                    return null;
                }

                XElement? preset = vst3.Element("Preset")?.Element("Vst3Preset");
                byte[] state = Hex(preset?.Element("ProcessorState"));
                byte[]? full = null;
                // With no processor state, State stays null and the plug-in gets no saved
                // settings.
                if (state.Length != 0)
                {
                    // Framed: magic, processor length, processor bytes, then the controller
                    // bytes (the rest).
                    full = new byte[8 + state.Length + Hex(preset?.Element("ControllerState")).Length];
                    "ND3S"u8.CopyTo(full);
                    // The processor length is written little-endian whatever the host's byte
                    // order. The reverse below corrects big-endian hosts. For example, a 10-byte
                    // processor state and 4-byte controller state give 22 bytes, with bytes 4–7
                    // equal to 0A 00 00 00.
                    BitConverter.TryWriteBytes(full.AsSpan(4, 4), (uint)state.Length);
                    if (!BitConverter.IsLittleEndian)
                    {
                        full.AsSpan(4, 4).Reverse();
                    }

                    state.CopyTo(full, 8);
                    Hex(preset?.Element("ControllerState")).CopyTo(full, 8 + state.Length);
                }

                // DeviceType 1 marks an instrument and 2 an effect. Any other value falls back to
                // what the installed entry says.
                return new ResolvedPlugin(
                    known.TypeId,
                    known.Name,
                    full,
                    (int)Num(vst3, "DeviceType") switch { 1 => true, 2 => false, _ => known.Instrument });
            }

            XElement? au = d.Descendants("AuPluginInfo").FirstOrDefault();
            if (au is not null)
            {
                string name = Str(au, "Name") ?? "Audio Unit";
                // The id is "type/subtype/manufacturer", each part four characters from Encoding4.
                // It is compared ordinally, so case matters here, unlike the VST3 match.
                string Component(string path) => Encoding4((uint)(long)Num(au, path));
                string id = $"{Component("ComponentType")}/{Component("ComponentSubType")}/{Component("ComponentManufacturer")}";
                PluginInfo? component =
                    _installed.FirstOrDefault(p => p.Format == "au" && p.Id == id);
                if (component is null)
                {
                    _warnings.Add(
                        $"{trackName}: Audio Unit “{name}” is not installed (or not scanned) — left out.");
                    return null;
                }

                // The hex of the first Buffer descendant is the state; an empty buffer gives null.
                byte[] state = Hex(au.Descendants("Buffer").FirstOrDefault());
                return new ResolvedPlugin(component.TypeId, component.Name, state.Length == 0 ? null : state, component.Instrument);
            }

            XElement? vst = d.Descendants("VstPluginInfo").FirstOrDefault();
            if (vst is null)
            {
                _warnings.Add(
                    $"{trackName}: {DeviceLabel(d)} — unknown plug-in format, left out.");
                return null;
            }

            // VST2 settings are not carried over: a VST3 with the id derived from the VST2
            // id and name stands in, else an installed plug-in of that name in another format.
            string vstName = Str(vst, "PlugName") ?? "VST plug-in";
            // The key bytes are "VST", the four id characters, and up to 9 lowercased name
            // characters, zero-padded to 16 bytes. A name "synth" gives 3 + 4 + 5 = 12 bytes
            // followed by 4 zeros. The hex text is then compared with installed VST3 ids, ignoring
            // case.
            string vstId = Encoding4((uint)(long)Num(vst, "UniqueId"));
            string slug = new string([.. vstName.ToLowerInvariant().Take(9)]);
            var idKey = new byte[16]; // "VST" + 4-char id + slugged name, zero-padded
            Encoding.Latin1.GetBytes("VST" + vstId + slug).AsSpan(0, Math.Min(16, 7 + slug.Length)).CopyTo(idKey);
            string idKeyText = Convert.ToHexString(idKey);
            PluginInfo? stand =
                _installed.FirstOrDefault(
                    p => p.Format == "vst3"
                         && string.Equals(p.Id, idKeyText, StringComparison.OrdinalIgnoreCase))
                ?? _installed.FirstOrDefault(
                    p => p.Format is "vst3" or "au" or "clap"
                         && string.Equals(p.Name, vstName, StringComparison.OrdinalIgnoreCase));
            // VST2 instruments are marked by the preset category or the flags; either, or the
            // installed stand-in, makes it an instrument.
            bool viaInstrument =
                (int)Num(vst, "Preset/VstPreset/Category", Num(vst, "Category")) == 2
                || ((long)Num(vst, "Flags") & 0x100) != 0;
            // The instrument flag is worked out before this check, but it is only used when a
            // replacement was found.
            if (stand is null)
            {
                _warnings.Add(
                    $"{trackName}: VST2 plug-in “{vstName}” — no VST3/AU/CLAP version installed; left out.");
                return null;
            }

            // Even a successful match is reported, because the VST2 settings are dropped.
            _warnings.Add(
                $"{trackName}: VST2 “{vstName}” → {stand.Format.ToUpperInvariant()} “{stand.Name}” with default settings (VST2 settings cannot be carried over).");
            return new ResolvedPlugin(stand.TypeId, stand.Name, null, viaInstrument || stand.Instrument);
        }

        /// <summary>A 4-byte big-endian XML value as its four ASCII characters (Ableton's component ids).</summary>
        private static string Encoding4(uint value) => new(
        [
            (char)((value >> 24) & 0xFF), (char)((value >> 16) & 0xFF), (char)((value >> 8) & 0xFF),
            (char)(value & 0xFF),
        ]);

        /// <summary>The hex text of an XML element, decoded best-effort (empty on anything off).</summary>
        private static byte[] Hex(XElement? element)
        {
            // A missing element and an unusable value both give an empty array. Callers treat an
            // empty array as "no state".
            if (element is null)
            {
                return [];
            }

            // Whitespace and any other non-hex characters are removed first. "0A 1" becomes "0A1".
            string text = new string([.. (element.Value ?? "").Where(Uri.IsHexDigit)]);
            if (text.Length < 2)
            {
                return [];
            }

            // An odd trailing digit is dropped, so "0A1" decodes to the single byte 0x0A.
            try { return Convert.FromHexString(text.Length % 2 == 0 ? text : text[..^1]); }
            catch (FormatException) { return []; }
        }

        /// <summary>Whether a set device is an instrument (seeds the track type).</summary>
        private static bool IsInstrument(XElement d) =>
            d.Name.LocalName switch
            {
                "Operator" or "Electric" or "DrumCell" or "UltraAnalog" or "DrumSampler" or "InstrumentVector" or "Drift" or
                    "InstrumentMeld"
                    or
                    "Collision" or "LoungeLizard" or "StringStudio" or "InstrumentImpulse" or "InstrumentGroupDevice" or
                    "MxDeviceInstrument" or "Tension" => true,
                "PluginDevice" => d.Descendants("VstPluginInfo").Any(v =>
                    Num(v, "Preset/VstPreset/Category", Num(v, "Category")) == 2 ||
                    ((long)Num(v, "Flags") & 0x100) != 0)
                    || d.Descendants("Vst3PluginInfo").Any(v => Num(v, "DeviceType") == 1),
                "AuPluginDevice" => d.Descendants("AuPluginInfo").Any(a => (uint)(long)Num(a, "ComponentType") == 0x61756D75), // 'aumu'

                _ => false,
            };

        /// <summary>A human label for a device, for warnings ("Auto Filter" instead of "AutoFilter2").</summary>
        public static string DeviceLabel(XElement d)
        {
            // The label prefers the first PlugName or Name element whose parent is a plug-in info
            // element.
            string? plugName =
                d.Descendants()
                    .FirstOrDefault(
                        x => x.Name.LocalName is "PlugName" or "Name" && x.Parent?.Name.LocalName is
                            "VstPluginInfo" or "Vst3PluginInfo" or "AuPluginInfo")
                    ?.Attribute("Value")?.Value;
            if (plugName is { Length: > 0 })
            {
                return $"plug-in “{plugName}”";
            }

            string? user = Str(d, "UserName");
            // Unlisted device kinds fall back to the element name itself.
            string kind = d.Name.LocalName switch
            {
                "OriginalSimpler" => "Simpler",
                "MultiSampler" => "Sampler",
                "DrumGroupDevice" => "Drum Rack",
                "Eq8" => "EQ Eight",
                "Compressor2" => "Compressor",
                "GlueCompressor" => "Glue Compressor",
                "AutoFilter2" or "AutoFilter" => "Auto Filter",
                "Delay" => "Delay",
                "Reverb" => "Reverb",
                "StereoGain" => "Utility",
                "Limiter" => "Limiter",
                "Saturator" => "Saturator",
                "InstrumentVector" => "Wavetable",
                "UltraAnalog" => "Analog",
                "AudioEffectGroupDevice" => "Audio Effect Rack",
                "InstrumentGroupDevice" => "Instrument Rack",
                "MidiEffectGroupDevice" => "MIDI Effect Rack",
                "MxDeviceAudioEffect" or "MxDeviceInstrument" or "MxDeviceMidiEffect" => "Max for Live device",
                "Chorus2" => "Chorus-Ensemble",
                "Redux2" => "Redux",
                "PingPongDelay" => "Ping Pong Delay",
                "FilterEQ3" => "EQ Three",
                "MultibandDynamics" => "Multiband Dynamics",
                _ => d.Name.LocalName,
            };
            // A user-given device name is added in quotes after the kind, for example Compressor
            // “Bus”.
            return user is { Length: > 0 } ? $"{kind} “{user}”" : kind;
        }

        #endregion
    }
}

/*
 * Cleans up the rack layout of a device list and works out the per-device engine settings that
 * racks imply. Normalize runs several passes in a fixed order: it rebuilds each rack as a
 * contiguous span of devices and tidies its chains and macro names, then drops parent links that
 * do not nest, then drops racks that overlap without nesting, and finally checks nesting depth.
 * ApplyProcessing then uses normalized racks to stamp bypass, chain routing and MIDI zones onto
 * copies of the devices. The result is cached per pair of list instances. Each step hands back its
 * input instance when nothing changed, so callers can detect "no change" by reference.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;

namespace AlsaFen.Core.Model
{
    public static class DeviceRacks
    {
        public static ImmutableList<DeviceRackModel> Normalize(
            ImmutableList<DeviceRackModel> racks,
            ImmutableList<DeviceModel> devices,
            bool instrument)
        {
            if (racks.Count == 0)
            {
                return racks;
            }

            // Position 0 stands for the instrument slot ahead of the devices. Device ids must be
            // distinct and must not be 0 when instrument is true, because ToDictionary throws on a
            // repeated key.
            ulong[] ordered = instrument ? [0] : [];
            ordered = [.. ordered, .. devices.Select(d => d.Id)];
            var positions = ordered.Select((id, i) => (id, i)).ToDictionary(x => x.id, x => x.i);
            var added = new HashSet<ulong>();
            var result = ImmutableList.CreateBuilder<DeviceRackModel>();
            // Walks the child's parent links through the racks built so far and reports whether
            // the given parent is reached. The seen set stops the walk on a loop of links.
            bool Descends(DeviceRackModel child, ulong parent)
            {
                var seen = new HashSet<ulong>();
                var current = child;
                while (current.ParentRackId is ulong id && seen.Add(id))
                {
                    if (id == parent)
                    {
                        return true;
                    }

                    current = result.FirstOrDefault(r => r.Id == id);
                    if (current == null)
                    {
                        break;
                    }
                }

                return false;
            }
            foreach (var rack in racks)
            {
                if (rack.Id == 0)
                {
                    continue;
                }
                // Only a rack whose own id names a device of type "macros" survives. Repeated ids
                // keep their first entry.
                if (devices.Find(d => d.Id == rack.Id)?.Type != "macros")
                {
                    continue;
                }
                if (!added.Add(rack.Id))
                {
                    continue;
                }

                // The rack's own id is always in positions because its device was just found, so
                // indexes is never empty. For example, with ordered [0,5,7,9,11], rack 7 and
                // Devices [11], the indexes are 2 and 4 and the span is [7,9,11].
                var ids = rack.Devices.Append(rack.Id).Distinct().Where(positions.ContainsKey).ToArray();
                var indexes = ids.Select(id => positions[id]).ToArray();
                var covered = ordered.Skip(indexes.Min()).Take(indexes.Max() - indexes.Min() + 1).ToImmutableList();
                var name = string.IsNullOrWhiteSpace(rack.Name)
                    ? covered.Contains(0) ? "Instrument Rack" : "Effect Rack"
                    : rack.Name.Trim();
                var instrumentPresentation = rack.InstrumentRack
                    || covered.Contains(0)
                    || devices.Any(d => covered.Contains(d.Id) && d.Source != null);
                var chains = NormalizeChains(rack, covered, devices);
                var macroNames = NormalizeMacroNames(rack.MacroNames);
                // The existing rack instance is reused only when every normalized field matches.
                // The two normalizers return their input instance when nothing changed, so
                // reference checks are enough for those fields.
                result.Add(rack.Devices.SequenceEqual(covered) && rack.Name == name && ReferenceEquals(chains, rack.Chains) && rack.InstrumentRack == instrumentPresentation && ReferenceEquals(macroNames, rack.MacroNames)
                    ? rack
                    : rack with { Devices = covered, Name = name, Chains = chains, InstrumentRack = instrumentPresentation, MacroNames = macroNames });
            }

            // A parent link survives only when the parent strictly contains all of this rack's
            // devices and does not have its own id among them. If the parent is parallel, one of
            // its chains must also hold all of those devices without being one of them. Because
            // the device count strictly grows at each surviving link, links can no longer form a
            // loop.
            for (var index = 0; index < result.Count; index++)
            {
                var scope = result[index];
                var parent = result.FirstOrDefault(p => p.Id == scope.ParentRackId);
                if (scope.ParentRackId != null)
                {
                    var lineage = parent != null && (!parent.IsParallel || parent.Chains.Any(c => !scope.Devices.Contains(c.Id) && scope.Devices.All(c.Devices.Contains)));
                    var ancestor = lineage && parent!.Devices.Count > scope.Devices.Count && scope.Devices.All(parent.Devices.Contains) && !scope.Devices.Contains(parent.Id);
                    if (!ancestor)
                    {
                        result[index] = scope with { ParentRackId = null };
                    }
                }
            }

            var kept = new List<DeviceRackModel>();
            foreach (var scope in result)
            {
                // The first rack in order wins. A later rack that shares any device with a kept
                // rack is dropped unless one of the two descends from the other.
                if (!kept.Any(k => scope.Devices.Any(k.Devices.Contains) && !Descends(scope, k.Id) && !Descends(k, scope.Id)))
                {
                    kept.Add(scope);
                }
            }

            // Links to racks dropped in the overlap pass are cleared.
            var nested = kept.Select(r => r.ParentRackId is not ulong parentRackId || kept.Any(p => p.Id == parentRackId) ? r : r with { ParentRackId = null }).ToImmutableList();
            foreach (var scope in nested)
            {
                var depth = 0;
                var current = scope;
                while (current.ParentRackId is ulong parentId && nested.Find(p => p.Id == parentId) is DeviceRackModel parent)
                {
                    depth++;
                    // Throws as soon as any rack has 16 ancestors. The loop always ends because
                    // the earlier pass removed loops.
                    if (depth >= 16)
                    {
                        throw new ArgumentException("Rack nesting is limited to 16 levels.");
                    }
                    current = parent;
                }
            }

            return nested.SequenceEqual(racks) ? racks : nested;
        }

        /// <summary>
        /// Returns null unless there are exactly 8 names. Each name is trimmed and capped at 24
        /// characters, then trimmed again, and a null entry becomes "". The list is copied on the
        /// first change only, so for example "  Cutoff " becomes "Cutoff" while an untouched list
        /// comes back as the same instance.
        /// </summary>
        public static ImmutableList<string>? NormalizeMacroNames(ImmutableList<string>? names)
        {
            if (names == null || names.Count != 8)
            {
                return null;
            }

            ImmutableList<string>.Builder? result = null;
            for (var index = 0; index < names.Count; index++)
            {
                var name = names[index] ?? "";
                var trimmed = name.Trim();
                if (trimmed.Length > 24)
                {
                    trimmed = trimmed[..24].TrimEnd();
                }

                if (trimmed != name || names[index] == null)
                {
                    result ??= names.ToBuilder();
                    result[index] = trimmed;
                }
            }

            return result?.ToImmutable() ?? names;
        }

        /// <summary>
        /// Builds at most 16 chains for a rack. Each chain is headed by a distinct "utility" device
        /// inside the span and holds devices in span order. Each device goes to the first chain
        /// that lists it. The rack's own device is pre-marked as used, so it never joins a chain.
        /// </summary>
        private static ImmutableList<RackChainModel> NormalizeChains(
            DeviceRackModel rack,
            ImmutableList<ulong> covered,
            ImmutableList<DeviceModel> devices)
        {
            if (rack.Chains == null)
            {
                return [];
            }

            if (rack.Chains.Count == 0)
            {
                return rack.Chains;
            }

            // A non-instrument span that contains a MIDI-effect built-in and no device with a
            // Source gets no chains.
            if (!rack.IsInstrument && !devices.Any(d => covered.Contains(d.Id) && d.Source != null) && devices.Any(d => covered.Contains(d.Id) && DeviceTypes.FindBuiltIn(d.Type)?.Category == DeviceCategory.MidiEffect))
            {
                return [];
            }

            var mixers = new HashSet<ulong>();
            var used = new HashSet<ulong> { rack.Id };
            var chains = rack.Chains.Where(c => c != null && c.Devices != null && c.Id != rack.Id && covered.Contains(c.Id)
                && devices.Find(d => d.Id == c.Id)?.Type == "utility" && mixers.Add(c.Id)).Take(16).ToArray();
            if (chains.Length == 0)
            {
                return [];
            }
            var result = ImmutableList.CreateBuilder<RackChainModel>();
            foreach (var chain in chains)
            {
                // Zones are validated before any result is built, so a failure leaves nothing
                // half-made.
                chain.MidiZone?.Validate();
                var chainDevices = covered.Where(id => id == chain.Id || (!mixers.Contains(id) && chain.Devices.Contains(id))).Where(used.Add).ToImmutableList();
                // Unnamed chains are numbered by their position among the kept chains, starting at
                // "Chain 1".
                var chainName = string.IsNullOrWhiteSpace(chain.Name) ? $"Chain {result.Count + 1}" : chain.Name.Trim();
                result.Add(chain.Devices.SequenceEqual(chainDevices) && chain.Name == chainName ? chain : chain with { Devices = chainDevices, Name = chainName });
            }

            var orphaned = covered.Where(id => !used.Contains(id)).ToArray();
            if (orphaned.Length != 0)
            {
                // Span devices that no chain claimed are added to the first chain, which exists
                // because the chains array is non-empty here.
                result[0] = result[0] with { Devices = result[0].Devices.AddRange(orphaned) };
            }

            return result.SequenceEqual(rack.Chains) ? rack.Chains : result.ToImmutable();
        }

        public static ImmutableList<DeviceModel> ApplyBypass(
            ImmutableList<DeviceModel> devices,
            ImmutableList<DeviceRackModel> racks)
        {
            return ApplyProcessing(devices, racks);
        }

        public static ImmutableList<DeviceModel> ApplyProcessing(
            ImmutableList<DeviceModel> devices,
            ImmutableList<DeviceRackModel> racks)
        {
            // Without a bypassed or parallel rack, the same devices instance is returned and
            // nothing is cached.
            if (!racks.Any(r => r.Bypass || r.IsParallel))
            {
                return devices;
            }

            var effective = Effective.GetOrCreateValue(devices);
            // The cache matches list instances, not their contents, so an equal but newly built
            // list is computed again. Locking the inner table serializes work for one devices
            // list.
            lock (effective)
            {
                if (effective.TryGetValue(racks, out var cached))
                {
                    return cached;
                }

                var disabled = racks.Where(r => r.Bypass)
                    .SelectMany(r => r.Devices)
                    .ToHashSet();
                var routes = new Dictionary<ulong, (ulong Rack, ulong Chain)>();
                // Zones are keyed by chain id, which is the id of the chain's utility device, so
                // that device carries the zone. Chain ids repeated across parallel instrument
                // racks make ToDictionary throw.
                var zones = racks.Where(r => r.IsParallel && r.IsInstrument).SelectMany(r => r.Chains).ToDictionary(c => c.Id, c => c.MidiZone);
                // Smaller racks claim a device first. For example, if a 2-device rack and a
                // 5-device rack both list device 9, device 9 routes to the 2-device rack.
                foreach (var rack in racks.OrderBy(r => r.Devices.Count))
                {
                    foreach (var chain in rack.Chains)
                    {
                        foreach (var device in chain.Devices)
                        {
                            _ = routes.TryAdd(device, (rack.Id, chain.Id));
                        }
                    }
                }

                var result = devices.Select(d =>
                {
                    var bypass = d.Bypass || disabled.Contains(d.Id);
                    var route = routes.GetValueOrDefault(d.Id);
                    var isParallelInstrument = racks.Any(r => r.Id == d.Id && r.IsParallel && r.IsInstrument);
                    // A device with no route gets (0,0). A copy is made only when its bypass
                    // changes, it is routed, or it is itself a parallel instrument rack.
                    return bypass != d.Bypass || route.Rack != 0 || isParallelInstrument
                        ? d with { Bypass = bypass, EngineRackId = route.Rack, EngineChainId = route.Chain, EngineInstrumentRack = isParallelInstrument, EngineMidiZone = zones.GetValueOrDefault(d.Id) }
                        : d;
                }).ToImmutableList();
                effective.Add(racks, result);
                return result;
            }
        }

        /// <summary>
        /// Keys are held weakly, so an entry goes away once its device list or rack list is no
        /// longer referenced.
        /// </summary>
        private static readonly ConditionalWeakTable<ImmutableList<DeviceModel>, ConditionalWeakTable<ImmutableList<DeviceRackModel>, ImmutableList<DeviceModel>>> Effective = new();
    }
}

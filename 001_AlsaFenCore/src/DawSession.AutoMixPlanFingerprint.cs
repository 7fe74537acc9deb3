using System.Collections.Immutable;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AlsaFen.Engine;
namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>
    /// Aplica un plano a un proyecto tal y como quedaría, <paramref name="project"/>. Solo se
    /// tocan las pistas de <paramref name="chosen"/>. <paramref name="chains"/> son las
    /// cadenas de efectos que se añaden por pista. Si ningún movimiento trae posición, ni se
    /// crea el espacio.
    /// </summary>
    internal static Project WithAutoMixPlan(
        Project project,
        AutoMixPlan plan,
        AutoMixApplyOptions options,
        IReadOnlySet<ulong> chosen,
        IReadOnlyList<AutoMixChain> chains = null)
    {
        // Only moves for tracks in the chosen set are applied; moves for tracks outside the set
        // are ignored, and chosen tracks with no move keep their state.
        var moves = plan.Moves.Where(m => chosen.Contains(m.TrackId)).ToList();
        var room = project.Tracks.FirstOrDefault(
            t => t.IsReturn && t.Devices.Any(d => d.Type == "spaceroom"));
        // Track ids are taken from the project's counter, so a created room return gets the next
        // free id and the project's counter advances with it.
        ulong nextId = project.NextTrackId;
        // The shared room return is created only when none exists and at least one applied move
        // carries a position; otherwise the project gains no track.
        bool addRoom = options.Space && room == null && moves.Any(m => m.Place != null);
        if (addRoom)
        {
            room = new TrackModel(
                nextId++, TrackType.Return, "Mix Space Room", TrackColors.ForIndex((int)(project.NextTrackId - 1)),
                0d, 0d, false, false, false)
            {
                Devices = [new DeviceModel(1UL, "spaceroom", DeviceTypes.DefaultName("spaceroom"))],
                NextDeviceId = 2UL,
            };
        }

        // El estilo de la sala sale del plan o, si no lo trae, de su plantilla.
        var style = plan.Style
            ?? AutoMixTemplates.Find(plan.TemplateId)?.Style;

        var tracks = project.Tracks.Select(track =>
        {
            var move = moves.Find(m => m.TrackId == track.Id);
            if (move == null)
            {
                return track;
            }
            var chain = chains?.FirstOrDefault(c => c.TrackId == track.Id);
            // Se actualiza el último espacio de la pista; los dispositivos de un rack
            // quedan fuera.
            var inRacks = track.Racks.SelectMany(r => r.Devices).ToHashSet();
            var fader = track.FindLane(AutomationTarget.Volume);
            if (options.Space && move.Place is { } place)
            {
                var inRoom = track.Devices.LastOrDefault(d => d.Type == "mixspace" && !inRacks.Contains(d.Id));
                // Norlevex and new straight-line distances combine floor distance and height, for
                // example distance 3 and height 4 give 5.
                var oldDistance = Math.Sqrt(move.PlaceNow.Distance * move.PlaceNow.Distance + move.PlaceNow.Height * move.PlaceNow.Height);
                var newDistance = Math.Sqrt(place.Distance * place.Distance + place.Height * place.Height);
                // A track with no space device yet counts as direct, and the new device is created
                // with on_channel set to 1 to match; an existing device counts as direct when
                // on_channel is 0.5 or more.
                bool direct = inRoom == null || inRoom.Param("on_channel") >= 0.5;
                var spot = new Dictionary<string, double>
                {
                    ["azimuth"] = place.Azimuth,
                    ["distance"] = place.Distance,
                    ["height"] = place.Height,
                    ["width"] = place.Width,
                    ["room"] = move.Room,
                };
                // A new space device takes the track's next device id and bumps the counter, so
                // device ids within the track stay unique.
                if (inRoom == null)
                {
                    spot["on_channel"] = 1;
                    var added = new DeviceModel(track.NextDeviceId, "mixspace", DeviceTypes.DefaultName("mixspace"))
                    {
                        Params = spot.ToImmutableDictionary()
                    };
                    track = track with { Devices = track.Devices.Add(added), NextDeviceId = track.NextDeviceId + 1 };
                }
                else
                {
                    track = track with
                    {
                        Devices = track.Devices.Replace(
                            inRoom,
                            inRoom with { Params = inRoom.Params.SetItems(spot) })
                    };
                }
                // In this branch room is never null: an existing room was found, or one was
                // created because options.Space is set and this move has a position.
                if (direct)
                {
                    // En canal directo la distancia mueve el volumen, el azimut el paneo y
                    // la sala recibe el envío; las curvas activas se desplazan en su lugar.
                    double directGain = MixSpaceLayout.DirectGainDb(newDistance) - MixSpaceLayout.DirectGainDb(oldDistance);
                    // Pan comes from azimuth scaled by JumpDegrees and clamped to the range -1 to
                    // 1; panMove is the difference from the current position, used to shift the
                    // pan curve.
                    double pan = Math.Clamp(place.Azimuth / JumpDegrees, -1, 1);
                    double panMove = pan - Math.Clamp(move.PlaceNow.Azimuth / JumpDegrees, -1, 1);
                    var faderLane = track.FindLane(AutomationTarget.Volume) is { Enabled: true } activeFader
                        ? activeFader : null;
                    var panLane = track.FindLane(AutomationTarget.Pan) is { Enabled: true } activePan
                        ? activePan : null;
                    // When an enabled volume lane exists the static volume is left alone and the
                    // lane's points are shifted instead, since the lane overrides the static
                    // value.
                    track = track with
                    {
                        VolumeDb = faderLane == null ? Decibels.Clamp(track.VolumeDb + directGain) : track.VolumeDb,
                        Pan = pan,
                        Sends = track.Sends.SetItem(
                            room.Id,
                            MixSpaceLayout.ChannelSendDb(newDistance, move.Room)),
                    };
                    if (faderLane != null)
                    {
                        track = track with
                        {
                            Automation = track.Automation.Replace(faderLane, faderLane with
                            {
                                Points = AutomationLane.Sort(OffsetVolumePoints(faderLane.Points, directGain)),
                            })
                        };
                    }
                    if (panLane != null)
                    {
                        track = track with
                        {
                            Automation = track.Automation.Replace(panLane, panLane with
                            {
                                Points = AutomationLane.Sort(OffsetPanPoints(panLane.Points, panMove)),
                            })
                        };
                    }
                }
                else
                {
                    // Fuera del canal directo, el envío a la sala se apaga.
                    track = track with { Sends = track.Sends.Remove(room.Id) };
                }
            }
            // An explicit fader level from the move replaces whatever the space step set on
            // VolumeDb, so it runs after that step.
            if (options.Levels && move.Fader is { } level)
            {
                track = track with { VolumeDb = level };
            }
            // fader was looked up before the space step, so the offset is applied to the lane's
            // original points and the result replaces the current lane, including any shift made
            // by the space step.
            if (options.Levels && move.VolumeLaneOffset is { } offset && fader != null)
            {
                // La curva de volumen se desplaza con el corrector.
                if (track.FindLane(AutomationTarget.Volume) is { } volumeLane)
                {
                    track = track with
                    {
                        Automation = track.Automation.Replace(volumeLane, volumeLane with
                        {
                            Points = AutomationLane.Sort(OffsetVolumePoints(fader.Points, offset)),
                        })
                    };
                }
            }
            if (chain is { Devices.Count: > 0 })
            {
                // The chain goes right before the last space device outside a rack, so the space
                // stays last in the signal path; with no space device it is appended.
                var inRoom = track.Devices.LastOrDefault(d => d.Type == "mixspace" && !inRacks.Contains(d.Id));
                int at = inRoom == null ? track.Devices.Count : track.Devices.IndexOf(inRoom);
                ulong nextDevice = track.NextDeviceId;
                // New device ids run consecutively from the track's next id, and the counter moves
                // past all of them.
                var built = chain.Devices.Select((d, i) =>
                {
                    var model = new DeviceModel(nextDevice + (ulong)i, d.Type, d.Name)
                    {
                        Params = d.Params.ToImmutableDictionary().SetItems(
                            i == chain.Devices.Count - 1
                                // El último dispositivo de la cadena lleva el ajuste de
                                // salida del plan.
                                ? [new KeyValuePair<string, double>("output", chain.TrimDb)]
                                : [])
                    };
                    // A keyed device gets a post-effects sidechain with its key gain; a device
                    // without a key has any sidechain cleared.
                    model = model with
                    {
                        Sidechain = d.Key is { } key
                            ? new SidechainModel(key, SidechainPoint.PostFx, d.KeyGainDb)
                            : null,
                    };
                    return model;
                }).ToList();
                track = track with
                {
                    Devices = track.Devices.InsertRange(at, built),
                    NextDeviceId = nextDevice + (ulong)built.Count
                };
            }
            return track;
        }).ToImmutableList();
        // The room is added after the per-track pass, so the pass never touches it, yet the style
        // step below still reaches it.
        if (addRoom)
        {
            tracks = tracks.Add(room);
        }

        // El estilo se aplica a la sala de cada retorno, parámetro a parámetro.
        if (options.Space && moves.Any(m => m.Place != null) && style != null)
        {
            // The style is written into the room device of every return track, not only the one
            // created here.
            tracks = tracks.Select(t =>
            {
                if (!t.IsReturn)
                {
                    return t;
                }
                var instance = t.Devices.FirstOrDefault(d => d.Type == "spaceroom");
                return instance == null
                    ? t
                    : t with
                    {
                        Devices = t.Devices.Replace(instance, instance with
                        {
                            Params = instance.Params.SetItems(AutoMixRoomParams(instance, style))
                        })
                    };
            }).ToImmutableList();
        }
        // NextTrackId changes only when a room was created.
        return project with { Tracks = tracks, NextTrackId = nextId };
    }

    /// <summary>
    /// Lo que una auto mezcla toca de un proyecto: si el mismo proyecto da esta lista, el
    /// plan sigue valiendo.
    /// </summary>
    internal static object[] AutoMixFingerprint(
        Project project,
        bool rackBypass = true,
        IReadOnlyDictionary<ulong, double> faders = null)
    {
        // `rackBypass` incluye el paso de cada rack; `faders` son volúmenes vigentes que
        // sustituyen a los de las pistas.
        var parts = new List<object>
        {
            project.Tempo, project.TempoMap, project.Master.VolumeDb, project.Master.Pan, project.Master.Automation,
            project.Master.Channel, project.Modulations, project.Grooves, project.GrooveAmount,
            (object)project.Tuning ?? ""
        };
        void Devices(IEnumerable<DeviceModel> devices)
        {
            foreach (var d in devices)
            {
                parts.Add(d.Id);
                parts.Add(d.Type);
                parts.Add(d.Bypass);
                parts.Add(d.Params);
                parts.Add((object)d.Sidechain ?? "");
            }
        }
        Devices(project.Master.Devices);
        foreach (var track in project.Tracks)
        {
            parts.Add(track.Id);
            // A live fader value for a track takes the place of its stored volume, so a fader
            // being moved does not make the plan look stale.
            parts.Add(faders != null && faders.TryGetValue(track.Id, out var live) ? live : track.VolumeDb);
            parts.Add(track.Pan);
            parts.Add(track.Mute);
            parts.Add(track.Disabled);
            parts.Add(track.Output);
            parts.Add(track.Clips);
            parts.Add(track.Automation);
            parts.Add(track.Sends);
            parts.Add((object)track.Instrument ?? "");
            parts.Add(track.Channel);
            parts.Add(track.ClipEffects);
            parts.Add(track.TuningRetune);
            parts.Add(track.PreFader);
            Devices(track.Devices);
            // With rackBypass off, turning a rack on or off does not change the fingerprint.
            if (rackBypass)
            {
                foreach (var rack in track.Racks)
                {
                    parts.Add(rack.Id);
                    parts.Add(rack.Bypass);
                }
            }
        }
        return parts.ToArray();
    }

    /// <summary>
    /// Lo que el análisis de una pista toca de un proyecto: la frecuencia y el final del
    /// render, el tempo, las modulaciones, los grooves, la afinación y la propia pista.
    /// </summary>
    internal static object[] AutoMixTrackPrint(Project project, TrackModel track, double rate, double end)
    {
        var parts = new List<object>
        {
            rate, end, project.Tempo, project.TempoMap, project.Modulations,
            project.Grooves, project.GrooveAmount,
            (object)project.Tuning ?? ""
        };
        var seen = new HashSet<ulong>();
        void Through(TrackModel next)
        {
            // seen stops the walk at a track it has already visited, so an output loop cannot
            // recurse forever.
            if (next == null || !seen.Add(next.Id))
                return;
            next.Devices.ForEach(d => parts.Add(d));
            next.Racks.ForEach(r => r.Devices.ForEach(d => parts.Add(d)));
            parts.Add(next.Clips);
            // The walk follows the output route: the master output adds the master chain, any
            // other output leads to the track with that id, and an id with no track ends the walk.
            if (next.Output == TrackModel.MasterOutput)
                project.Master.Devices.ForEach(d => parts.Add(d));
            else
                Through(project.FindTrack(next.Output));
        }
        Through(track);
        return parts.ToArray();
    }

    /// <summary>
    /// The two lists match only when they have the same length and every element is equal by
    /// Equals, in order.
    /// </summary>
    internal static bool AutoMixFingerprintEquals(object[] a, object[] b)
        => a.Length == b.Length && a.Zip(b).All(p => Equals(p.First, p.Second));
}

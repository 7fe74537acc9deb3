using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core.External;

public sealed partial class ExternalControlServer : IAsyncDisposable
{
    private async Task<RemoteDevice?> ReceiveHello(Client client)
    {
        var buffer = new byte[2048];
        var length = 0;
        // A stalled hello must not hold a connection open.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(client.Token);
        deadline.CancelAfter(TimeSpan.FromSeconds(5));
        while (true)
        {
            // A hello that fills the 2048-byte buffer without ending is refused rather than grown,
            // so a phone can send at most 2 KB before it is authenticated.
            if (length >= buffer.Length) return null;
            var frame = await client.Socket.ReceiveAsync(
                buffer.AsMemory(length),
                deadline.Token).ConfigureAwait(false);
            // Binary or close frames end the handshake; only a text message can carry the hello.
            if (frame.MessageType != WebSocketMessageType.Text) return null;
            length += frame.Count;
            if (frame.EndOfMessage) break;
        }
        JsonNode? id = null;
        string? token = null;
        try
        {
            var options = new System.Text.Json.JsonDocumentOptions { MaxDepth = 4 };
            // Depth is capped at 4, enough for request.params.token, so a deeply nested hello is
            // rejected by the parser instead of walked.
            if (JsonNode.Parse(buffer.AsSpan(0, length), documentOptions: options)
                is JsonObject request
                && request["method"] is JsonValue method
                && method.TryGetValue(out string? name)
                && name == "remote.hello")
            {
                // The id is cloned because a node cannot belong to two documents, and it is reused
                // in the reply below.
                id = request["id"]?.DeepClone();
                if (request["params"]?["token"] is JsonValue claim
                    && claim.TryGetValue(out string? secret))
                    token = secret;
            }
        }
        catch (System.Text.Json.JsonException) { }
        // A malformed or non-hello message leaves token null, and it is still passed through
        // Authenticate, so every failure path ends in the same unpaired-phone error.
        var device = Remote.Authenticate(token, true);
        if (device == null)
        {
            // The id is echoed even when null, so a phone whose hello failed to parse still
            // receives a reply it can show.
            client.Write(Error(id, ConfirmationNeeded,
                "This phone is not paired or was removed. Scan the QR code in GAS Music Studio → Settings → Remote."));
            return null;
        }
        // The catalog rides back on every connect so a phone updated behind its server
        // learns which commands this server accepts. Sorted, so the order is stable.
        client.Write(new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id,
            ["result"] = new JsonObject
            {
                ["device"] = new JsonObject { ["id"] = device.Id, ["name"] = device.Name },
                ["commands"] = new JsonArray(PhoneRemotePolicy.Commands.Order(StringComparer.Ordinal)
                    .Select(c => (JsonNode?)JsonValue.Create(c)).ToArray()),
                // This server's own version, formatted as MAJOR.MINOR.BUILD.
                ["version"] = typeof(ExternalControlServer).Assembly.GetName().Version?.ToString(3),
            },
        });
        return device;
    }

    private JsonNode? ExecutePhone(Client client, string method, JsonObject args)
    {
        RequireTarget();
        // A phone removed since it paired keeps its accepted socket; cancelling it here is the
        // revocation. Checked before the gesture and analyzer branches below, so a revoked phone
        // reaches none of them either.
        if (Remote == null || !Remote.Contains(client.Device))
        {
            client.Cancel();
            throw new RpcError(ConfirmationNeeded, "This phone was removed.");
        }
        _session.WorkTime.NoteActivity();
        // Gestures and the analyzer are handled before the command policy, so neither needs to be
        // listed in PhoneRemotePolicy.Commands.
        if (method == "remote.gesture") return PhoneGesture(client, args);
        if (method == "remote.analyzer")
        {
            // Anything but `channel` or `master`, `off` included, switches the analyzer off.
            client.Analyzer = args["source"] is JsonValue v
                && v.TryGetValue(out string? src)
                && src is "channel" or "master"
                ? src : "off";
            // Echoed, plus the central frequencies: a phone and its server meet across
            // versions regularly enough that neither side assumes the other's bank.
            return new JsonObject { ["source"] = client.Analyzer, ["bands"] = new JsonArray(
                ThirdOctaveAnalyzer.Centers.Select(c => (JsonNode?)c).ToArray()) };
        }
        // The policy is checked against the registry as well, so a listed command the registry
        // does not offer is still refused.
        if (!PhoneRemotePolicy.Allows(_registry, method))
            throw new RpcError(-32601, "Unknown or unavailable remote command.");
        if (PhoneRemotePolicy.RequiresSelectedTrack(method))
        {
            // A missing, non-numeric or mismatched trackId all fail alike; with no track selected,
            // SelectedTrackId is null and no id can match.
            if (args["trackId"] is not JsonValue target
                || !target.TryGetValue(out ulong trackId)
                || trackId != _session.SelectedTrackId)
                throw new RpcError(-32602,
                    "Only the track selected in GAS Music Studio can be changed from the phone.");
        }
        // Any forwarded command keeps an open gesture alive, so a long drag is not closed
        // by the staleness sweep.
        if (client.Gesture != null)
            client.GestureUsed = Stopwatch.GetTimestamp();
        // Commands run only after the revocation, policy and selected-track checks above have
        // passed.
        return _registry.Execute(method, args);
    }

    /// <summary>
    /// One undo shot per drag, not one per message: a begin opens the group, anything else closes it.
    /// </summary>
    private JsonNode? PhoneGesture(Client client, JsonObject args)
    {
        // Only an explicit true counts as a begin; a missing or non-boolean field closes the open
        // gesture.
        var begin = args["begin"] is JsonValue v && v.TryGetValue(out bool b) && b;
        // Any open group is closed first, so a second begin without an end never nests two undo
        // groups for one phone.
        client.Gesture?.Dispose();
        client.Gesture = null;
        if (!begin) return null;
        // Shot names are at most 40 letters, digits, spaces or hyphens; anything else gets the default.
        var label = args["label"] is JsonValue l && l.TryGetValue(out string? text)
            && text.Length is > 0 and <= 40
            && text.All(c => char.IsLetterOrDigit(c) || c is ' ' or '-')
            ? text : "Remote Edit";
        // The group stays open across messages until an end, a new begin, or the timeout in
        // ExpireGestures disposes it.
        client.Gesture = _session.BeginUndoGroup(label);
        // Stamping the begin time starts the staleness clock that ExpireGestures compares against
        // GestureTimeout.
        client.GestureUsed = Stopwatch.GetTimestamp();
        return null;
    }

    /// <summary>Switches off every analyzer the phones held.</summary>
    private void ReleaseAnalyzers()
    {
        foreach (var (engine, trackId) in _analyzers)
        {
            // The engine may already be torn down; its refusal is ignored so the remaining
            // analyzers are still released.
            try { engine.UseTrackAnalyzer(trackId, false); }
            catch (Exception ex) when (ex is EngineException or ObjectDisposedException) { }
        }
        // The set is cleared even where switching off failed, so a dead engine is not retried on
        // every tick.
        _analyzers.Clear();
    }

    private void PushSpectra(Client[] phones)
    {
        var wanted = new Dictionary<ulong, List<Client>>();
        if (_session is { } session)
            foreach (var c in phones)
            {
                // The master bus is addressed as track id 0; with no track selected, "channel"
                // maps to null and the phone gets no spectrum.
                var id = c.Analyzer switch
                {
                    "channel" => session.SelectedTrackId,
                    "master" => (ulong?)0,
                    _ => null,
                };
                if (id is ulong trackId)
                {
                    // Phones watching the same track share one analyzer and one encoded datagram.
                    if (!wanted.TryGetValue(trackId, out var list))
                        wanted[trackId] = list = new List<Client>();
                    list.Add(c);
                }
            }
        var engine = _session?.Engine;
        // Only what nobody watches any more, or what belongs to a replaced engine, goes off.
        foreach (var key in _analyzers.Where(a => a.Engine != engine || !wanted.ContainsKey(a.TrackId)).ToArray())
        {
            try { key.Engine.UseTrackAnalyzer(key.TrackId, false); }
            catch (Exception ex) when (ex is EngineException or ObjectDisposedException) { }
            // The entry is removed even when the engine refused, so a disposed engine never
            // lingers in the set.
            _analyzers.Remove(key);
        }
        // With no session the loop above has switched everything off and there is nothing to
        // stream.
        if (engine == null) return;
        foreach (var (trackId, audience) in wanted)
        {
            // An id the engine refuses never becomes state to keep membership against.
            if (!_analyzers.Contains((engine, trackId)))
            {
                try { engine.UseTrackAnalyzer(trackId, true); _analyzers.Add((engine, trackId)); }
                catch (EngineException) { continue; }
            }
            var bands = _spectrum.Read(engine, trackId);
            if (bands == null) continue;   // the pipeline has nothing yet, or no longer
            var datagram = Encoding.UTF8.GetBytes(new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["method"] = "remote.spectrum",
                ["params"] = new JsonObject
                {
                    ["trackId"] = trackId,
                    ["bands"] = new JsonArray(bands.Select(b => (JsonNode?)b).ToArray()),
                },
            }.ToJsonString());
            // Spectra go out lossy, like state: a slow phone skips frames instead of queuing them.
            foreach (var c in audience) c.WriteLossy(datagram);
        }
    }

    private void CloseGestures()
    {
        while (_orphanGestures.TryDequeue(out var g)) g.Dispose();
        foreach (var c in _clients.Values)
        {
            c.Gesture?.Dispose();
            c.Gesture = null;
        }
    }

    /// <summary>
    /// A dropped socket may be noticed late, and with it the close of its shot. A gesture
    /// without a message for longer than GestureTimeout is closed here instead; routine drags
    /// end by `false` well within.
    /// </summary>
    private void ExpireGestures()
    {
        while (_orphanGestures.TryDequeue(out var g)) g.Dispose();
        foreach (var c in _clients.Values)
        {
            // Only gestures idle longer than GestureTimeout since their last forwarded command or
            // begin are closed.
            if (c.Gesture is { } g
                && Stopwatch.GetElapsedTime(c.GestureUsed) > GestureTimeout)
            {
                g.Dispose();
                c.Gesture = null;
            }
        }
    }

    private void PushPhoneState()
    {
        if (Remote == null) return;
        // Expiry runs before the interval check, so stale gestures close on every call rather than
        // only on state ticks.
        ExpireGestures();
        if (Stopwatch.GetElapsedTime(_lastPhoneState) < StateInterval) return;
        var phones = _clients.Values.Where(c => c.Device != null).ToArray();
        // No device, no subscription — unpaired mode has no monitor to feed.
        if (phones.Length == 0)
        {
            // Analyzers are released once the last phone is gone, so the engine does not keep
            // analyzing for nobody.
            if (_analyzers.Count > 0) ReleaseAnalyzers();
            return;
        }
        // The stamp is taken only when phones exist, so the first phone to connect gets state on
        // the next call.
        _lastPhoneState = Stopwatch.GetTimestamp();
        JsonNode? markers = null;
        if (_session is { } s)
        {
            // Markers are compared by a text signature of id, name, start and length; any change
            // there bumps the revision, and a change in order does too.
            var signature = string.Join('|', s.Project.Markers
                .Select(m => $"{m.Id}:{m.Name}:{m.Start}:{m.Length}"));
            if (signature != _markersSignature)
            {
                _markersSignature = signature;
                // The revision only grows; phones compare it with their own to decide whether to
                // resend the list.
                _markersRevision++;
            }
        }
        var state = Encoding.UTF8.GetBytes(new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["method"] = "remote.state",
            ["params"] = PhoneState(),
        }.ToJsonString());
        // The channel state is resent on any change rather than on a tick.
        var channelJson = ChannelState().ToJsonString();
        foreach (var client in phones)
        {
            // A phone removed since it connected is dropped.
            if (!Remote.Contains(client.Device))
            {
                client.Cancel();
                continue;
            }
            // A new epoch resends markers even when the revision matches, since an equal revision
            // from another project says nothing.
            if (client.MarkersRevision != _markersRevision
                || client.MarkersEpoch != Interlocked.Read(in _epoch))
            {
                // The markers message is built at most once per tick and shared by every phone
                // that needs it.
                markers ??= new JsonObject
                {
                    ["jsonrpc"] = "2.0",
                    ["method"] = "remote.markers",
                    ["params"] = MarkersState(),
                };
                client.MarkersRevision = _markersRevision;
                client.MarkersEpoch = Interlocked.Read(in _epoch);
                client.Write(markers);
            }
            // Comparing the serialized text means a phone gets the channel again only when
            // something it shows changed.
            if (client.ChannelSent != channelJson)
            {
                client.ChannelSent = channelJson;
                client.Write(new JsonObject
                {
                    ["jsonrpc"] = "2.0",
                    ["method"] = "remote.channel",
                    ["params"] = JsonNode.Parse(channelJson),
                });
            }
            // Drop, never queue: the server always sends the newest state, and a phone that
            // stops reading must not turn this loop into an unbounded backlog.
            client.WriteLossy(state);
        }
        PushSpectra(phones);
    }

    private JsonObject ChannelState()
    {
        var session = _session;
        // With no session, no selection, or a selected track that no longer exists, the phone gets
        // a null track.
        if (session is not { } s || s.SelectedTrackId is not { } id
            || s.Project.FindTrack(id) is not { } track)
            return new JsonObject { ["track"] = null };
        return new JsonObject
        {
            ["track"] = new JsonObject
            {
                ["id"] = track.Id,
                ["name"] = track.Name,
                ["color"] = track.Color,
                ["volumeDb"] = Math.Round(track.VolumeDb, 2),
                ["pan"] = Math.Round(track.Pan, 3),
                ["mute"] = track.Mute,
                ["solo"] = track.Solo,
                ["arm"] = track.Arm,
                ["armable"] = track.HasClips,
                // The fader's range.
                ["minDb"] = -70.0,
                ["maxDb"] = 6.0,
                ["bypass"] = new JsonObject
                {
                    ["pre"] = track.Channel.Pre.Bypass,
                    ["strip"] = track.Channel.Strip.Bypass,
                },
                // The phone needs which strip carries each module, and whether the inserted
                // mode fits the display.
                ["modules"] = new JsonArray(ChannelStripLayout.Modules.Select(m => (JsonNode?)ChannelStripMap(s, track.Id, m)).ToArray()),
            },
        };
    }

    private JsonObject PhoneState()
    {
        if (_session is not { } session) return new JsonObject { ["project"] = null };
        var transport = session.GetTransportState();
        var position = MusicalPosition.FromBeats(
            transport.Beat,
            new TimeSignature(transport.Numerator, transport.Denominator));
        // A selected id whose track is gone gives null here, which nulls track, xy and meter
        // below.
        var track = session.SelectedTrackId is { } id
            ? session.Project.FindTrack(id)
            : null;
        return new JsonObject
        {
            ["project"] = new JsonObject
            {
                ["id"] = Interlocked.Read(in _epoch),
                ["name"] = session.ProjectName,
                ["dirty"] = session.IsDirty,
            },
            ["playing"] = transport.Playing,
            ["recording"] = transport.Recording,
            ["countingIn"] = transport.CountingIn,
            ["beat"] = Math.Round(transport.Beat, 4),
            ["bar"] = position.Bar,
            ["beatInBar"] = position.Beat,
            ["sixteenth"] = position.Sixteenth,
            ["seconds"] = Math.Round(transport.Seconds, 3),
            ["tempo"] = Math.Round(transport.Tempo, 2),
            ["numerator"] = transport.Numerator,
            ["denominator"] = transport.Denominator,
            ["loop"] = transport.LoopEnabled,
            ["metronome"] = session.TransportSettings.Metronome,
            ["countIn"] = session.TransportSettings.CountInBars,
            ["track"] = track == null ? null : new JsonObject
            {
                ["id"] = track.Id,
                ["name"] = track.Name,
                ["armed"] = track.Arm,
                ["armable"] = track.HasClips,
            },
            ["canUndo"] = session.CanUndo,
            ["canRedo"] = session.CanRedo,
            ["workTime"] = DawCommands.WorkTimeJson(session.WorkTime),
            ["markersRevision"] = _markersRevision,
            ["transitions"] = session.TransitionJoints().Count,
            ["audition"] = DawCommands.TransitionAuditionJson(session),
            ["xy"] = track == null ? new JsonArray() : DawCommands.XyPadsJson(session, track.Id),
            ["meter"] = track == null ? null : MeterJson(session.TakeMeter(track.Id)),
        };
    }

    private static JsonObject MeterJson(AlsaFen.Engine.MeterReading m)
    {
        // Gains at or below 3.2e-05, and NaN since the test is negated, read as a -90 dB floor;
        // for example 0.5 gives 20·log10(0.5) = -6.0 dB.
        static double Db(float gain) => !(gain > 3.2e-05f)
            ? -90.0
            : Math.Round(20.0 * Math.Log10(gain), 1);
        return new JsonObject
        {
            ["peakL"] = Db(m.PeakLeft),
            ["peakR"] = Db(m.PeakRight),
            ["rmsL"] = Db(m.RmsLeft),
            ["rmsR"] = Db(m.RmsRight),
        };
    }

    private JsonObject MarkersState()
    {
        var snapshot = new JsonObject
        {
            ["revision"] = _markersRevision,
            ["items"] = _session is { } session
                ? new JsonArray(session.Project.Markers.OrderBy(m => m.Start)
                    .Select(m =>
                    {
                        // Positions use the project signature, not the transport one, so a
                        // marker's bar.beat does not depend on the playhead.
                        var position = MusicalPosition.FromBeats(
                            m.Start, session.Project.TimeSignature);
                        return (JsonNode?)new JsonObject
                        {
                            ["id"] = m.Id,
                            ["name"] = m.Name,
                            ["start"] = m.Start,
                            ["length"] = m.Length,
                            ["position"] = $"{position.Bar}.{position.Beat}",
                        };
                    }).ToArray())
                : new JsonArray(),
        };
        return snapshot;
    }

    /// <summary>
    /// Embedded at build time: no assets directory next to the binary, so a packaged build
    /// serves the same UI as a tree.
    /// </summary>
    private static IReadOnlyDictionary<string, (byte[] Data, string Type)> LoadRemoteFiles()
    {
        var assembly = typeof(ExternalControlServer).Assembly;
        var files = new Dictionary<string, (byte[], string)>(StringComparer.Ordinal);
        foreach (var name in assembly.GetManifestResourceNames())
        {
            // Only resources under remote/ are served; the prefix is stripped, so
            // "remote/index.html" is looked up as "index.html".
            if (!name.StartsWith("remote/", StringComparison.Ordinal)) continue;
            // The resource name comes from the enumeration above, so the stream is present.
            using var stream = assembly.GetManifestResourceStream(name)!;
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            var path = name["remote/".Length..];
            // A later resource with the same path replaces an earlier one; unknown extensions are
            // served as octet-stream.
            files[path] = (buffer.ToArray(), Path.GetExtension(path) switch
            {
                ".html" => "text/html; charset=utf-8",
                ".js" => "text/javascript; charset=utf-8",
                ".css" => "text/css; charset=utf-8",
                ".webmanifest" => "application/manifest+json",
                ".png" => "image/png",
                ".svg" => "image/svg+xml",
                ".mp4" => "video/mp4",
                _ => "application/octet-stream",
            });
        }
        return files;
    }
}

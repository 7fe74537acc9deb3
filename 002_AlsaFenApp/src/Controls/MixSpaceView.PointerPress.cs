/*
 * Routes a press in the mix-space view to the first matching case, in a fixed order: a minimap
 * click, a locked-scene selection with a distance readout, the ease menu on a key dot, the cloud's
 * context menu, a press on a key dot, a box on empty space, and finally grabbing a cloud alone or
 * with its group. Each case that acts returns at once, so an earlier case shadows the later ones.
 * Edits go through `Run` with a command name and a JSON payload, and user edits are then announced
 * through `Edited`. Drag and box gestures set their state here and capture the pointer, so the
 * rest of the gesture keeps coming to this control.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

public sealed partial class MixSpaceView : Control
{
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var point = e.GetCurrentPoint(this);

        // The minimap takes a left press before anything else, so a click on it never selects or
        // drags the cloud drawn beneath it.
        if (point.Properties.IsLeftButtonPressed && MiniMapClick(point.Position))
        {
            e.Handled = true;
            return;
        }
        // While the scene is locked, a left press can only change the selection; the return below
        // keeps it from reaching the key, box and drag cases.
        if (SceneLocked && point.Properties.IsLeftButtonPressed)
        {
            e.Handled = true;
            if (HitCloud(Unzoom(point.Position)) is not { } locked) return; // an empty click never unselects
            // The previous selection is read before `SelectTrack` replaces it, because the readout
            // compares the old track with the new one.
            var before = _vm.Session.SelectedTrackId;
            _vm.Session.SelectTrack(locked.Item.Id);
            if (before is { } from && from != locked.Item.Id && _items.FirstOrDefault(i => i.Id == from) is { } was)
            {
                var a = was.Place; var b = locked.Item.Place;
                // Example: from azimuth 30 and distance 2 to azimuth 90 and distance 3 gives "60°
                // apart, 1.5× as far". `Math.Max` keeps a zero distance from dividing by zero. The
                // three-part height format prints a plus sign, a typographic minus or a bare 0.0.
                Measured = $"{was.Name} → {locked.Item.Name}: {Math.Abs(b.Azimuth - a.Azimuth):0.#}° apart, " +
                    $"{b.Distance / Math.Max(a.Distance, 0.001):0.##}× as far, {b.Height - a.Height:+0.0;−0.0;0.0} m up";
                MeasuredChanged?.Invoke();
            }
            InvalidateVisual();
            return;
        }

        // Right-clicking a key dot offers the ease for that key -- linear, smooth, hold. Kept ahead of the cloud menu,
        // which a click anywhere else lands on instead.
        if (point.Properties.IsRightButtonPressed && _vm.Session.SelectedTrackId is { } easeOwner
            && KeyAt(Unzoom(point.Position)) is { } easeBeat)
        {
            e.Handled = true;
            // A key with no ease of its own shows as linear, so exactly one radio item starts
            // checked.
            var current = _vm.Session.MixSpaceKeyframes(easeOwner).FirstOrDefault(k => k.Beat == easeBeat)?.Ease ?? "linear";
            new ContextMenu
            {
                ItemsSource = AlsaFen.Core.DawSession.MixSpaceEases.Select(ease =>
                {
                    // Each ease becomes a radio item whose `Name` carries the raw ease key rather
                    // than the header text.
                    var item = new MenuItem
                    {
                        Header = ease switch { "smooth" => "Smooth (ease in and out)", "hold" => "Hold, then jump", _ => "Linear" },
                        Name = "MixSpaceEase:" + ease,
                        ToggleType = MenuItemToggleType.Radio,
                        IsChecked = ease == current,
                    };
                    item.Click += (_, _) =>
                    {
                        // `easeOwner` and `easeBeat` are captured when the menu opens, so the
                        // command still targets this key if the selection changes before the
                        // click.
                        Run("mixspace.keyframeEase", new JsonObject { ["trackId"] = easeOwner, ["beat"] = easeBeat, ["ease"] = ease });
                        Edited?.Invoke();
                    };
                    return item;
                }).ToList(),
            }.Open(this);
            return;
        }

        if (point.Properties.IsRightButtonPressed && HitCloud(Unzoom(point.Position)) is { } hit)
        {
            // Reaching this point means the press was not on a key dot of the selected track,
            // because the ease menu above claims those.
            e.Handled = true; // the cloud's own menu
            var item = hit.Item.Id;
            // `pinned` is read once when the menu opens. Clicking sends its inverse, and the
            // header reflects the same value.
            var pinned = _vm.Session.Project.FindTrack(item)?.SpacePinned == true;
            var items = AlsaFen.Core.DawSession.PlacePresets.Select(p =>
            {
                // One item per place preset. The label comes from the preset's value and the
                // command receives its key.
                var menuItem = new MenuItem { Header = "Place as " + p.Value.Item1, Name = "MixSpacePreset:" + p.Key };
                menuItem.Click += (_, _) =>
                {
                    Run("mixspace.placePreset", new JsonObject { ["trackId"] = item, ["preset"] = p.Key });
                    Edited?.Invoke();
                };
                // The cast to object lets the list also hold the `Separator` added next.
                return (object)menuItem;
            }).ToList();

            items.Add(new Separator());
            var pin = new MenuItem
            {
                Header = pinned ? "Unpin" : "Pin Where It Stands",
                Name = "MixSpacePinTrack",
            };
            pin.Click += (_, _) =>
            {
                Run("mixspace.pin", new JsonObject
                {
                    ["trackId"] = item,
                    ["pinned"] = !pinned,
                });
                Edited?.Invoke();
            };
            items.Add(pin);

            // Place History: the cloud's past poses as restorable rows. Hovering a row hears that pose
            // (`mixspace.hearPast`), clicking it restores the pose through `mixspace.setPosition`. Only offered
            // while the track still has a device here to move.
            if (_vm.Session.MixSpaceDevice(item) is not null
                && _vm.Session.MixSpacePlaceHistory(item) is { Count: > 0 } past)
            {
                var rows = past.Select(h =>
                {
                    var row = new MenuItem
                    {
                        Header = $"{h.Azimuth:0}°, {h.Distance:0.#} m ({h.Steps} step{(h.Steps == 1 ? "" : "s")} back)",
                        Name = $"MixSpacePast:{h.Steps}", // the recall's depth, not its prose -- the Header's rounding is not a stable identity
                    };
                    // Hovering sends `steps` to preview that pose. The menu's `Closed` handler
                    // sends the same command without `steps`.
                    row.PointerEntered += (_, _) => Run("mixspace.hearPast", new JsonObject
                    {
                        ["trackId"] = item,
                        ["steps"] = h.Steps,
                    });
                    row.Click += (_, _) =>
                    {
                        // Restoring writes all four stored values through `setPosition` instead of
                        // recalling by depth, so the restore is an ordinary position edit.
                        Run("mixspace.setPosition", new JsonObject
                        {
                            ["trackId"] = item,
                            ["azimuth"] = h.Azimuth,
                            ["distance"] = h.Distance,
                            ["height"] = h.Height,
                            ["width"] = h.Width,
                        });
                        Edited?.Invoke();
                    };
                    return (object)row;
                }).ToList();
                var history = new MenuItem
                {
                    Header = "Place History",
                    Name = "MixSpacePlaceHistory",
                    ItemsSource = rows,
                };
                items.Add(history);
            }

            // Only offered while the track still has a device here to move.
            if (_vm.Session.MixSpaceDevice(item) is not null)
            {
                // Baking is offered under the same device check as the history submenu.
                var bake = new MenuItem
                {
                    Header = "Bake to Volume, Pan and Send",
                    Name = "MixSpaceBake",
                };
                bake.Click += (_, _) =>
                {
                    Run("mixspace.bake", new JsonObject { ["trackId"] = item });
                    Edited?.Invoke();
                };
                items.Add(bake);
            }

            // A linked track gets a mirror toggle and an unlink item. An unlinked track can
            // instead be linked with the selected track, provided that track is another mix-space
            // track.
            var partner = _vm.Session.MixSpaceLinkOf(item);
            if (partner is not null)
            {
                // Mirroring is on unless the track has it switched off.
                var mirrored = _vm.Session.Project.FindTrack(item)?.SpaceLinkMotionOff != true;
                var motion = new MenuItem
                {
                    Header = "Mirror the Pair's Movement",
                    Name = "MixSpacePairMotion",
                    ToggleType = MenuItemToggleType.CheckBox,
                    IsChecked = mirrored,
                };
                motion.Click += (_, _) =>
                {
                    Run("mixspace.pairMotion", new JsonObject
                    {
                        ["trackId"] = item,
                        ["mirrored"] = !mirrored,
                    });
                    Edited?.Invoke();
                };
                items.Add(motion);

                var unlink = new MenuItem { Header = "Unlink from " + _vm.Session.Project.FindTrack(partner.Value)?.Name, Name = "MixSpaceUnlink" };
                unlink.Click += (_, _) =>
                {
                    Run("mixspace.link", new JsonObject { ["trackId"] = item }); // no `other` removes this track's pairings
                    Edited?.Invoke();
                };
                items.Add(unlink);
            }
            else if (_vm.Session.SelectedTrackId is { } chosen && chosen != item
                && _vm.Session.MixSpaceTracks.Any(t => t.Id == chosen))
            {
                // `chosen` was checked above to be a different track that is also in the mix
                // space, so the pair joins two clouds.
                var link = new MenuItem { Header = "Link as a Pair with " + _vm.Session.Project.FindTrack(chosen)?.Name, Name = "MixSpaceLink" };
                link.Click += (_, _) =>
                {
                    Run("mixspace.link", new JsonObject { ["trackId"] = item, ["other"] = chosen });
                    Edited?.Invoke();
                };
                items.Add(link);
            }

            // Swap is checked apart from the link branches, so it appears whether or not this
            // track is linked.
            if (_vm.Session.SelectedTrackId is { } other && other != item && _vm.Session.MixSpaceTracks.Any(t => t.Id == other))
            {
                var swap = new MenuItem { Header = "Swap with " + _vm.Session.Project.FindTrack(other)?.Name, Name = "MixSpaceSwap" };
                swap.Click += (_, _) =>
                {
                    Run("mixspace.swap", new JsonObject { ["trackId"] = item, ["other"] = other });
                    Edited?.Invoke();
                };
                items.Add(swap);
            }

            // Follow-the-leader: a cloud already following offers its lag and the unfollow; otherwise the selected
            // track can be followed at the current offset.
            if (_vm.Session.Project.FindTrack(item)?.SpaceFollow is { } leader)
            {
                // The `!` relies on the `FindTrack` call just above having returned a track with a
                // leader.
                var lagNow = _vm.Session.Project.FindTrack(item)!.SpaceFollowLag;
                // Example labels: 0 gives "No Lag", 0.5 gives "0.5 Beats Later" and 1 gives "1
                // Beat Later". The 1e-6 tolerance lets a stored double match its preset when
                // checking the radio item.
                var lagItems = new[] { 0d, 0.5, 1d, 2d, 4d, 8d }.Select(beats =>
                {
                    var lag = new MenuItem
                    {
                        Header = beats == 0 ? "No Lag" : $"{beats:0.#} Beat{(beats == 1 ? "" : "s")} Later",
                        Name = $"MixSpaceFollowLag:{beats}",
                        ToggleType = MenuItemToggleType.Radio,
                        IsChecked = Math.Abs(lagNow - beats) < 1e-6,
                    };
                    lag.Click += (_, _) =>
                    {
                        // A lag click resends the current leader with the new lag instead of
                        // changing the lag on its own.
                        Run("mixspace.follow", new JsonObject { ["trackId"] = item, ["leader"] = leader, ["lag"] = beats });
                        Edited?.Invoke();
                    };
                    return lag;
                }).ToList();
                items.Add(new MenuItem { Header = "Follow Lag", Name = "MixSpaceFollowLag", ItemsSource = lagItems });
                var unfollow = new MenuItem { Header = "Stop Following " + _vm.Session.Project.FindTrack(leader)?.Name, Name = "MixSpaceUnfollow" };
                unfollow.Click += (_, _) =>
                {
                    Run("mixspace.follow", new JsonObject { ["trackId"] = item }); // no `leader` unfollows
                    Edited?.Invoke();
                };
                items.Add(unfollow);
            }
            else if (_vm.Session.SelectedTrackId is { } guide && guide != item
                && _vm.Session.MixSpaceTracks.Any(t => t.Id == guide))
            {
                var follow = new MenuItem { Header = "Follow " + _vm.Session.Project.FindTrack(guide)?.Name + " at This Offset", Name = "MixSpaceFollow" };
                follow.Click += (_, _) =>
                {
                    // No `lag` is sent here, so the command gets only the leader.
                    Run("mixspace.follow", new JsonObject { ["trackId"] = item, ["leader"] = guide });
                    Edited?.Invoke();
                };
                items.Add(follow);
            }

            // Closing the menu stops a past pose that is still being heard.
            var map = new ContextMenu { ItemsSource = items };
            // Only a pose that is still being heard is stopped, and the stop reuses `hearPast`
            // without `steps`.
            map.Closed += (_, _) =>
            {
                if (_vm.Session.HearingPreviousPlace) Run("mixspace.hearPast", new JsonObject { ["trackId"] = item });
            };
            // `map.Open` shows the menu assembled above. The handler returns right after, so a
            // right press never falls through to the left-press cases.
            map.Open(this);
            return;
        }

        if (point.Properties.IsLeftButtonPressed
            && !(RecordMotion && TransportNow().Item1) // no key editing while motion is being recorded
            && _vm.Session.SelectedTrackId is { } frozen // a key under the pointer wins the press
            && KeyAt(Unzoom(point.Position)) is { } key)
        {
            e.Handled = true;
            var selected = _vm.Session.MixSpaceKeyframes(frozen);
            // The control's own clock timestamps the click, giving a second way to detect a double
            // click besides `ClickCount`.
            var clock = Clock.Elapsed.TotalSeconds;

            // A double click on a key removes it; a single click selects it and starts dragging it.
            var doubleClick = _lastDotClick is { } last && last.Item1 == key && clock - last.Item2 < 0.4;
            // Example: a click on the key at beat 4 at 10.0 s, then another on beat 4 at 10.3 s,
            // counts as a double click. A second click on a different key starts a new single
            // click.
            if (e.ClickCount >= 2 || doubleClick)
            {
                _lastDotClick = null;
                _selectedKey = null;
                // Removal rewrites the full list without the clicked beat. Clearing
                // `_lastDotClick` keeps a third quick click from counting as another double.
                RewriteKeys(frozen, selected.Where(k => k.Beat != key));
                return;
            }

            // The key and time are recorded so the next press can be compared against them.
            _lastDotClick = (key, clock);
            _selectedKey = key;
            Focus();
            var original = selected.First(k => k.Beat == key);
            _dragKey = key;
            // The drag starts from a placement built from the key's own values. Missing fields
            // fall back to 0 azimuth, 1.5 distance, 0 height and width 1. Alt is stored with the
            // drag.
            _drag = (frozen, Unzoom(point.Position),
                new MixSpacePlacement(frozen, null,
                    original.Azimuth ?? 0, original.Distance ?? 1.5, original.Height ?? 0, original.Width ?? 1),
                e.KeyModifiers.HasFlag(KeyModifiers.Alt));
            // `_axis` is cleared so no axis from a previous drag carries into this one.
            _axis = null;
            e.Pointer.Capture(this);
            InvalidateVisual();
            return;
        }

        // Every case below needs a left press; other buttons end here without marking the event
        // handled.
        if (!point.Properties.IsLeftButtonPressed) return;

        // A press on empty space starts a box at a single point. Shift is remembered in
        // `_boxSelects` for the box.
        if (HitCloud(Unzoom(point.Position)) is not { } grabbed)
        {
            if (HandControl) return; // the hand tool starts no box
            e.Handled = true;
            Focus();
            _soloBox = (Unzoom(point.Position), Unzoom(point.Position));
            _boxSelects = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            e.Pointer.Capture(this);
            InvalidateVisual();
            return;
        }

        e.Handled = true;
        Focus();
        EndLatch();

        if (GroupsTogether && !e.KeyModifiers.HasFlag(KeyModifiers.Shift)) // Shift grabs a group's cloud on its own
        {
            // Grabbing a cloud of a group grabs the clouds of the group's whole subtree together.
            var project = _vm.Session.Project;
            if (project.FindTrack(grabbed.Item.Id) is { } grabbedTrack)
            {
                // Example: grabbing a track inside group G takes G's subtree, and grabbing G
                // itself does the same. A track outside any group takes nothing.
                var parent = grabbedTrack.IsGroup ? grabbedTrack : project.ParentGroup(grabbedTrack);
                if (parent is not null)
                {
                    var cloudsOf = project.Subtree(parent.Id).Select(t => t.Id)
                        .Where(id => _items.Any(i => i.Id == id)).ToList();
                    // The group is replaced only when the subtree has more than one cloud;
                    // otherwise the existing group stays as it is.
                    if (cloudsOf.Count > 1)
                    {
                        _group.Clear();
                        foreach (var id in cloudsOf) _group.Add(id);
                    }
                }
            }
        }

        // Shift toggles the cloud in the group; with no group yet, the selected cloud joins it first.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            if (_group.Count == 0
                && _vm.Session.SelectedTrackId is { } current
                && current != grabbed.Item.Id
                && _items.Any(i => i.Id == current))
                _group.Add(current);
            // Example: with no group and A selected, Shift-clicking B gives {A, B}. Shift-clicking
            // B again leaves {A}, which the next line clears.
            if (!_group.Remove(grabbed.Item.Id)) _group.Add(grabbed.Item.Id);
            if (_group.Count == 1) _group.Clear(); // a group of one is no group
        }
        else if (!_group.Contains(grabbed.Item.Id)) _group.Clear();

        // A command-click opens numeric fields for the cloud instead of dragging it, after the
        // group changes above have already been made.
        if (NumericEntry.IsCommandClick(e))
        {
            OpenPlaceFields(grabbed.Item.Id, grabbed.Item.Place, Unzoom(point.Position));
            return;
        }

        // A double click resets a placed cloud, and clearing `_drag` keeps this press from
        // dragging. An unplaced cloud is left as it is.
        if (e.ClickCount >= 2)
        {
            _drag = null;
            if (grabbed.Item.Placed) Run("mixspace.reset", new JsonObject { ["trackId"] = grabbed.Item.Id });
            return;
        }

        // The drag records the cloud, the unzoomed start point, its place at the start and whether
        // Alt was held.
        _drag = (grabbed.Item.Id, Unzoom(point.Position), grabbed.Item.Place, e.KeyModifiers.HasFlag(KeyModifiers.Alt));
        _axis = null;
        // Starting places are snapshotted only when the grabbed cloud is in a group of more than
        // one.
        _groupFrom = _group.Contains(grabbed.Item.Id) && _group.Count > 1
            ? _items.Where(i => _group.Contains(i.Id)).ToDictionary(i => i.Id, i => i.Place)
            : null; // where each grouped cloud started
        e.Pointer.Capture(this);
        InvalidateVisual();
    }
}

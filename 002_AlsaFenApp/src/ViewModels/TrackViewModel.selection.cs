/*
 * Turns header actions into owner commands: selection, mute, solo, arm, volume, pan, rename,
 * colour, delete and resize. Master volume and pan use master commands without a track id. Volume
 * and pan changes also report the touched target. ActivatorText shows the return letter on returns
 * and the track number elsewhere.
 */
using AlsaFen.App.Controls;
using AlsaFen.Core.Model;
using System.Globalization;
using System.Text.Json.Nodes;

namespace AlsaFen.App.ViewModels;

public sealed partial class TrackViewModel
{
    public void Select() => _owner.Execute("track.select",
        new JsonObject { ["trackId"] = Id });

    public void Click(bool toggle, bool range) => _owner.ClickTrack(this, toggle, range);

    public void GroupSelection() => _owner.GroupSelectedTracks();
    public void Ungroup() => _owner.Execute("track.ungroup",
        new JsonObject { ["trackId"] = Id });

    /// <summary>
    /// The activator toggles mute.
    /// </summary>
    public void ToggleActivator() => _owner.Execute("track.setMute",
        new JsonObject { ["trackId"] = Id, ["mute"] = !Mute });
    public void ToggleSolo(bool exclusive) => _owner.Execute("track.setSolo", new JsonObject
    {
        ["trackId"] = Id, ["solo"] = !Solo, ["exclusive"] = exclusive
    });
    /// <summary>
    /// Exclusive is the opposite of the setting when invert is true: with ExclusiveSolo on, an
    /// inverted click solos without clearing others.
    /// </summary>
    public void ClickSolo(bool invert = false) =>
        ToggleSolo(invert != _owner.Settings.ExclusiveSolo);
    /// <summary>
    /// Same rule as ClickSolo, using the ExclusiveArm setting.
    /// </summary>
    public void ClickArm(bool invert = false) =>
        ToggleArm(invert != _owner.Settings.ExclusiveArm);
    public void ToggleArm(bool exclusive) => _owner.Execute("track.setArm", new JsonObject
    {
        ["trackId"] = Id, ["arm"] = !Arm, ["exclusive"] = exclusive
    });
    public void SetVolume(double db)
    {
        _owner.Execute(IsMaster ? "master.setVolume" : "track.setVolume", IsMaster
            ? new JsonObject { ["db"] = db }
            : new JsonObject { ["trackId"] = Id, ["db"] = db });
        // Records volume as touched after the command.
        _owner.NoteTouched(Id, AutomationTarget.Volume);
    }
    public void SetPan(double pan)
    {
        _owner.Execute(IsMaster ? "master.setPan" : "track.setPan", IsMaster
            ? new JsonObject { ["pan"] = pan }
            : new JsonObject { ["trackId"] = Id, ["pan"] = pan });
        _owner.NoteTouched(Id, AutomationTarget.Pan);
    }

    public void Rename(string name) => _owner.Execute("track.rename", new JsonObject { ["trackId"] = Id, ["name"] = name });
    public void SetColor(string color) => _owner.Execute("track.setColor", new JsonObject { ["trackId"] = Id, ["color"] = color });

    /// <summary>Delete the single track, or the whole selection when this one is part of it.</summary>
    public void Delete()
    {
        // Deletes the whole selection in one command when it has several tracks and includes this
        // one; otherwise only this track is deleted.
        var ids = _owner.SelectedTrackIds;
        if (ids.Count > 1 && ids.Contains(Id))
            _owner.Execute("track.deleteTracks", new JsonObject { ["trackIds"] = new JsonArray(ids.Select(id => (JsonNode)id).ToArray()) });
        else _owner.Execute("track.delete", new JsonObject { ["trackId"] = Id });
    }

    public IDisposable BeginGesture(string label) => _owner.BeginGesture(label);

    // ---- sizing: instant, undo bundled on gesture end ------------
    public string ActivatorText =>
        IsReturn ? _letter :
        Number.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Used by returns, whose ActivatorText shows the letter instead of the number.
    /// </summary>
    internal void SetLetter(string letter)
    {
        _letter = letter;
        Raise(nameof(ActivatorText));
    }
    public void Resize(double height, bool allTracks) => _owner.ResizeTracks(this, height, allTracks);

    /// <summary>
    /// Collapses down to the default height; returns whether anything changed.
    /// </summary>
    public bool CollapseToDefault()
    {
        // A base height at or below 56.5 counts as already default, so nothing is resized. Current
        // expansion heights are added to DefaultHeight because Height counts them on top of the
        // base.
        if (BaseHeight <= 56.5) return false;
        Resize(DefaultHeight + AutomationExpansionHeight + TakeExpansionHeight, false);
        return true;
    }
}

/*
 * Drives the Match EQ device. Its state is stored as bytes on the device and read as a
 * MatchEqState, while live capture and curves go through the engine slot the device is loaded
 * into. A capture runs StartMatchCapture and then StopMatchCaptureAsync, which collects each
 * requested spectrum block, merges it into the state and stores the result as one named edit.
 * Reference files and pasted text feed the same state through SetMatchEq.
 */
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
	/// <summary>True for the Match EQ device type.</summary>
	public static bool IsMatchEq(string type) => type == "matcheq";

	/// <summary>The device's stored Match EQ state.</summary>
	public MatchEqState MatchEqOf(ulong trackId, ulong deviceId) => MatchEqState.FromState(MatchEqDevice(trackId, deviceId).State);

	/// <summary>The device's raw stored state.</summary>
	public byte[] MatchEqStateBytes(ulong trackId, ulong deviceId) => MatchEqDevice(trackId, deviceId).State;

	public MatchCaptureStatus? MatchCaptureStatusOf(ulong trackId, ulong deviceId)
	{
		// This call only checks the device and its result is discarded. A device without a loaded
		// slot has no status.
		MatchEqDevice(trackId, deviceId);
		return DeviceSlot(trackId, deviceId) is { } slot ? Engine.GetMatchCapture(trackId, slot) : null;
	}

	public void StartMatchCapture(ulong trackId, ulong deviceId, MatchCaptureTarget targets)
	{
		var device = MatchEqDevice(trackId, deviceId);
		// At least one of Reference or Input must be requested, and a reference capture needs a
		// sidechain source. Engine failures surface as InvalidOperationException carrying the
		// engine's detail.
		if ((targets & (MatchCaptureTarget.Reference | MatchCaptureTarget.Input)) == 0) throw new ArgumentException("Capture the reference, the input or both.");
		if ((targets & MatchCaptureTarget.Reference) != 0 && device.Sidechain is null) throw new InvalidOperationException("Route a reference track to the Match EQ's sidechain first (or load a reference file).");
		if (DeviceSlot(trackId, deviceId) is not { } slot) throw new InvalidOperationException("The device is not loaded.");
		try { Engine.StartMatchCapture(trackId, slot, targets); }
		catch (EngineException exception) { throw new InvalidOperationException(exception.Detail, exception); }
	}

	public async Task<MatchEqState> StopMatchCaptureAsync(ulong trackId, ulong deviceId, MatchCaptureTarget targets, CancellationToken cancellationToken = default)
	{
		MatchEqDevice(trackId, deviceId);
		if (DeviceSlot(trackId, deviceId) is not { } slot) throw new InvalidOperationException("The device is not loaded.");
		// Flags other than Reference and Input are ignored. Blocks are taken in a fixed order:
		// Reference first, then Input.
		targets &= MatchCaptureTarget.Reference | MatchCaptureTarget.Input;
		Engine.StopMatchCapture(trackId, slot, targets);
		var blocks = new List<MatchSpectrum>();
		foreach (var target in new[] { MatchCaptureTarget.Reference, MatchCaptureTarget.Input })
		{
			if (!targets.HasFlag(target)) continue;
			var label = target == MatchCaptureTarget.Reference ? SidechainLabel(trackId, deviceId) : "Input";
			// A "still capturing" reply is retried every 20 ms, up to 50 times, which is about one
			// second. The next such failure, or any other engine error, becomes an
			// InvalidOperationException.
			for (var attempt = 0; ; attempt++)
			{
				try { blocks.Add(MatchEqState.ParseBlock(Engine.TakeMatchCapture(trackId, slot, target, label))); break; }
				// The tap keeps capturing until its callback notices the stop: retry shortly.
				catch (EngineException exception) when (exception.Detail.Contains("still capturing", StringComparison.Ordinal) && attempt < 50)
				{
					await Task.Delay(20, cancellationToken);
					if (IsDisposed) throw new OperationCanceledException();
				}
				catch (EngineException exception) { throw new InvalidOperationException(exception.Detail, exception); }
			}
		}
		// If neither flag was requested, nothing is stored and the current state is returned.
		if (blocks.Count == 0) return MatchEqOf(trackId, deviceId);
		// the slot may have been reused while the tap was copying: never graft the block onto a stranger
		if (!IsMatchEq(DeviceTypeOrNull(trackId, deviceId))) throw new InvalidOperationException("The device was removed during the capture.");
		var state = MatchEqOf(trackId, deviceId);
		foreach (var block in blocks) state = state.With(block);
		// The undo entry is named after what was captured; when only one block was taken, that
		// block's own kind decides the name.
		var what = blocks.Count == 2 ? "Reference and Input" : blocks[0].Kind == "reference" ? "Reference" : "Input";
		SetMatchEq(trackId, deviceId, state, $"Capture Match {what}"); // one undo entry for the one command
		return state;
	}

	public void LoadMatchReferenceFile(ulong trackId, ulong deviceId, string path)
	{
		MatchEqDevice(trackId, deviceId);
		path = Path.GetFullPath(path);
		if (!File.Exists(path)) throw new FileNotFoundException("Reference file not found: " + path, path);
		string block;
		// Analysis errors become ArgumentException. The parsed block is merged with With, the same
		// way a captured block is.
		try { block = AudioEngine.AnalyseMatchFile(path); }
		catch (EngineException exception) { throw new ArgumentException(exception.Detail, exception); }
		SetMatchEq(trackId, deviceId, MatchEqOf(trackId, deviceId).With(MatchEqState.ParseBlock(block)), $"Load Match Reference {Path.GetFileName(path)}");
	}

	public void ClearMatch(ulong trackId, ulong deviceId, MatchCaptureTarget targets)
	{
		// Each requested side is set to null. SetMatchEq still runs when no flag is set.
		var state = MatchEqOf(trackId, deviceId);
		if (targets.HasFlag(MatchCaptureTarget.Reference)) state = state with { Reference = null };
		if (targets.HasFlag(MatchCaptureTarget.Input)) state = state with { Input = null };
		SetMatchEq(trackId, deviceId, state, "Clear Match Captures");
	}

	public void SetMatchEqText(ulong trackId, ulong deviceId, string? text)
	{
		MatchEqState state;
		// The whole state is parsed from the text and replaces the stored state. A FormatException
		// becomes an ArgumentException.
		try { state = MatchEqState.Parse(text); }
		catch (FormatException exception) { throw new ArgumentException(exception.Message, exception); }
		SetMatchEq(trackId, deviceId, state, "Set Match EQ");
	}

	/// <summary>The live analysis curve of the given kind; null while the slot is unavailable.</summary>
	public float[]? MatchCurve(ulong trackId, ulong deviceId, MatchCurve kind, int pair)
	{
		// The device is checked first. The result is null when the device has no slot; otherwise
		// it is the engine's curve for the given pair.
		MatchEqDevice(trackId, deviceId);
		return DeviceSlot(trackId, deviceId) is { } slot ? Engine.GetMatchCurve(trackId, slot, kind, pair) : null;
	}
}

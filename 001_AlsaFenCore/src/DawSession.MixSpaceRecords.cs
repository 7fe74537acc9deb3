using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Jint;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Server;
using AlsaFen.Core.Model;
namespace AlsaFen.Core;

/// <summary>
/// The headless DAW session.
/// </summary>
public sealed partial class DawSession : IDisposable
{
    /// <summary>
    /// An output speaker — engine-side, for the mixer.
    /// </summary>
    public sealed record MixSpeaker(string Name, bool Mono, (int Kind, int Freq, double Gain, double Q, double Mix)[] Eq, double[] BandDb);

    /// <summary>
    /// A level loss in decibels for the named track.
    /// </summary>
    public sealed record MixSpeakerLoss(ulong TrackId, string Name, double Db);
    public sealed record MixSpaceMoved(ulong TrackId, string Name, double Azimuth, double Distance);
    /// <summary>
    /// Each From/To pair holds the position before and after the untangling, so a caller can show
    /// or undo the shift.
    /// </summary>
    public sealed record MixSpaceUntangled(ulong TrackId, string Name, double FromAzimuth, double ToAzimuth, double FromDistance, double ToDistance);

    /// <summary>
    /// One point of a track's place in the mix space, at a beat. Internal.
    /// </summary>
    private sealed record Place(double Beat, double Azimuth, double Distance, double Height, double Width)
    {
        /// <summary>The slant from the player: distance out the floor and height up.</summary>
        public double Slant => Math.Sqrt(Distance * Distance + Height * Height);
        /// <summary>The value on the named axis; any other name reads the width.</summary>
        public double Value(string id) => id switch { "azimuth" => Azimuth, "distance" => Distance, "height" => Height, _ => Width };
        /// <summary>
        /// Ease sits outside the positional list, so equality and deconstruction still cover it,
        /// but it stays null unless set in an initializer; Key passes it on as the keyframe's
        /// easing.
        /// </summary>
        public string Ease { get; init; }
        /// <summary>
        /// Like Ease, this is an init-only member outside the positional list, so it defaults to
        /// false and is kept by a with-copy.
        /// </summary>
        public bool Inner { get; init; }
        /// <summary>This place as a keyframe.</summary>
        public MixSpaceKeyframe Key => new(Beat, Azimuth, Distance, Height, Width, Ease);
    }

    public sealed record MixSpaceCollision(ulong Other, string OtherName, int Band, double Start, double End);

    private sealed partial class AutomationComparer : System.Collections.Generic.IEqualityComparer<AlsaFen.Core.Model.AutomationLane>
    {
        /// <summary>
        /// One shared comparer; callers reuse it instead of creating their own.
        /// </summary>
        public static readonly AutomationComparer Instance = new();
    }
}

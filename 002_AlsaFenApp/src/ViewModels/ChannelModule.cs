using System.Text.Json.Nodes;
using AlsaFen.App.Infrastructure;
using AlsaFen.Engine;

namespace AlsaFen.App.ViewModels;

/// <summary>A labelled pre-FX module within a channel rack.</summary>
public sealed record ChannelModule(string Label, string Name, ulong DeviceId, string OnParam);

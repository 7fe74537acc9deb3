using AlsaFen.Core.Model;

namespace AlsaFen.Core;

/// <summary>A project read from its manifest, with the transport settings saved beside it.</summary>
public sealed record LoadedProject(Project Project, TransportSettings Transport);

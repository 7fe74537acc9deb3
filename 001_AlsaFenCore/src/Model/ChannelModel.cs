using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace AlsaFen.Core.Model;

/// <summary>Per-channel devices. Pre before the inserts; Strip after.</summary>
public sealed record ChannelModel(DeviceModel Pre, DeviceModel Strip)
{
  /// <summary>
  /// Reserved ids at the top of the ulong range, so they stay apart from ordinary device ids; Get
  /// and With treat any other id as Strip.
  /// </summary>
  public const ulong PreId = ulong.MaxValue - 1, StripId = ulong.MaxValue - 2;
  public const string PreType = "chpre", StripType = "chstrip";
  public static bool IsChannelDevice(ulong id) => id is StripId or PreId;
  public DeviceModel Get(ulong id) => id == PreId ? Pre : Strip;
  public ChannelModel With(DeviceModel device) => device.Id == PreId ? this with { Pre = device } : this with { Strip = device };

  /// <summary>The full device chain: Pre, the inserts, then Strip. The last top-level mix space among the inserts is moved to the end, after Strip. Memoized per (channel, insert list).</summary>
  public ImmutableList<DeviceModel> ChainWith(ImmutableList<DeviceModel> inserts)
  {
    // The outer table is keyed by list identity, not contents: an equal but separate insert list
    // gets its own cache and builds its own chain.
    ConditionalWeakTable<ChannelModel, ImmutableList<DeviceModel>> cache = Chains.GetOrCreateValue(inserts);
    // The inner table is locked per insert list so that a chain for one (channel, list) pair is
    // built only once.
    lock (cache)
    {
      if (!cache.TryGetValue(this, out ImmutableList<DeviceModel>? chain))
      {
        // Only a top-level mix space counts; one inside a Rack has a nonzero EngineRackId and
        // stays in place.
        int rack = inserts.FindLastIndex(d => d.Type == "mixspace" && d.EngineRackId == 0u);
        // With inserts [A, M, B] and M the mix space, the chain is [Pre, A, B, Strip, M].
        chain = rack < 0 ? inserts.Insert(0, Pre).Add(Strip) : inserts.RemoveAt(rack).Insert(0, Pre).Add(Strip).Add(inserts[rack]);
        cache.AddOrUpdate(this, chain);
      }
      return chain;
    }
  }

  /// <summary>The default pair every track starts with.</summary>
  public static readonly ChannelModel Default = new(
    new DeviceModel(PreId, PreType, "Pre"),
    new DeviceModel(StripId, StripType, "Channel Strip"));

  /// <summary>Chains memoized per insert list, dropped together with the list.</summary>
  private static readonly ConditionalWeakTable<ImmutableList<DeviceModel>, ConditionalWeakTable<ChannelModel, ImmutableList<DeviceModel>>> Chains = [];
}

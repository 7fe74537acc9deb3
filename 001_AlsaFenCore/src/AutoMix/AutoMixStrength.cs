namespace AlsaFen.Core.AutoMix;

/// <summary>How far Fix moves toward the plan.</summary>
public static class AutoMixStrength
{
    /// <summary>A move at its strength: <paramref name="strength"/> times what the plan asked for.</summary>
    /// <remarks>
    /// Faders rebase on what the stem is now, so the move applied at full strength lands exactly where
    /// the audit predicted, and any other strength lands part-way. Movements that carry no level
    /// scale by their own parameters the same way, so every stage is gentler, not just the faders.
    /// </remarks>
    public static AutoMixFix Scale(AutoMixFix fix, double strength,
                                   Func<ulong, double> current,
                                   Func<ulong, ulong, string, double?> param)
    {
        // Action types not listed here fall through unchanged, so they apply at full strength
        // whatever the strength is.
        List<AutoMixAction> scaled =
        [
            .. fix.Actions.Select(action => action switch
            {
                AutoMixSetFader set => set with
                {
                    Db = Math.Round(current(set.TrackId)
                           + (set.Db - current(set.TrackId)) * strength, 2),
                },

                AutoMixOffsetVolume move => move with { Db = Math.Round(move.Db * strength, 2) },
                AutoMixSectionVolume move => move with { Db = Math.Round(move.Db * strength, 2) },
                AutoMixInputTrim move => move with { GainDb = Math.Round(move.GainDb * strength, 2) },

                AutoMixDelaySend move => move with
                {
                    SendDb = Math.Round(move.SendDb + 20.0 * Math.Log10(strength), 2),
                },

                AutoMixMasterWidth move => move with
                {
                    SideDb = Math.Round(move.SideDb * strength, 2),
                },

                AutoMixSectionTone move => move with
                {
                    Gains = move.Gains.ToDictionary(g => g.Key, g => Math.Round(g.Value * strength, 2)),
                },

                AutoMixMasterTone move => move with { Params = ParamsToward(move.Params) },

                AutoMixAddDevice move => move with
                {
                    Params = ParamsToward(move.Params),
                    DepthDb = move.DepthDb is { } d ? d * strength : null,
                },

                AutoMixSetDeviceParam move when param(move.TrackId, move.DeviceId, move.Param) is { } now
                    => move with
                    {
                        Value = Math.Round(now + (move.Value - now) * strength, 3),
                    },

                _ => action,
            })
        ];

        return fix with { Actions = scaled };

        IReadOnlyDictionary<string, double> ParamsToward(IReadOnlyDictionary<string, double> parameters) =>
            parameters.ToDictionary(kv => kv.Key, kv => ParamStep(kv.Key, kv.Value, strength));
    }

    // Gains, drive and makeup scale with the strength, a mix scales and stays within 0..1,
    // the rest keep their value.
    internal static double ParamStep(string key, double value, double s) =>
        key.EndsWith("_gain", StringComparison.Ordinal) || key is "gain" or "drive" or "makeup"
            ? value * s
            : key == "mix" ? Math.Clamp(value * s, 0, 1) : value;
}

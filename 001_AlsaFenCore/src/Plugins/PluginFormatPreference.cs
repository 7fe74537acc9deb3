namespace AlsaFen.Core.Plugins;

/// <summary>Policy for a plug-in that two formats registered twice: hide one.</summary>
public static class PluginFormatPreference
{
    /// <summary>The choices offered, in menu order: follow the host list, or
    /// prefer one of the formats two entries can share.</summary>
    public static readonly string[] Choices = ["all", "clap", "vst3", "au"];

    /// <summary>Picks out, by their <see cref="PluginInfo.TypeId"/>, the
    /// plug-ins of other formats that share name and vendor with an entry of
    /// the preferred format. <c>all</c> or an empty choice hides nothing.</summary>
    public static HashSet<string> HiddenDuplicates(IEnumerable<PluginInfo> plugins, string format)
    {
        // TypeIds are compared ordinally, so ids differing only in case count as different
        // entries.
        HashSet<string> hidden = new(StringComparer.Ordinal);

        // An empty choice is treated like "all": nothing is hidden.
        if (format is "all" or "") return hidden;

        // Name and vendor are matched after trimming and upper-casing, so " Foo " and "foo" from
        // the same vendor form one group.
        foreach (var group in plugins.GroupBy(p => (Vendor: p.Vendor.Trim().ToUpperInvariant(), Name: p.Name.Trim().ToUpperInvariant())))
        {
            // The preference applies per plug-in: a pair whose members do not
            // include the preferred format keeps every entry.
            if (!group.Any(p => IsFormat(p, format))) continue;

            foreach (var plugin in group)
            {
                // Everything else in the group is hidden, including entries of a third format,
                // while every entry of the preferred format stays, even duplicates.
                if (!IsFormat(plugin, format)) hidden.Add(plugin.TypeId);
            }
        }

        return hidden;
    }

    private static bool IsFormat(PluginInfo plugin, string format) =>
        plugin.Format.Equals(format, StringComparison.OrdinalIgnoreCase);
}

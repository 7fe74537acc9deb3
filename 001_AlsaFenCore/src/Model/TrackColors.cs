/*
 * Gives each track index a palette color, cycling through the list.
 */
namespace AlsaFen.Core.Model;

/// <summary>Track color palette, picked cyclically by index.</summary>
public static class TrackColors
{
    public static readonly IReadOnlyList<string> Palette =
    [
        "#E8A33C", "#E86C3C", "#D9504F", "#C9487D", "#A05CC9",
        "#6C6FD9", "#3F8FD9", "#35A9C2", "#2FB39A", "#56B85A",
        "#9CC244", "#D1C23B", "#B88A5E", "#8C8C8C", "#C7A3D9", "#8FB8E0"
    ];

    /// <summary>
    /// The double modulo keeps negative indexes in range, so -1 gives the last color.
    /// </summary>
    public static string ForIndex(int index) =>
        Palette[((index % Palette.Count) + Palette.Count) % Palette.Count];
}

namespace AlsaFen.Core.Modular;

/// <summary>Modules in the rack sit on a coarse cell lattice.</summary>
public static class ModularGrid
{
    public const double Cell = 20;
    public const int MajorEvery = 5;

    /// <summary>
    /// Rounds to the nearest cell and never returns a negative coordinate: 47 snaps to 40, 51 to
    /// 60, and -15 to 0.
    /// </summary>
    public static double Snap(double value) => Math.Max(0, Math.Round(value / Cell) * Cell);

    /// <summary>The smallest cell-multiple size that contains the given pixel size.</summary>
    public static double Ceil(double size) => Math.Ceiling(size / Cell - 1e-9) * Cell;

    /// <summary>
    /// A negative value is never on the grid, because it snaps to 0.
    /// </summary>
    public static bool IsOnGrid(double value) => Math.Abs(value - Snap(value)) < 1e-9;

    public static ModularPatch SnapModules(ModularPatch patch,
        IReadOnlyCollection<int>? moduleIds = null)
    {
        // The module list is copied first because each move returns a new patch, and the loop
        // keeps reading the old one.
        foreach (var m in patch.Modules.Where(m =>
                     moduleIds is null || moduleIds.Contains(m.Id)).ToList())
            patch = patch.MoveModule(m.Id, Snap(m.X), Snap(m.Y));
        return patch;
    }
}

namespace AlsaFen.Core.Generators.WandAi;

/// <summary>
/// How the wand sources notes.
/// <list type="bullet">
/// <item><see cref="Algorithm"/> — the deterministic generators. No model involvement.</item>
/// <item><see cref="Ai"/> — a learned drum-groove model run via <see cref="AlsaFen.Engine.IOnnxRuntime"/>.</item>
/// <item><see cref="Auto"/> — models do most, but heuristic enforcement caps extremes and blends back to
/// repeat.</item>
/// </list>
/// </summary>
public enum WandAiMode { Algorithm, Ai, Auto }

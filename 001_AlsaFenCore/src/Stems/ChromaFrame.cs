/*
 * Holds one frame's time in seconds, two arrays and a level in dB.
 */
namespace AlsaFen.Core.Stems;

public sealed record ChromaFrame(double Seconds, double[] Chroma, double[] Bass, double LevelDb);

namespace AlsaFen.Core;
using AlsaFen.Engine;
/// <summary>Room-correction curves: measured, target, correction and predicted response over a shared frequency grid.</summary>
public sealed record RoomCurves(float[] Hz, float[] Measured, float[] Target, float[] Correction, float[] Predicted, RoomCorrectionSummary Summary);

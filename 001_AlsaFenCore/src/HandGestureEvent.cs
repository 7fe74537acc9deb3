namespace AlsaFen.Core;

/// <summary>A discrete gesture event raised on the frame it happened: a pinch or a two-hand
/// spread starting or ending, or a briefly held closed fist.</summary>
public enum HandGestureEvent { PinchStart, PinchEnd, SpreadStart, SpreadEnd, Fist }

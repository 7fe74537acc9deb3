namespace AlsaFen.Core.AutoMix;

/// <summary>
/// The settings of a plane a voice can sit on: the depth behind it, the ambience it
/// gets, the top end it keeps, and how its hits are handled.
/// </summary>
/// <param name="Distance">0 at the front; 1 is as far back as this mix puts a voice.</param>
/// <param name="Room">0 is a voice with nothing behind it, 1 a voice drowned in its
/// own hall.</param>
/// <param name="AirCeilingDb">How much top end the plane keeps at most.</param>
/// <param name="CompressHits">Whether the voice's hits get a compressor.</param>
/// <param name="TransientAttack">The attack used on the hits.</param>
public sealed record AutoMixPlaneRule(
    double Distance,
    double Room,
    double AirCeilingDb,
    bool CompressHits,
    double TransientAttack);

/// <summary>What the planning stage knows about one plane: how many tracks sit on it,
/// their level now and the level they should come to, and the room on it.</summary>
public sealed record AutoMixPlaneLevel(
    AutoMixPlane Plane,
    int Tracks,
    double LevelNow,
    double LevelTarget,
    double RoomDb);

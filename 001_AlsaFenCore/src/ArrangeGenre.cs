namespace AlsaFen.Core;

/// <summary>The production genre an arrangement follows (see <see cref="AutoArranger.GenreOf"/>).
/// Custom is a user preset whose base genre is unknown; it plays like the default, Psytrance.</summary>
public enum ArrangeGenre { Psytrance, Techno, House, Trance, BassMusic, Song, Ambient, Custom }

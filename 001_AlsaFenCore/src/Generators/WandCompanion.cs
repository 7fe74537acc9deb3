using AlsaFen.Core.Licensing;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Generators;

/// <summary>One instrument in a request — its notes plus whether kicks are to dodge.</summary>
public sealed record WandCompanion(
    IReadOnlyList<NoteModel>      Notes,
    bool                          Drums    = false,
    string                        Name     = "",
    IReadOnlyDictionary<int, string>? PadNames = null);

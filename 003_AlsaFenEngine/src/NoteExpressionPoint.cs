/*
 * Immutable value pairing a note and expression kind with a time and value.
 */
namespace AlsaFen.Engine;

public readonly record struct NoteExpressionPoint(
    int Note,
    NoteExpressionKind Kind,
    double Time,
    double Value
);

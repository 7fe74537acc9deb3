/*
 * Declares one interface whose method takes an optional typed string, defaulting to null, and
 * returns a bool.
 */
namespace AlsaFen.App.Controls;

public interface INumericEntryTarget
{
    bool BeginNumericEntry(string? typed = null);
}

/*
 * Validates an operation ID, throwing ArgumentException on a bad form and returning silently
 * otherwise.
 */
using System;
using System.Linq;

namespace AlsaFen.Core.Commands;

public static class OperationId
{
    public static void Validate(string id)
    {
        // Splitting on dots rejects leading, trailing or doubled dots: "a..b" yields an empty
        // part.
        if (string.IsNullOrEmpty(id) || id.Length > 160 ||
            id.Split('.').Any(p => p.Length == 0) ||
            id.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.' and not '_'))
        {
            throw new ArgumentException(
                "Operation ID must contain 1..160 ASCII letters, digits, dots, underscores or hyphens, with no empty segments.");
        }
    }
}

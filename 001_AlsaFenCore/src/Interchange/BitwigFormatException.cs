namespace AlsaFen.Core.Interchange;

/// <summary>
/// The file is not one this reader understands: the section moved between versions, the value type
/// is new to it, or the bytes are not what they should be.
/// </summary>
public sealed class BitwigFormatException : InvalidOperationException
{
    /// <summary>
    /// Deriving from InvalidOperationException means handlers that catch that type also catch
    /// format errors.
    /// </summary>
    public BitwigFormatException(string message) : base(message) { }
}

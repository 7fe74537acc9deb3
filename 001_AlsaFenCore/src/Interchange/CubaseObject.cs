namespace AlsaFen.Core.Interchange;

// Cubase writes its own description of the data types it keeps in memory, in
// front of the data itself.

internal sealed class CubaseFormatException : Exception
{
    public CubaseFormatException(string message) : base(message) { }
}

// A description of one class in the file, and where its data lies.
internal readonly record struct CubaseObject(string Class, int Version, int Payload, int End)
{
    /// <summary>
    /// End is exclusive, so Size is the byte count of the data after the size word; zero when the
    /// object holds nothing.
    /// </summary>
    public int Size => End - Payload;
}

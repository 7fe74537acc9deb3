namespace AlsaFen.Core.Interchange;

// Thrown when a Cubase project cannot be imported.
public sealed class CubaseImportException : InvalidOperationException
{
    /// <summary>
    /// The inner exception, when given, holds the format error that stopped the import.
    /// </summary>
    public CubaseImportException(string message, Exception? inner = null) : base(message, inner) { }
}

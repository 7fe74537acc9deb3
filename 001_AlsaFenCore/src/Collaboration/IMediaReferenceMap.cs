namespace AlsaFen.Core.Collaboration;

/// <summary>
/// Translates between local media paths and the content references (<c>cas:hash/name</c>, <c>lost:name</c>)
/// that travel in the shared document.
/// </summary>
public interface IMediaReferenceMap
{
    /// <summary>The reference for a local file.</summary>
    string ToReference(string localPath);

    /// <summary>The local path a reference resolves to.</summary>
    string ToLocalPath(string reference);
}

namespace AlsaFen.Core.External;

public sealed partial class ExternalControlServer : IAsyncDisposable
{
}

// Stand-in for Windows.Storage.Streams random-access streams: each one just exposes a .NET Stream
// (see WindowsRuntimeStreamExtensions for the adapters).
namespace Windows.Storage.Streams;

public interface IRandomAccessStream : IDisposable
{
    Stream Stream { get; }
}

public sealed class InMemoryRandomAccessStream : IRandomAccessStream
{
    public Stream Stream { get; } = new MemoryStream();

    public void Seek(ulong position) => Stream.Position = (long)position;

    public void Dispose() => Stream.Dispose();
}

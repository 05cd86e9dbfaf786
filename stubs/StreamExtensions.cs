// Stand-in for System.IO.WindowsRuntimeStreamExtensions: adapts .NET streams to the
// IRandomAccessStream stand-in and back, by wrapping and unwrapping the same Stream.
using Windows.Storage.Streams;

namespace System.IO;

public static class WindowsRuntimeStreamExtensions
{
    public static IRandomAccessStream AsRandomAccessStream(this Stream stream) => new Wrapper(stream);

    public static Stream AsStreamForRead(this IRandomAccessStream stream) => stream.Stream;

    sealed class Wrapper(Stream stream) : IRandomAccessStream
    {
        public Stream Stream => stream;

        // The wrapped stream stays open: its owner may rewind and read it again.
        public void Dispose() { }
    }
}

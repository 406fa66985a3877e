// Stand-in for System.Runtime.InteropServices.WindowsRuntime: the conversions between WinRT buffers and streams
// and .NET arrays and streams.
using System.IO;
using System.Linq;
using Windows.Storage.Streams;

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source)
        {
            return new global::Windows.Storage.Streams.Buffer(source, (uint)source.Length);
        }

        /// <summary>The bytes in use of the buffer.</summary>
        public static byte[] ToArray(this IBuffer source)
        {
            return ((global::Windows.Storage.Streams.Buffer)source).Data.Take((int)source.Length).ToArray();
        }

        public static Stream AsStream(this IBuffer source)
        {
            return new MemoryStream(((global::Windows.Storage.Streams.Buffer)source).Data, 0, (int)source.Length, false);
        }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        /// <summary>The .NET stream under a random access stream.</summary>
        public static Stream AsStream(this IRandomAccessStream stream)
        {
            return ((RandomAccessStream)stream).Stream;
        }
    }
}

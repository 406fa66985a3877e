// Stand-in for System.Runtime.InteropServices.WindowsRuntime: the conversions between WinRT buffers and streams
// and .NET arrays and streams.
namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
    }
}

using System.Net;
using System.Runtime.InteropServices;

// What the net48 build lacks and Polyfill does not fill.

namespace System.Net.Http
{
    /// <summary>The .NET Framework handler, with the pooled connection lifetime setting newer .NET has.</summary>
    sealed class SocketsHttpHandler : HttpClientHandler
    {
        public TimeSpan PooledConnectionLifetime { get; set; }
    }
}

namespace System.Windows.Forms
{
    enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

    static class CompatExtensions
    {
        extension(DecompressionMethods)
        {
            public static DecompressionMethods All => DecompressionMethods.GZip | DecompressionMethods.Deflate;
        }

        extension(System.Numerics.BitOperations)
        {
            public static int LeadingZeroCount(uint value)
            {
                var count = 0;
                for (var bit = 1u << 31; bit != 0 && (value & bit) == 0; bit >>= 1) count++;
                return count;
            }
        }

        extension(Application)
        {
            /// <summary>Windows 10 DPI awareness contexts are -1 (unaware) to -5 (unaware, GDI scaled).</summary>
            public static bool SetHighDpiMode(HighDpiMode mode) =>
                OperatingSystem.IsWindows() && SetProcessDpiAwarenessContext(-1 - (nint)mode);
        }

        [DllImport("user32.dll")]
        static extern bool SetProcessDpiAwarenessContext(nint value);
    }
}

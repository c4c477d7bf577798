using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Bhaptics.Tact;
using Microsoft.Win32;

namespace TorviLor.Utils
{
    public static class Utilities
    {
        /// <summary>
        /// False where WPF is not there at all: then no thread is the UI thread.
        /// </summary>
        private static readonly bool HasWpf = Type.GetType("System.Windows.Application, PresentationFramework", false) != null;

        public static long GetCurrentMillis()
        {
            return CommonUtils.GetCurrentMillis();
        }

        public static string ConvertByteArrayToString(byte[] bytes)
        {
            return CommonUtils.ConvertByteArrayToString(bytes);
        }

        /// <summary>
        /// Runs the action on the window's thread; without a running application, on this one.
        /// </summary>
        public static void RunOnUiThread(Action action)
        {
            if (HasWpf)
            {
                RunOnDispatcher(action);
            }
            else
            {
                action();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunOnDispatcher(Action action)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.BeginInvoke(action);
            }
        }

        /// <summary>
        /// True when nothing listens on the TCP port.
        /// </summary>
        public static bool PortAvailable(int port)
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().All(endPoint => endPoint.Port != port);
        }

        public static string GetOsName()
        {
            if (!OperatingSystem.IsWindows())
            {
                return RuntimeInformation.OSDescription;
            }
            return ReadWindowsVersion("ProductName") ?? RuntimeInformation.OSDescription;
        }

        /// <summary>
        /// The Windows feature release, e.g. "1909" or "22H2"; empty elsewhere.
        /// </summary>
        public static string GetReleaseId()
        {
            if (!OperatingSystem.IsWindows())
            {
                return "";
            }
            return ReadWindowsVersion("DisplayVersion") ?? ReadWindowsVersion("ReleaseId") ?? "";
        }

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private static string ReadWindowsVersion(string name)
        {
            return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", name, null) as string;
        }
    }
}

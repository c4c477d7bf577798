/*
 * Declares a timer contract with start, stop and an Elapsed event. It also declares P/Invoke
 * bindings and their callback delegate for the Windows multimedia timer functions timeSetEvent and
 * timeKillEvent in winmm.dll.
 */
using System;
using System.Runtime.InteropServices;

namespace TorviLor.Utils
{
    public interface ITimer : IDisposable
    {
        event EventHandler Elapsed;
        void StartTimer();
        void StopTimer();
    }

    internal delegate void MultimediaTimerCallback(uint id, uint msg, ref uint userCtx, uint rsv1, uint rsv2);

    internal static class NativeMethods
    {
        [DllImport("winmm.dll", EntryPoint = "timeSetEvent", SetLastError = true)]
        internal static extern uint TimeSetEvent(uint msDelay, uint msResolution, MultimediaTimerCallback callback, ref uint userCtx, uint eventType);

        [DllImport("winmm.dll", EntryPoint = "timeKillEvent", SetLastError = true)]
        internal static extern void TimeKillEvent(uint uTimerId);
    }
}

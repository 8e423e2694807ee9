using System;
using System.Runtime.InteropServices;

namespace SchoolBellSystem
{
    /// <summary>
    /// Keeps the PC and its display awake. The state belongs to the calling thread, so both calls
    /// are made from the UI thread. Never throws.
    /// </summary>
    public static class NativePowerManagement
    {
        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;
        private const uint ES_DISPLAY_REQUIRED = 0x00000002;

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);

        public static void EnableKeepAwake()
        {
            try { SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED); } catch { }
        }

        public static void DisableKeepAwake()
        {
            try { SetThreadExecutionState(ES_CONTINUOUS); } catch { }
        }
    }
}

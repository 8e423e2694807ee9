using System;
using System.Runtime.InteropServices;

namespace SchoolBellSystem
{
    /// <summary>
    /// Windows master volume of the default output device (Core Audio). Never throws; does nothing
    /// where Core Audio is absent.
    /// </summary>
    public static class WindowsMasterVolume
    {
        /// <summary>
        /// Sets the master level (clamped to [0, 1]) and unmutes the device.
        /// </summary>
        public static void SetVolume(float level)
        {
            IMMDeviceEnumerator enumerator = null;
            IMMDevice device = null;
            IAudioEndpointVolume volume = null;

            try
            {
                enumerator = (IMMDeviceEnumerator)(object)new MMDeviceEnumeratorComObject();
                // Data flow 0 = eRender; role 1 = eMultimedia, falling back to 0 = eConsole, as in AudioHealthHelper
                int hr = enumerator.GetDefaultAudioEndpoint(0, 1, out device);
                if (hr != 0 || device == null)
                {
                    hr = enumerator.GetDefaultAudioEndpoint(0, 0, out device);
                }
                if (hr != 0 || device == null) return;

                Guid iid = typeof(IAudioEndpointVolume).GUID;
                // 1 is CLSCTX_INPROC_SERVER.
                hr = device.Activate(ref iid, 1, IntPtr.Zero, out object volumeObj);
                if (hr != 0 || volumeObj == null) return;

                volume = (IAudioEndpointVolume)volumeObj;
                Guid ctx = Guid.Empty;
                volume.SetMasterVolumeLevelScalar(Math.Max(0f, Math.Min(1f, level)), ref ctx);
                volume.SetMute(false, ref ctx);
            }
            catch { }
            finally
            {
                try { if (volume != null) Marshal.ReleaseComObject(volume); } catch { }
                try { if (device != null) Marshal.ReleaseComObject(device); } catch { }
                try { if (enumerator != null) Marshal.ReleaseComObject(enumerator); } catch { }
            }
        }
    }
}

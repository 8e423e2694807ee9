using System;
using System.Runtime.InteropServices;

namespace SchoolBellSystem
{
    public class AudioHealthStatus
    {
        public bool IsHealthy { get; set; }
        public bool HasOutputDevice { get; set; }
        public bool IsMuted { get; set; }
        public int VolumePercent { get; set; }
        public string WarningMessage { get; set; }
    }

    public static class AudioHealthHelper
    {
        /// <summary>
        /// Taken from the interface's declared GUID, so that attribute must match the Core Audio
        /// IAudioEndpointVolume IID.
        /// </summary>
        private static readonly Guid IID_IAudioEndpointVolume = typeof(IAudioEndpointVolume).GUID;

        /// <summary>
        /// Checks Windows master volume/mute status and active audio output device.
        /// Ensures school bell ringing can actually reach speakers and amplifier.
        /// </summary>
        public static AudioHealthStatus CheckAudioHealth()
        {
            // Starts out healthy. Only a missing device, a failed activation, a failed query, mute
            // or low volume turns it unhealthy.
            var status = new AudioHealthStatus
            {
                IsHealthy = true,
                HasOutputDevice = true,
                IsMuted = false,
                VolumePercent = 100,
                WarningMessage = ""
            };

            IMMDeviceEnumerator enumerator = null;
            IMMDevice device = null;
            IAudioEndpointVolume volume = null;

            try
            {
                enumerator = (IMMDeviceEnumerator)(object)new MMDeviceEnumeratorComObject();
                // Data flow 0 = eRender (Speakers / PA Amp); role 1 = eMultimedia, falling back to 0 = eConsole
                int hr = enumerator.GetDefaultAudioEndpoint(0, 1, out device);
                if (hr != 0 || device == null)
                {
                    hr = enumerator.GetDefaultAudioEndpoint(0, 0, out device);
                }

                if (hr != 0 || device == null)
                {
                    status.IsHealthy = false;
                    status.HasOutputDevice = false;
                    status.VolumePercent = 0;
                    status.WarningMessage = "No active speaker or amplifier audio device detected! Check AUX/USB/HDMI cable.";
                    return status;
                }

                Guid iid = IID_IAudioEndpointVolume;
                // 1 is CLSCTX_INPROC_SERVER.
                hr = device.Activate(ref iid, 1, IntPtr.Zero, out object volumeObj);
                if (hr != 0 || volumeObj == null)
                {
                    status.IsHealthy = false;
                    status.HasOutputDevice = false;
                    status.VolumePercent = 0;
                    status.WarningMessage = "Audio output endpoint could not be accessed. Check Windows Sound settings.";
                    return status;
                }

                volume = (IAudioEndpointVolume)volumeObj;
                volume.GetMute(out bool muted);
                volume.GetMasterVolumeLevelScalar(out float level);
                // The scalar runs from 0 to 1. For example, 0.046 rounds to 5% and passes, while
                // 0.044 rounds to 4% and warns.
                int volPercent = (int)Math.Round(level * 100.0f);

                status.IsMuted = muted;
                status.VolumePercent = volPercent;

                // Mute is checked first, so a muted device reports the mute message whatever its
                // level.
                if (muted)
                {
                    status.IsHealthy = false;
                    status.WarningMessage = "PC speakers are MUTED in Windows! Unmute audio so school bells can be heard.";
                }
                else if (volPercent < 5)
                {
                    status.IsHealthy = false;
                    status.WarningMessage = $"PC master speaker volume is very low ({volPercent}%). Increase volume for PA amplifier.";
                }
            }
            catch (Exception ex)
            {
                // A query that fails cannot vouch for the speakers, so it is reported as a warning.
                status.IsHealthy = false;
                status.WarningMessage = "Audio output status could not be read (" + ex.Message + "). Check Windows Sound settings.";
            }
            finally
            {
                // Released in reverse order of acquisition. Each release is guarded so one failure
                // does not skip the rest.
                try { if (volume != null) Marshal.ReleaseComObject(volume); } catch { }
                try { if (device != null) Marshal.ReleaseComObject(device); } catch { }
                try { if (enumerator != null) Marshal.ReleaseComObject(enumerator); } catch { }
            }

            return status;
        }

        /// <summary>
        /// Sets the Windows master volume to the target level; levels below 25% are raised to 85%, levels above 100% are capped.
        /// </summary>
        public static bool UnmuteAndRestoreVolume(float targetLevel)
        {
            try
            {
                // Anything below 0.25, negatives included, becomes 0.85. For example, 0.2 becomes
                // 0.85, 1.3 becomes 1.0, and 0.25 stays as it is.
                if (targetLevel < 0.25f) targetLevel = 0.85f;
                if (targetLevel > 1.0f) targetLevel = 1.0f;

                WindowsMasterVolume.SetVolume(targetLevel);
                return true;
            }
            catch
            {
                // Reached only when setting the volume throws.
                return false;
            }
        }
    }
}

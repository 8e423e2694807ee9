/*
 * Supplies a playable file path for the emergency alarm. A file uploaded to Audio\Bell under one
 * of four fixed names is used when present. Otherwise a two-wail siren WAV is synthesized into the
 * temp folder and reused on later calls. The result is null only when synthesis fails.
 */
using System;
using System.IO;
using System.Text;

namespace SchoolBellSystem
{
    public static class EmergencySirenGenerator
    {
        public static string ResolveEmergencyAudioPath()
        {
            string bellDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio", "Bell");

            // 1. Check for custom-uploaded emergency/siren audio files (mp3/wav)
            string[] candidates = new[]
            {
                Path.Combine(bellDir, "emergency.mp3"),
                Path.Combine(bellDir, "emergency.wav"),
                Path.Combine(bellDir, "siren.mp3"),
                Path.Combine(bellDir, "siren.wav")
            };

            // Candidates are checked in order, so emergency.mp3 wins over emergency.wav and both
            // win over the siren files.
            foreach (var path in candidates)
            {
                if (File.Exists(path))
                    return path;
            }

            // 2. Absolute fallback: programmatically synthesize a sweeping siren wail
            return EnsureBuiltInSirenWav();
        }

        private static string EnsureBuiltInSirenWav()
        {
            string filePath = Path.Combine(Path.GetTempPath(), "SchoolBellEmergencySiren.wav");
            try
            {
                // A cached file over 44000 bytes is reused; a full synthesized file is 211724
                // bytes (a 44-byte header plus 105840 two-byte samples), so a truncated file is
                // regenerated.
                if (File.Exists(filePath) && new FileInfo(filePath).Length > 44000)
                {
                    return filePath;
                }

                int sampleRate = 44100;
                double durationSec = 2.4; // Wail cycle
                // 44100 × 2.4 gives 105840 mono samples.
                int sampleCount = (int)(sampleRate * durationSec);
                short[] data = new short[sampleCount];

                double phase = 0.0;
                for (int i = 0; i < sampleCount; i++)
                {
                    double t = (double)i / sampleRate;
                    
                    // Frequency sweeping up and down between 620 Hz and 1120 Hz (slow, smooth wail)
                    double sweepPhase = 0.5 - 0.5 * Math.Cos(2.0 * Math.PI * t / 1.2);
                    double hz = 620.0 + 500.0 * sweepPhase;
                    
                    // Envelope with soft attack/decay
                    double env = 0.88;
                    // 441 samples is a 10 ms linear fade at each end, which keeps the clip from
                    // clicking when it starts or stops.
                    if (i < 441) env *= i / 441.0;
                    else if (i > sampleCount - 441) env *= (sampleCount - i) / 441.0;

                    // The phase is accumulated rather than computed as hz × t, so the waveform
                    // stays continuous while the frequency changes.
                    phase += 2.0 * Math.PI * hz / sampleRate;
                    // Blend sine with subtle 2nd harmonic overtone
                    double sample = 0.75 * Math.Sin(phase) + 0.25 * Math.Sin(phase * 2.0);
                    // The peak is at most 0.88 × 30000 = 26400, within the short range, so the
                    // cast never wraps.
                    data[i] = (short)(sample * env * 30000);
                }

                using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                using (var bw = new BinaryWriter(fs))
                {
                    int dataSize = sampleCount * 2;
                    bw.Write(Encoding.ASCII.GetBytes("RIFF"));
                    // The RIFF size counts everything after this field: the remaining 36 header
                    // bytes plus the sample data.
                    bw.Write(36 + dataSize);
                    bw.Write(Encoding.ASCII.GetBytes("WAVE"));
                    bw.Write(Encoding.ASCII.GetBytes("fmt "));
                    bw.Write(16);
                    // PCM format 1, one channel, 44100 Hz, a byte rate of 88200 (2 bytes per
                    // sample), block align 2 and 16 bits per sample.
                    bw.Write((short)1);
                    bw.Write((short)1);
                    bw.Write(sampleRate);
                    bw.Write(sampleRate * 2);
                    bw.Write((short)2);
                    bw.Write((short)16);
                    bw.Write(Encoding.ASCII.GetBytes("data"));
                    bw.Write(dataSize);
                    for (int i = 0; i < sampleCount; i++) bw.Write(data[i]);
                }

                return filePath;
            }
            catch
            {
                // Any I/O failure, such as an unwritable temp folder, returns null, so a caller
                // may get no siren path at all.
                return null;
            }
        }
    }
}

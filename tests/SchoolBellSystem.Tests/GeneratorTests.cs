/*
 * Checks two generators by their output. The emergency siren must be written to the temp folder as
 * a 16-bit mono PCM WAV file with enough loud samples. The QR matrix for a short URL must have the
 * expected size, three finder patterns and a light quiet zone.
 */
using System;
using System.IO;
using Xunit;

namespace SchoolBellSystem.Tests
{
    public class GeneratorTests
    {
        [Fact]
        public void EmergencySiren_IsWrittenAsAudiblePcmWave()
        {
            string expected = Path.Combine(Path.GetTempPath(), "SchoolBellEmergencySiren.wav");
            // Deleting the file first makes the generator write it again, so the checks see fresh
            // output.
            if (File.Exists(expected)) File.Delete(expected);

            string path = EmergencySirenGenerator.ResolveEmergencyAudioPath();

            Assert.Equal(expected, path);
            byte[] wav = File.ReadAllBytes(path);
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
            Assert.Equal("WAVE", System.Text.Encoding.ASCII.GetString(wav, 8, 4));
            // The RIFF size counts everything after the file's first 8 bytes.
            Assert.Equal(wav.Length - 8, BitConverter.ToInt32(wav, 4));
            Assert.Equal(1, BitConverter.ToInt16(wav, 20));      // PCM
            Assert.Equal(1, BitConverter.ToInt16(wav, 22));      // mono
            Assert.Equal(44100, BitConverter.ToInt32(wav, 24));
            Assert.Equal(16, BitConverter.ToInt16(wav, 34));
            // The fields follow the standard 44-byte header, whose data chunk size must cover the
            // rest of the file.
            int dataSize = BitConverter.ToInt32(wav, 40);
            Assert.Equal(wav.Length - 44, dataSize);
            // Each sample is 2 bytes, so more than 88200 samples means over two seconds at 44100
            // samples a second.
            Assert.True(dataSize / 2 > 44100 * 2, "about 2.4 s of samples");

            int peak = 0;
            // Samples are read as little-endian 16-bit values from offset 44 to the end.
            for (int i = 44; i < wav.Length; i += 2) peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(wav, i)));
            Assert.InRange(peak, 20000, 32767);
        }

        [Fact]
        public void QrCode_ForPortalUrl_HasFinderPatternsInThreeCorners()
        {
            bool[,] m = SimpleQrCode.GenerateMatrix("http://192.168.1.20:8088", 4);

            int size = m.GetLength(0);
            Assert.Equal(size, m.GetLength(1));
            // 24 bytes need version 2: 25 modules plus a quiet zone of 4 on each side.
            Assert.Equal(25 + 8, size);
            AssertFinder(m, 4, 4);
            // Finders start past the quiet zone: with size 33, the top right one starts at column
            // 22 and the bottom left one at row 22.
            AssertFinder(m, 4, size - 4 - 7);
            AssertFinder(m, size - 4 - 7, 4);
            // Rows 0 and 3 and column 0 lie in the quiet zone and must be all light.
            for (int i = 0; i < size; i++) Assert.False(m[0, i] || m[i, 0] || m[3, i]);
        }

        private static void AssertFinder(bool[,] m, int row, int col)
        {
            for (int r = 0; r < 7; r++)
            {
                for (int c = 0; c < 7; c++)
                {
                    // A 7 by 7 finder is a dark border, then a light ring, then a dark 3 by 3
                    // core.
                    bool ring = r == 0 || r == 6 || c == 0 || c == 6;
                    bool core = r >= 2 && r <= 4 && c >= 2 && c <= 4;
                    Assert.Equal(ring || core, m[row + r, col + c]);
                }
            }
        }
    }
}

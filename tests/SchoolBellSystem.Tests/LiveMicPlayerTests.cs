/*
 * Feeds LiveMicPlayer synthetic 16-bit PCM chunks and checks that speech detection and the VU
 * level follow them. Silence stays inactive, a loud tone turns detection on and Stop turns it off.
 * Short chunks count only in pairs, and the sensitivity setting moves the threshold.
 */
using System;
using Xunit;

namespace SchoolBellSystem.Tests
{
    public class LiveMicPlayerTests
    {
        private static byte[] Tone(int samples, short amplitude)
        {
            byte[] pcm = new byte[samples * 2];
            for (int i = 0; i < samples; i++)
            {
                // A 440 Hz sine at a 22050 Hz sample rate, peaking at the given amplitude.
                short s = (short)(amplitude * Math.Sin(2 * Math.PI * 440 * i / 22050.0));
                // The low byte is written first, so each sample is little-endian.
                pcm[i * 2] = (byte)(s & 0xFF);
                pcm[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
            }
            return pcm;
        }

        [Fact]
        public void SpeechDetection_FollowsTheFedPcm()
        {
            using (var player = new LiveMicPlayer())
            {
                player.Start(22050, false, 0.95);
                Assert.True(player.IsRunning);

                // 4096 zero bytes are 2048 silent samples, which must give a VU level of exactly
                // 0.
                player.EnqueuePcm16(new byte[4096]);
                Assert.False(player.IsSpeechActive());
                Assert.Equal(0, player.LastVuLevel);

                player.EnqueuePcm16(Tone(2048, 12000));
                Assert.True(player.IsSpeechActive());
                Assert.True(player.LastVuLevel > 50);

                player.Stop();
                Assert.False(player.IsSpeechActive());
            }
        }

        [Fact]
        public void SpeechDetection_ShortChunksNeedTwoInARow()
        {
            using (var player = new LiveMicPlayer())
            {
                player.Start();
                // 400 samples at 22050 Hz last about 18 ms; one such chunk is not enough, but a
                // second in a row is.
                player.EnqueuePcm16(Tone(400, 12000));
                Assert.False(player.IsSpeechActive());
                player.EnqueuePcm16(Tone(400, 12000));
                Assert.True(player.IsSpeechActive());
            }
        }

        [Fact]
        public void SpeechSensitivity_LowIgnoresAQuietVoiceThatHighHears()
        {
            using (var player = new LiveMicPlayer())
            {
                player.Start();
                player.SetSpeechSensitivity("low");
                // The same quiet tone, peaking at 1500, is fed under both settings, so only the
                // sensitivity differs.
                player.EnqueuePcm16(Tone(2048, 1500));
                Assert.False(player.IsSpeechActive());
                player.SetSpeechSensitivity("high");
                player.EnqueuePcm16(Tone(2048, 1500));
                Assert.True(player.IsSpeechActive());
            }
        }
    }
}

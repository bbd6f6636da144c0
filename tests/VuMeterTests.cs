/*
 * Tests a VuMeter by driving it the way the app's timer does. Each test writes a 500 Hz sine WAV
 * into its own temp folder and opens it. It then calls SetState every 50 ms with a playhead
 * position and a playing flag, until LevelL/LevelR reach the expected RMS or time runs out. The
 * tests cover per-channel stereo levels, mono shown on both sides, following forward and backward
 * jumps, zero on pause and StopFile, and metering again after a missing file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NAudio.Wave;
using Xunit;

namespace AudioPreview4dj.Tests
{
    // Il VU di Program: new VuMeter(), Open, SetState ogni ~50 ms come il timer, LevelL/LevelR, StopFile, Dispose.
    public class VuMeterTests : IDisposable
    {
        const int Rate = 8000;          // 500 Hz = 16 campioni per periodo: ogni fetta RMS ha periodi interi
        const float Sine05Rms = 0.35355f; // 0.5 / sqrt(2)
        /// <summary>
        /// A fresh GUID folder per class instance keeps tests apart, since xUnit builds a new
        /// instance for each test.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "vutest_" + Guid.NewGuid().ToString("N"));

        public VuMeterTests() { Directory.CreateDirectory(dir); }
        /// <summary>
        /// Delete failures are swallowed so that cleanup never fails a test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        // WAV 16 bit: amp(canale, secondo) da l'ampiezza del seno a 500 Hz
        string Wav(string name, int channels, double seconds, Func<int, double, double> amp)
        {
            string path = Path.Combine(dir, name);
            // Frame count is seconds*Rate truncated, with channels interleaved inside each frame:
            // 3 s stereo gives 24000 frames and 48000 samples.
            using (var w = new WaveFileWriter(path, new WaveFormat(Rate, 16, channels)))
                for (int i = 0; i < (int)(seconds * Rate); i++)
                    for (int c = 0; c < channels; c++)
                        w.WriteSample((float)(amp(c, (double)i / Rate) * Math.Sin(2 * Math.PI * 500 * i / Rate)));
            return path;
        }

        // come il timer del VU: SetState ogni 50 ms finche' ok() o scade il tempo
        static bool Drive(VuMeter vu, double sec, bool playing, Func<bool> ok, int ms = 3000)
        {
            var sw = Stopwatch.StartNew();
            // The do-while calls SetState at least once even with a tiny budget, and returns as
            // soon as ok() holds. After the timeout, ok() is checked one last time.
            do { vu.SetState(sec, playing); if (ok()) return true; Thread.Sleep(50); } while (sw.ElapsedMilliseconds < ms);
            return ok();
        }
        /// <summary>
        /// The absolute tolerance lets Sine05Rms pass for values from about 0.3486 to 0.3586.
        /// </summary>
        static bool Near(float v, float want) { return Math.Abs(v - want) < 0.005f; }

        [Fact]
        public void StereoFileGivesEachSideTheRmsOfItsOwnChannel()
        {
            // Amplitude 0.1 is a fifth of 0.5, so the right side should read about 0.0707.
            string f = Wav("st.wav", 2, 3, (c, t) => c == 0 ? 0.5 : 0.1);
            using (var vu = new VuMeter())
            {
                vu.Open(f);
                Assert.True(Drive(vu, 1, true, () => Near(vu.LevelL, Sine05Rms) && Near(vu.LevelR, Sine05Rms / 5)), "L=" + vu.LevelL + " R=" + vu.LevelR);
            }
        }

        [Fact]
        public void MonoFileGivesTheSameLevelOnBothSides()
        {
            string f = Wav("mono.wav", 1, 3, (c, t) => 0.5);
            using (var vu = new VuMeter())
            {
                vu.Open(f);
                Assert.True(Drive(vu, 1, true, () => Near(vu.LevelL, Sine05Rms) && Near(vu.LevelR, Sine05Rms)), "L=" + vu.LevelL + " R=" + vu.LevelR);
                // Beyond matching the target, mono must give L and R within 0.002 of each other.
                Assert.True(Math.Abs(vu.LevelL - vu.LevelR) < 0.002f);
            }
        }

        [Fact]
        public void LevelFollowsThePlayheadAcrossJumps()
        {
            // 30 s di silenzio poi il tono: senza riallineamento il lettore ci arriverebbe in ~9 s, non in 3
            string f = Wav("late.wav", 1, 32, (c, t) => t < 30 ? 0 : 0.5);
            using (var vu = new VuMeter())
            {
                vu.Open(f);
                // With ok() always false, this runs the full 500 ms at second 1, which is silence,
                // so the level must be exactly zero.
                Drive(vu, 1, true, () => false, 500);
                Assert.Equal(0f, vu.LevelL);
                // Second 31 lies in the tone, and the 3 s budget only passes if the meter realigns
                // to the new position.
                Assert.True(Drive(vu, 31, true, () => Near(vu.LevelL, Sine05Rms)), "dopo il salto in avanti L=" + vu.LevelL);
                Assert.True(Drive(vu, 1, true, () => vu.LevelL == 0f), "dopo il salto indietro L=" + vu.LevelL);
            }
        }

        [Fact]
        public void PauseAndStopFileBringTheLevelsToZero()
        {
            string f = Wav("tone.wav", 2, 3, (c, t) => 0.5);
            using (var vu = new VuMeter())
            {
                vu.Open(f);
                Assert.True(Drive(vu, 1, true, () => vu.LevelL > 0.3f && vu.LevelR > 0.3f));
                // playing=false must zero both sides while the position stays the same.
                Assert.True(Drive(vu, 1, false, () => vu.LevelL == 0f && vu.LevelR == 0f), "in pausa");
                Assert.True(Drive(vu, 1, true, () => vu.LevelL > 0.3f && vu.LevelR > 0.3f), "ripresa");
                vu.StopFile();
                Assert.True(Drive(vu, 1, true, () => vu.LevelL == 0f && vu.LevelR == 0f), "StopFile");
            }
        }

        [Fact]
        public void BadPathMetersNothingAndALaterGoodFileMetersAgain()
        {
            string f = Wav("good.wav", 1, 3, (c, t) => 0.5);
            using (var vu = new VuMeter())
            {
                // The missing file must not throw and must leave both levels at zero.
                vu.Open(Path.Combine(dir, "manca.wav"));
                Drive(vu, 1, true, () => false, 400);
                Assert.Equal(0f, vu.LevelL);
                Assert.Equal(0f, vu.LevelR);
                vu.Open(f);
                Assert.True(Drive(vu, 1, true, () => Near(vu.LevelL, Sine05Rms)), "L=" + vu.LevelL);
            }
        }
    }
}

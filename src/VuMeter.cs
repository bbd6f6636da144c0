using System;
using System.Threading;
using NAudio.Wave;

namespace AudioPreview4dj
{
    /// <summary>
    /// Background RMS meter for an AudioFileReader that follows a playhead set
    /// from outside. Levels are RMS over short slices of the file, resynced when
    /// the playhead jumps; LevelL/LevelR are 0..1.
    /// </summary>
    public class VuMeter : IDisposable
    {
        private readonly object gate = new object();
        private AudioFileReader rdr;
        private float[] buf;
        private int ch;
        private volatile float levelL;
        private volatile float levelR;
        private volatile float targetSec;
        private volatile bool playing;
        private volatile bool run;
        private volatile string want;
        private volatile string have;
        private Thread th;

        public VuMeter()
        {
            run = true;
            th = new Thread(Loop);
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>Open a new file for metering. Null clears the meter.</summary>
        public void Open(string path)
        {
            want = path;
        }

        /// <summary>Stop metering the current file (clear level, no replacement file).</summary>
        public void StopFile()
        {
            want = null;
        }

        /// <summary>Set the playhead position and play state.</summary>
        public void SetState(double sec, bool isPlaying)
        {
            targetSec = (float)sec;
            playing = isPlaying;
        }

        public float LevelL { get { return levelL; } }
        public float LevelR { get { return levelR; } }

        private void Loop()
        {
            while (run)
            {
                try
                {
                    // Open and StopFile only publish a path; the reader is swapped here on the
                    // meter thread, so a call from the UI thread never blocks on file I/O.
                    // Comparing the two paths is enough because have is always assigned from want.
                    bool reopen = want != have;
                    if (reopen)
                    {
                        lock (gate)
                        {
                            if (rdr != null)
                            {
                                try { rdr.Dispose(); } catch { }
                                rdr = null;
                            }
                        }
                        levelL = 0f;
                        levelR = 0f;
                        string p = want;
                        if (p != null)
                        {
                            try
                            {
                                var r = new AudioFileReader(p);
                                int channels = r.WaveFormat.Channels;
                                // ~0.05 s of frames per RMS frame, in float samples
                                int n = (int)(r.WaveFormat.SampleRate * 0.05) * channels;
                                // Floor of 1024 samples keeps a slice meaningful at low rates,
                                // e.g. 8000 Hz mono gives 400, raised to 1024.
                                if (n < 1024) n = 1024;
                                lock (gate)
                                {
                                    rdr = r;
                                    ch = channels;
                                    buf = new float[n];
                                }
                            }
                            catch { }
                        }
                        // have is set even when opening failed, so a bad path is tried once and
                        // not on every 40 ms pass; calling Open again with a new path retries.
                        have = p;
                    }
                    if (playing && rdr != null && buf != null)
                    {
                        lock (gate)
                        {
                            if (rdr != null)
                            {
                                double cur = rdr.CurrentTime.TotalSeconds;
                                // Reads advance the reader by only about 0.05 s per 40 ms pass, so
                                // it drifts from the playhead; it is resynced only past 0.3 s so
                                // that small drift does not cause a seek on every pass.
                                if (Math.Abs(cur - targetSec) > 0.3)
                                    rdr.CurrentTime = TimeSpan.FromSeconds(targetSec);
                                int got = rdr.Read(buf, 0, buf.Length);
                                double sumL = 0, sumR = 0; int frames = 0;
                                // Steps one frame at a time and ignores a trailing partial frame,
                                // so x + 1 stays within what was read.
                                for (int x = 0; x + ch - 1 < got; x += ch)
                                {
                                    // Mono feeds the same sample to both sides, so LevelL and
                                    // LevelR match.
                                    float left = buf[x], right = ch > 1 ? buf[x + 1] : buf[x];
                                    sumL += left * left; sumR += right * right; frames++;
                                }
                                if (frames > 0)
                                {
                                    levelL = (float)Math.Sqrt(sumL / frames);
                                    levelR = (float)Math.Sqrt(sumR / frames);
                                }
                                else { levelL = 0f; levelR = 0f; }
                            }
                        }
                    }
                    else if (!playing)
                    {
                        levelL = 0f; levelR = 0f;
                    }
                }
                catch { }
                Thread.Sleep(40);
            }
            lock (gate)
            {
                if (rdr != null)
                {
                    try { rdr.Dispose(); } catch { }
                    rdr = null;
                }
            }
        }

        public void Dispose()
        {
            run = false;
            if (th != null)
            {
                // Waits at most 400 ms; the loop sleeps 40 ms per pass, so it normally exits in
                // time and disposes the reader itself.
                try { th.Join(400); } catch { }
            }
        }
    }
}

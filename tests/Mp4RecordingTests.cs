/*
 * Records short MP4 files through AdvancedCapture.RecordMp4 and Mp4Encoder, then reads them back
 * with the external ffprobe and ffmpeg tools, which must be found on the path. Run starts a tool
 * with "-v error" and returns its standard output as bytes. Probe turns that output into one
 * comma-separated line of stream fields, and AssertColor checks a pixel of a decoded rgb24 frame
 * within a tolerance. Several facts set fields of SettingsStore.Current after TestSupport.Reset
 * and pass those values to RecordMp4 and ImageFiles.CommitTemporary.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using NAudio.Wave;
using Xunit;

namespace WelsaTec.Capture.Tests
{
    /// <summary>
    /// MP4 recording through Mp4Encoder and the Media Foundation stand-in in stubs/; ffprobe and
    /// ffmpeg read the files back.
    /// </summary>
    public class Mp4RecordingTests
    {
        /// <summary>
        /// The output is copied before WaitForExit so that a full pipe cannot hold the tool up. A
        /// nonzero exit code fails the test.
        /// </summary>
        private static byte[] Run(string tool, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(tool, "-v error " + arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
            using (MemoryStream output = new MemoryStream())
            {
                process.StandardOutput.BaseStream.CopyTo(output);
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output.ToArray();
            }
        }

        /// <summary>
        /// -count_frames makes ffprobe decode the stream so that nb_read_frames is filled in.
        /// csv=p=0 leaves only the values, joined by commas, and the result is an empty string when
        /// no stream matches.
        /// </summary>
        private static string Probe(string file, string stream, string entries)
        {
            return System.Text.Encoding.ASCII.GetString(Run("ffprobe", "-count_frames -select_streams " + stream + " -show_entries stream=" + entries + " -of csv=p=0 \"" + file + "\"")).Trim();
        }

        /// <summary>
        /// rgb24 stores three bytes per pixel row by row, so at width 150 pixel (120, 90) starts at
        /// (90 × 150 + 120) × 3 = 40860. A tolerance below 40 per channel allows for H.264
        /// compression loss.
        /// </summary>
        private static void AssertColor(Color expected, byte[] rgb, int width, int x, int y)
        {
            int i = (y * width + x) * 3;
            Assert.True(Math.Abs(expected.R - rgb[i]) < 40 && Math.Abs(expected.G - rgb[i + 1]) < 40 && Math.Abs(expected.B - rgb[i + 2]) < 40, "pixel " + x + "," + y + " is " + rgb[i] + "," + rgb[i + 1] + "," + rgb[i + 2]);
        }

        [Fact]
        public void RecordingIsCommittedWithEveryFrameTheRightWayUp()
        {
            TestSupport.Reset();
            SettingsStore.Current.Mp4Seconds = 1; SettingsStore.Current.Mp4FramesPerSecond = 5;
            Directory.CreateDirectory(SettingsStore.Current.OutputFolder);
            using (Bitmap quadrants = new Bitmap(300, 300))
            {
                using (Graphics graphics = Graphics.FromImage(quadrants))
                {
                    graphics.FillRectangle(Brushes.Red, 0, 0, 150, 150); graphics.FillRectangle(Brushes.Lime, 150, 0, 150, 150);
                    graphics.FillRectangle(Brushes.Blue, 0, 150, 150, 150); graphics.FillRectangle(Brushes.White, 150, 150, 150, 150);
                }
                using (Form target = TestSupport.ShowTarget(quadrants))
                {
                    // 151 × 101 is trimmed to 150 × 100: 75 rows above the quadrants' middle, 25 below.
                    Rectangle bounds = new Rectangle(175, 175, 151, 101);
                    // The recording goes to a uniquely named temporary file in the output folder,
                    // and CommitTemporary turns it into the saved capture whose path is returned.
                    string temporary = Path.Combine(SettingsStore.Current.OutputFolder, ".welsatec-capture-" + Guid.NewGuid().ToString("N") + ".tmp.mp4");
                    AdvancedCapture.RecordMp4(bounds, temporary, SettingsStore.Current.Mp4Seconds, SettingsStore.Current.Mp4FramesPerSecond, SettingsStore.Current.IncludeCursor, SettingsStore.Current.AudioSource);
                    string saved = ImageFiles.CommitTemporary(temporary, "MP4");
                    Assert.EndsWith(".mp4", saved);
                    // One second at 5 frames a second gives five frames, and the odd 151×101 area
                    // comes out as 150×100.
                    Assert.Equal("h264,150,100,5", Probe(saved, "v:0", "codec_name,width,height,nb_read_frames"));
                    // AudioSource was not changed after Reset, so no audio stream is written and
                    // the probe prints nothing.
                    Assert.Equal("", Probe(saved, "a", "codec_name"));
                    byte[] first = Run("ffmpeg", "-i \"" + saved + "\" -frames:v 1 -f rawvideo -pix_fmt rgb24 -");
                    Assert.Equal(150 * 100 * 3, first.Length);
                    // Columns 30 and 120 and rows 30 and 90 lie on either side of the quadrants'
                    // middle. These four points therefore tell a correct frame from one stored
                    // upside down or mirrored.
                    AssertColor(Color.Red, first, 150, 30, 30); AssertColor(Color.Lime, first, 150, 120, 30);
                    AssertColor(Color.Blue, first, 150, 30, 90); AssertColor(Color.White, first, 150, 120, 90);
                }
            }
        }

        [Fact]
        public void RecordingTakesAsLongAsTheVideoLasts()
        {
            // At 28 frames a second a frame lasts 35.7 ms; paced in whole milliseconds, frames come 2 % early.
            string file = Path.Combine(TestSupport.Reset(), "paced.mp4");
            Stopwatch timer = Stopwatch.StartNew();
            // Ten seconds at 28 frames a second is 280 frames. Pacing by a truncated 35 ms delay
            // alone would finish in 280 × 35 = 9800 ms and fail the 9990 ms bound, so the delay
            // error must not build up.
            AdvancedCapture.RecordMp4(new Rectangle(100, 100, 16, 16), file, 10, 28);
            Assert.True(timer.ElapsedMilliseconds >= 9990, timer.ElapsedMilliseconds + " ms");
            Assert.Equal("280", Probe(file, "v:0", "nb_read_frames"));
        }

        [Fact]
        public void SystemSoundIsRecordedAsLongAsTheVideo()
        {
            string root = TestSupport.Reset();
            // Two seconds at 10 frames a second with system sound. The four-second tone is longer
            // than the recording, so the source does not run out.
            SettingsStore.Current.Mp4Seconds = 2; SettingsStore.Current.Mp4FramesPerSecond = 10; SettingsStore.Current.AudioSource = "System";
            Directory.CreateDirectory(SettingsStore.Current.OutputFolder);
            // The stand-in output device plays four seconds of a 440 Hz tone at half scale, mono 44.1 kHz float.
            string tone = Path.Combine(root, "tone.wav");
            using (WaveFileWriter writer = new WaveFileWriter(tone, WaveFormat.CreateIeeeFloatWaveFormat(44100, 1)))
                for (int i = 0; i < 44100 * 4; i++) writer.WriteSample((float)(0.5 * Math.Sin(i * 2 * Math.PI * 440 / 44100)));
            // COREAUDIO_WAV names the tone file. It is cleared in the finally block so it does not
            // carry over into later facts.
            Environment.SetEnvironmentVariable("COREAUDIO_WAV", tone);
            try
            {
                string temporary = Path.Combine(SettingsStore.Current.OutputFolder, ".welsatec-capture-" + Guid.NewGuid().ToString("N") + ".tmp.mp4");
                AdvancedCapture.RecordMp4(new Rectangle(100, 100, 160, 120), temporary, SettingsStore.Current.Mp4Seconds, SettingsStore.Current.Mp4FramesPerSecond, SettingsStore.Current.IncludeCursor, SettingsStore.Current.AudioSource);
                string saved = ImageFiles.CommitTemporary(temporary, "MP4");
                // The audio keeps the tone's 44.1 kHz mono format and is encoded as AAC.
                Assert.Equal("aac,44100,1", Probe(saved, "a:0", "codec_name,sample_rate,channels"));
                byte[] sound = Run("ffmpeg", "-i \"" + saved + "\" -map 0:a -f f32le -");
                // Sign changes between neighbouring samples are counted as zero crossings, and the
                // same loop sums squares for the RMS.
                int count = sound.Length / 4, crossings = 0;
                double seconds = count / 44100.0, squares = 0;
                for (int i = 1; i < count; i++)
                {
                    float value = BitConverter.ToSingle(sound, i * 4);
                    squares += value * value;
                    if ((value >= 0) != (BitConverter.ToSingle(sound, i * 4 - 4) >= 0)) crossings++;
                }
                // The decoded length must be close to the two recorded seconds, with room for
                // encoder padding and capture start-up.
                Assert.InRange(seconds, 1.6, 2.6);
                // A half-scale sine has an RMS of 0.354, and a 440 Hz tone crosses zero 880 times a second.
                Assert.InRange(Math.Sqrt(squares / count), 0.3, 0.4);
                Assert.InRange(crossings / seconds, 840, 920);
            }
            finally { Environment.SetEnvironmentVariable("COREAUDIO_WAV", null); }
        }

        [Fact]
        public void AudioStreamKeepsTheNormalizedRateAndChannels()
        {
            string file = Path.Combine(TestSupport.Reset(), "audio.mp4");
            AudioPcm16Normalizer normalizer = new AudioPcm16Normalizer(WaveFormat.CreateIeeeFloatWaveFormat(48000, 2));
            // One second of 48 kHz stereo float is 48000 × 2 × 4 = 384000 bytes. Each frame is 8
            // bytes, and the same sample goes into both channels at i × 8 and i × 8 + 4.
            byte[] input = new byte[48000 * 2 * 4];
            for (int i = 0; i < 48000; i++)
            {
                byte[] sample = BitConverter.GetBytes((float)(0.5 * Math.Sin(i * 2 * Math.PI * 440 / 48000)));
                Buffer.BlockCopy(sample, 0, input, i * 8, 4); Buffer.BlockCopy(sample, 0, input, i * 8 + 4, 4);
            }
            // The encoder takes its rate and channels from the normalizer, so the AAC stream must
            // report 48000 Hz and two channels.
            byte[] pcm = normalizer.Convert(input, input.Length);
            using (Bitmap frame = TestSupport.Pattern(64, 48))
            using (Mp4Encoder encoder = new Mp4Encoder(file, 64, 48, 10, 750000, normalizer.SampleRate, normalizer.Channels, 16, false))
            {
                // All the audio is written before the ten frames, and Finish is called before the
                // using block disposes the encoder.
                encoder.WriteAudio(pcm, pcm.Length);
                for (int i = 0; i < 10; i++) encoder.WriteFrame(frame);
                encoder.Finish();
            }
            Assert.Equal("aac,48000,2", Probe(file, "a:0", "codec_name,sample_rate,channels"));
            Assert.Equal("h264,64,48,10", Probe(file, "v:0", "codec_name,width,height,nb_read_frames"));
        }

        [Fact]
        public void SizesAndEncodesThatCannotWorkAreRefused()
        {
            string folder = TestSupport.Reset();
            string file = Path.Combine(folder, "refused.mp4");
            // A capture one pixel wide is refused, and an encoder width of 33 is refused while 32
            // is accepted.
            Assert.Throws<ArgumentException>(() => AdvancedCapture.RecordMp4(new Rectangle(10, 10, 1, 40), file, 1, 2));
            Assert.Throws<ArgumentException>(() => new Mp4Encoder(file, 33, 20, 10, 750000));
            using (Bitmap small = new Bitmap(16, 16))
            using (Mp4Encoder encoder = new Mp4Encoder(file, 32, 20, 10, 750000))
                Assert.Throws<ArgumentException>(() => encoder.WriteFrame(small));
            using (Bitmap frame = new Bitmap(32, 20))
            using (Mp4Encoder encoder = new Mp4Encoder(Path.Combine(folder, "missing", "x.mp4"), 32, 20, 10, 750000))
            {
                encoder.WriteFrame(frame);
                Assert.Throws<COMException>(() => encoder.Finish());
            }
        }
    }
}

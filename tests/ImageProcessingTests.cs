/*
 * Exercises the image, audio, code-scanning and project helpers with xunit facts, each building
 * its own input in memory or in the folder that TestSupport.Reset returns. Frames cut from a
 * banded bitmap are stitched back and compared with the source. Three solid frames are written as
 * an animated GIF and read back frame by frame. Raw byte buffers in several WaveFormats pass
 * through AudioPcm16Normalizer and are read as 16-bit samples. Generated QR and Code 128 images
 * are scanned, and copies of a saved project archive are damaged one entry at a time to check that
 * Load refuses each.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using NAudio.Wave;
using Xunit;
using ZXing;
using ZXing.Common;

namespace WelsaTec.Capture.Tests
{
    /// <summary>
    /// Stitching, GIF writing, audio conversion, code scanning and project files.
    /// </summary>
    public class ImageProcessingTests
    {
        /// <summary>
        /// Clone returns a new bitmap with the source's pixel format, so each cut frame is a
        /// separate object that the caller must dispose.
        /// </summary>
        private static Bitmap Cut(Bitmap source, Rectangle area) { return source.Clone(area, source.PixelFormat); }

        [Fact]
        public void StitchingRebuildsAnImageFromOverlappingFrames()
        {
            using (Bitmap tall = TestSupport.Bands(300, 600, false))
            using (Bitmap wide = TestSupport.Bands(600, 300, true))
            {
                // Steps of 120, 120 and 60 pixels between frames 300 pixels long.
                int[] starts = { 0, 120, 240, 300 };
                // With 300-pixel frames starting at 0, 120, 240 and 300, neighbours overlap by
                // 180, 180 and 240 pixels, and the last frame ends at 600. Only by finding each
                // overlap can the stitcher return 600 rows instead of the 1200 that four whole
                // frames would give.
                List<Bitmap> down = starts.Select(y => Cut(tall, new Rectangle(0, y, 300, 300))).ToList();
                List<Bitmap> across = starts.Select(x => Cut(wide, new Rectangle(x, 0, 300, 300))).ToList();
                using (Bitmap vertical = AdvancedCapture.StitchVertical(down))
                using (Bitmap horizontal = AdvancedCapture.StitchHorizontal(across))
                {
                    // A result the size of the source with no difference at the origin means each
                    // overlap was dropped exactly once and nothing was shifted.
                    Assert.Equal(tall.Size, vertical.Size);
                    Assert.Equal(0, TestSupport.Difference(vertical, tall, Point.Empty));
                    Assert.Equal(wide.Size, horizontal.Size);
                    Assert.Equal(0, TestSupport.Difference(horizontal, wide, Point.Empty));
                }
                // A single frame must come back as a new bitmap and not the input itself, so the
                // result and the frame can be disposed separately.
                using (Bitmap single = AdvancedCapture.StitchVertical(down.Take(1).ToList()))
                {
                    Assert.NotSame(down[0], single);
                    Assert.Equal(0, TestSupport.Difference(single, tall, Point.Empty));
                }
                // An empty list is refused, and so is a frame whose cross dimension differs: a
                // width of 200 against 300 when stacking down, or a height of 200 when joining
                // across.
                Assert.Throws<ArgumentException>(() => AdvancedCapture.StitchVertical(new List<Bitmap>()));
                Assert.Throws<ArgumentException>(() => AdvancedCapture.StitchVertical(new List<Bitmap> { down[0], across[0].Clone(new Rectangle(0, 0, 200, 300), across[0].PixelFormat) }));
                Assert.Throws<ArgumentException>(() => AdvancedCapture.StitchHorizontal(new List<Bitmap> { across[0], down[0].Clone(new Rectangle(0, 0, 300, 200), down[0].PixelFormat) }));
                // The cut frames were made outside any using block, so they are disposed here by
                // hand.
                down.Concat(across).ToList().ForEach(frame => frame.Dispose());
            }
        }

        [Fact]
        public void AnimatedGifHasOneFramePerBitmap()
        {
            string folder = TestSupport.Reset();
            // Nothing here creates the "clip" subfolder, so SaveAnimatedGif has to produce it
            // before Image.FromFile can open the file.
            string path = Path.Combine(folder, "clip", "animation.gif");
            // Solid red, green and blue frames let a single pixel identify which frame is active.
            List<Bitmap> frames = new[] { Color.Red, Color.Green, Color.Blue }.Select(color => { Bitmap frame = new Bitmap(40, 30); using (Graphics g = Graphics.FromImage(frame)) g.Clear(color); return frame; }).ToList();
            AdvancedCapture.SaveAnimatedGif(frames, path, 95);
            using (Image gif = Image.FromFile(path))
            {
                Assert.Equal(new Size(40, 30), gif.Size);
                Assert.Equal(3, gif.GetFrameCount(FrameDimension.Time));
                // SelectActiveFrame moves to the third frame, and new Bitmap copies that frame.
                // The loose bounds on the blue pixel allow for colours shifting when the GIF
                // palette is built.
                gif.SelectActiveFrame(FrameDimension.Time, 2);
                Color third = new Bitmap(gif).GetPixel(20, 15);
                Assert.True(third.B > 200 && third.R < 30 && third.G < 30, third.ToString());
            }
            // A 41-pixel-wide frame makes the list mixed in size, which must throw, just as an
            // empty list must.
            frames.Add(new Bitmap(41, 30));
            Assert.Throws<ArgumentException>(() => AdvancedCapture.SaveAnimatedGif(frames, path, 95));
            Assert.Throws<ArgumentException>(() => AdvancedCapture.SaveAnimatedGif(new List<Bitmap>(), path, 95));
        }

        /// <summary>
        /// A negative count means the whole input. Each byte pair of the output is read back with
        /// BitConverter, giving output.Length / 2 samples.
        /// </summary>
        private static short[] Convert(WaveFormat format, byte[] input, int count = -1)
        {
            byte[] output = new AudioPcm16Normalizer(format).Convert(input, count < 0 ? input.Length : count);
            return Enumerable.Range(0, output.Length / 2).Select(i => BitConverter.ToInt16(output, i * 2)).ToArray();
        }

        [Fact]
        public void NormalizerConvertsEverySampleFormatTo16Bit()
        {
            // 8-bit PCM is unsigned and centred on 128: 0 gives -32768, 128 gives 0, and 255 gives
            // (255 − 128) × 256 = 32512.
            Assert.Equal(new short[] { -32768, 0, 32512 }, Convert(new WaveFormat(8000, 8, 1), new byte[] { 0, 128, 255 }));
            // 16-bit samples pass through unchanged: bytes 01 00 are 1 and FE FF are -2.
            Assert.Equal(new short[] { 1, -2 }, Convert(new WaveFormat(44100, 16, 2), new byte[] { 1, 0, 0xFE, 0xFF }));
            // 24-bit stereo frames are 6 bytes, so 8 bytes hold one whole frame.
            Assert.Equal(new short[] { 32767, -32768 }, Convert(new WaveFormat(48000, 24, 2), new byte[] { 0xFF, 0xFF, 0x7F, 0x00, 0x00, 0x80, 0x12, 0x34 }));
            // The expected results keep the two high bytes of each 24-bit sample: 7F FF FF gives
            // 32767 and 80 00 00 gives -32768 in the frame above, and FF FF FF here gives -1.
            Assert.Equal(new short[] { -1 }, Convert(new WaveFormat(48000, 24, 1), new byte[] { 0xFF, 0xFF, 0xFF }));
            // 32-bit integers likewise keep their top 16 bits, so int.MaxValue gives 32767 and
            // int.MinValue gives -32768.
            Assert.Equal(new short[] { 32767, -32768 }, Convert(new WaveFormat(48000, 32, 1), BitConverter.GetBytes(int.MaxValue).Concat(BitConverter.GetBytes(int.MinValue)).ToArray()));
            float[] floats = { 0.5f, 1f, -1f, 2f, float.NaN, float.NegativeInfinity };
            // Floats are scaled so that 0.5 gives 16384. 1 and 2 clamp to 32767 and -1 to -32768,
            // while NaN and negative infinity both become silence (0) rather than a full-scale
            // value.
            Assert.Equal(new short[] { 16384, 32767, -32768, 32767, 0, 0 }, Convert(WaveFormat.CreateIeeeFloatWaveFormat(48000, 1), floats.SelectMany(BitConverter.GetBytes).ToArray()));
            // Three bytes of 16-bit stereo do not make up one 4-byte frame, so nothing is
            // produced.
            Assert.Empty(Convert(new WaveFormat(44100, 16, 2), new byte[] { 1, 2, 3, 4 }, 3));
        }

        [Fact]
        public void NormalizerRefusesWhatItCannotConvert()
        {
            // The constructor refuses a null format, rates of 7999 and 192001, three channels,
            // A-law, 64-bit float and 12-bit PCM. 8000 Hz and 8, 16, 24 and 32-bit PCM succeed in
            // the fact above.
            Assert.Throws<ArgumentNullException>(() => new AudioPcm16Normalizer(null));
            Assert.Throws<NotSupportedException>(() => new AudioPcm16Normalizer(new WaveFormat(7999, 16, 1)));
            Assert.Throws<NotSupportedException>(() => new AudioPcm16Normalizer(new WaveFormat(192001, 16, 1)));
            Assert.Throws<NotSupportedException>(() => new AudioPcm16Normalizer(new WaveFormat(44100, 16, 3)));
            Assert.Throws<NotSupportedException>(() => new AudioPcm16Normalizer(WaveFormat.CreateALawFormat(8000, 1)));
            Assert.Throws<NotSupportedException>(() => new AudioPcm16Normalizer(WaveFormat.CreateCustomFormat(WaveFormatEncoding.IeeeFloat, 48000, 1, 384000, 8, 64)));
            Assert.Throws<NotSupportedException>(() => new AudioPcm16Normalizer(new WaveFormat(44100, 12, 1)));
            AudioPcm16Normalizer normalizer = new AudioPcm16Normalizer(new WaveFormat(44100, 16, 1));
            // Convert rejects a null buffer and any count below zero or past the buffer's length.
            Assert.Throws<ArgumentNullException>(() => normalizer.Convert(null, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => normalizer.Convert(new byte[4], 5));
            Assert.Throws<ArgumentOutOfRangeException>(() => normalizer.Convert(new byte[4], -1));
        }

        [Fact]
        public void ScanFindsQrAndCode128CodesAndNothingOnABlankImage()
        {
            // Both codes are drawn at known positions on a white 700×300 canvas so that the
            // reported bounds can be checked against where each was placed.
            using (Bitmap qr = new BarcodeWriter { Format = BarcodeFormat.QR_CODE, Options = new EncodingOptions { Width = 200, Height = 200, Margin = 2 } }.Write("https://example.com/welsatec"))
            using (Bitmap bar = new BarcodeWriter { Format = BarcodeFormat.CODE_128, Options = new EncodingOptions { Width = 320, Height = 90, Margin = 10 } }.Write("WT-2026-0042"))
            using (Bitmap image = new Bitmap(700, 300))
            {
                using (Graphics graphics = Graphics.FromImage(image))
                {
                    graphics.Clear(Color.White);
                    graphics.DrawImageUnscaled(qr, 30, 50);
                    graphics.DrawImageUnscaled(bar, 330, 110);
                }
                // Sorting by format name puts CODE_128 before QR_CODE, so codes[1] is the QR code.
                List<ScannedCode> codes = BarcodeScanner.Scan(image).OrderBy(code => code.Format).ToList();
                Assert.Equal(new[] { "CODE_128", "QR_CODE" }, codes.Select(code => code.Format));
                Assert.Equal(new[] { "WT-2026-0042", "https://example.com/welsatec" }, codes.Select(code => code.Text));
                // The QR bounds must overlap the area where the QR code was drawn and not the
                // barcode's area, so bounds are expected in canvas coordinates.
                Assert.True(codes[1].Bounds.IntersectsWith(new Rectangle(30, 50, 200, 200)) && !codes[1].Bounds.IntersectsWith(new Rectangle(330, 110, 320, 90)));
            }
            using (Bitmap blank = new Bitmap(300, 200))
            {
                using (Graphics graphics = Graphics.FromImage(blank)) graphics.Clear(Color.White);
                // A blank image is expected to give an empty list, not an exception.
                Assert.Empty(BarcodeScanner.Scan(blank));
            }
        }

        [Fact]
        public void DamagedProjectsAreRefused()
        {
            string folder = TestSupport.Reset();
            string good = Path.Combine(folder, "good.uvcap");
            // Two undo images of different sizes and an empty redo list are saved. The manifest
            // edits below rely on the resulting project.json containing UndoCount 2, RedoCount 0
            // and Version 1.
            using (Bitmap image = new Bitmap(30, 20)) using (Bitmap first = new Bitmap(30, 20)) using (Bitmap second = new Bitmap(10, 10))
                CaptureProject.Save(good, image, new[] { first, second }, new Bitmap[0], 2, "export.png");
            // The untouched copy must load, and what it returns is released at once through
            // CaptureProject.Dispose.
            CaptureProject.Dispose(CaptureProject.Load(good));
            // Each entry damages its own copy: a missing canvas, a missing undo image, an unknown
            // version, an undo count of 101 and a negative redo count.
            var damages = new Dictionary<string, Action<ZipArchive>>
            {
                { "no canvas", zip => zip.GetEntry("canvas.png").Delete() },
                { "no undo entry", zip => zip.GetEntry("undo/001.png").Delete() },
                { "version 2", zip => Manifest(zip, "\"Version\":1", "\"Version\":2") },
                { "101 undo steps", zip => Manifest(zip, "\"UndoCount\":2", "\"UndoCount\":101") },
                { "negative redo", zip => Manifest(zip, "\"RedoCount\":0", "\"RedoCount\":-1") }
            };
            foreach (var damage in damages)
            {
                string path = Path.Combine(folder, damage.Key + ".uvcap");
                File.Copy(good, path);
                using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Update)) damage.Value(zip);
                // The "is" check accepts InvalidDataException or a subclass only, so a different
                // exception or no exception fails, with the damage name as the message.
                Assert.True(Record.Exception(() => CaptureProject.Load(path)) is InvalidDataException, damage.Key);
            }
        }

        /// <summary>
        /// Asserting that the old text is present keeps a damage edit from silently changing
        /// nothing. The entry is deleted and recreated so its whole content is replaced instead of
        /// written over the old bytes.
        /// </summary>
        private static void Manifest(ZipArchive zip, string from, string to)
        {
            ZipArchiveEntry entry = zip.GetEntry("project.json");
            string text;
            using (StreamReader reader = new StreamReader(entry.Open())) text = reader.ReadToEnd();
            Assert.Contains(from, text);
            entry.Delete();
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry("project.json").Open())) writer.Write(text.Replace(from, to));
        }
    }
}

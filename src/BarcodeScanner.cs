/*
 * Finds barcodes in a bitmap with ZXing among a fixed set of 2-D and linear formats. For each hit
 * it returns the format name, the text and a padded bounding box in image pixels. A multi-code
 * decode runs first, and a single-code decode is the fallback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ZXing;
using ZXing.Common;

namespace WelsaTec.Capture
{
    public sealed class ScannedCode
    {
        public string Format;
        public string Text;
        public Rectangle Bounds;
    }

    public static class BarcodeScanner
    {
        public static List<ScannedCode> Scan(Bitmap bitmap)
        {
            if (bitmap == null) throw new ArgumentNullException("bitmap");

            BarcodeReader reader = new BarcodeReader
            {
                AutoRotate = true
            };
            reader.Options.TryHarder = true;
            reader.Options.TryInverted = true;
            reader.Options.PossibleFormats = new List<BarcodeFormat>
            {
                BarcodeFormat.QR_CODE,
                BarcodeFormat.DATA_MATRIX,
                BarcodeFormat.AZTEC,
                BarcodeFormat.PDF_417,
                BarcodeFormat.CODE_128,
                BarcodeFormat.CODE_39,
                BarcodeFormat.EAN_13,
                BarcodeFormat.EAN_8,
                BarcodeFormat.UPC_A,
                BarcodeFormat.UPC_E
            };

            Result[] results = reader.DecodeMultiple(bitmap);
            // When the multi-code pass yields null or an empty array, a single-code pass is tried.
            // If that also finds nothing, the returned list is empty.
            if (results == null || results.Length == 0)
            {
                Result single = reader.Decode(bitmap);
                results = single == null ? new Result[0] : new[] { single };
            }

            return results.Where(x => x != null).Select(x => new ScannedCode
            {
                Format = x.BarcodeFormat.ToString(),
                Text = x.Text ?? "",
                Bounds = Bounds(x.ResultPoints, bitmap.Size)
            }).ToList();
        }

        private static Rectangle Bounds(ResultPoint[] points, Size limit)
        {
            // With no result points, the whole image is used as the box.
            if (points == null || points.Length == 0) return new Rectangle(Point.Empty, limit);
            float minX = points.Min(p => p.X), maxX = points.Max(p => p.X);
            float minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
            // Padding is one eighth of the longer span, with a minimum of 8 px. Points at X
            // 100–200 and Y 50–130 give 12 px, so the box runs from 88,38 to 212,142 before
            // clipping to the image. A 40 px code gets the minimum of 8.
            int pad = Math.Max(8, (int)Math.Max(maxX - minX, maxY - minY) / 8);
            Rectangle bounds = Rectangle.FromLTRB(
                (int)Math.Floor(minX) - pad,
                (int)Math.Floor(minY) - pad,
                (int)Math.Ceiling(maxX) + pad,
                (int)Math.Ceiling(maxY) + pad);
            return Rectangle.Intersect(bounds, new Rectangle(Point.Empty, limit));
        }
    }
}

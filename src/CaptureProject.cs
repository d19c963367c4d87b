/*
 * Saves and loads an image-editing project as a zip archive with a PNG canvas, numbered undo and
 * redo PNGs, and a JSON manifest named project.json. Save passes a callback to AtomicFile.Replace,
 * and that callback writes every entry into the stream it is given. Load reads and checks the
 * manifest first, then decodes the canvas and each history entry in index order into a
 * CaptureProjectData. The caller owns the returned bitmaps and frees them with Dispose. If Load
 * fails, it disposes whatever it has already decoded and rethrows.
 */
using System;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace WelsaTec.Capture
{
    /// <summary>
    /// Undo and Redo keep the top-first order Save received, so element 0 comes from 000.png.
    /// </summary>
    public sealed class CaptureProjectData
    {
        public Bitmap Image;
        public List<Bitmap> Undo = new List<Bitmap>();
        public List<Bitmap> Redo = new List<Bitmap>();
        public int EditDepth;
        public string ExportPath;
    }

    /// <summary>
    /// Version 1 is the only value Load accepts, and the two counts tell Load how many numbered
    /// entries to fetch.
    /// </summary>
    sealed class CaptureProjectManifest
    {
        public int Version { get; set; }
        public int EditDepth { get; set; }
        public string ExportPath { get; set; }
        public int UndoCount { get; set; }
        public int RedoCount { get; set; }
    }

    public static class CaptureProject
    {
        /// <summary>
        /// Both arrays must be non-null, and element i is stored under a three-digit name, so undo
        /// index 7 becomes "undo/007.png". The editDepth and exportPath values are stored
        /// unchecked.
        /// </summary>
        public static void Save(string path, Bitmap image, Bitmap[] undoTopFirst, Bitmap[] redoTopFirst, int editDepth, string exportPath)
        {
            if (image == null) throw new ArgumentNullException("image");
            AtomicFile.Replace(path, stream =>
            {
                // leaveOpen is true, so disposing the archive writes the zip directory but leaves
                // the stream open. The stream belongs to the caller of the callback.
                using (System.IO.Compression.ZipArchive archive = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Create, true, Encoding.UTF8))
                {
                    WriteBitmap(archive, "canvas.png", image);
                    for (int i = 0; i < undoTopFirst.Length; i++) WriteBitmap(archive, "undo/" + i.ToString("D3") + ".png", undoTopFirst[i]);
                    for (int i = 0; i < redoTopFirst.Length; i++) WriteBitmap(archive, "redo/" + i.ToString("D3") + ".png", redoTopFirst[i]);
                    CaptureProjectManifest manifest = new CaptureProjectManifest();
                    manifest.Version = 1; manifest.EditDepth = editDepth; manifest.ExportPath = exportPath; manifest.UndoCount = undoTopFirst.Length; manifest.RedoCount = redoTopFirst.Length;
                    // UTF8Encoding(false) writes the JSON without a byte-order mark.
                    byte[] data = new UTF8Encoding(false).GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(manifest));
                    System.IO.Compression.ZipArchiveEntry manifestEntry = archive.CreateEntry("project.json", System.IO.Compression.CompressionLevel.Optimal);
                    using (System.IO.Stream entryStream = manifestEntry.Open()) entryStream.Write(data, 0, data.Length);
                }
            });
        }

        /// <summary>
        /// Throws InvalidDataException if the canvas or manifest is missing, the version is not 1,
        /// a count is outside 0 to 100, or a numbered entry is absent.
        /// </summary>
        public static CaptureProjectData Load(string path)
        {
            CaptureProjectData result = new CaptureProjectData();
            // Any exception from here on disposes the bitmaps already placed in result and then
            // rethrows the original exception.
            try
            {
                using (System.IO.FileStream file = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                using (System.IO.Compression.ZipArchive archive = new System.IO.Compression.ZipArchive(file, System.IO.Compression.ZipArchiveMode.Read, false, Encoding.UTF8))
                {
                    System.IO.Compression.ZipArchiveEntry manifestEntry = archive.GetEntry("project.json");
                    System.IO.Compression.ZipArchiveEntry canvasEntry = archive.GetEntry("canvas.png");
                    if (manifestEntry == null || canvasEntry == null) throw new InvalidDataException("This is not a valid WelsaTec Capture project.");
                    CaptureProjectManifest manifest;
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(manifestEntry.Open(), Encoding.UTF8))
                        manifest = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<CaptureProjectManifest>(reader.ReadToEnd());
                    // Counts are checked before any image is decoded, so a bad manifest fails
                    // before any bitmap is created.
                    if (manifest == null || manifest.Version != 1 || manifest.UndoCount < 0 || manifest.RedoCount < 0 || manifest.UndoCount > 100 || manifest.RedoCount > 100)
                        throw new InvalidDataException("Unsupported or damaged project metadata.");
                    result.Image = ReadBitmap(canvasEntry);
                    result.EditDepth = manifest.EditDepth;
                    result.ExportPath = manifest.ExportPath;
                    for (int i = 0; i < manifest.UndoCount; i++)
                    {
                        System.IO.Compression.ZipArchiveEntry entry = archive.GetEntry("undo/" + i.ToString("D3") + ".png");
                        if (entry == null) throw new InvalidDataException("The project undo history is incomplete.");
                        result.Undo.Add(ReadBitmap(entry));
                    }
                    for (int i = 0; i < manifest.RedoCount; i++)
                    {
                        System.IO.Compression.ZipArchiveEntry entry = archive.GetEntry("redo/" + i.ToString("D3") + ".png");
                        if (entry == null) throw new InvalidDataException("The project redo history is incomplete.");
                        result.Redo.Add(ReadBitmap(entry));
                    }
                }
                return result;
            }
            catch { Dispose(result); throw; }
        }

        /// <summary>
        /// Accepts null. It disposes the bitmaps but does not clear the fields or lists, which keep
        /// pointing at the disposed objects.
        /// </summary>
        public static void Dispose(CaptureProjectData data)
        {
            if (data == null) return;
            if (data.Image != null) data.Image.Dispose();
            foreach (Bitmap item in data.Undo) item.Dispose();
            foreach (Bitmap item in data.Redo) item.Dispose();
        }

        private static void WriteBitmap(System.IO.Compression.ZipArchive archive, string name, Bitmap bitmap)
        {
            System.IO.Compression.ZipArchiveEntry entry = archive.CreateEntry(name, System.IO.Compression.CompressionLevel.Optimal);
            // Each entry stream is closed before the next entry is created, because a zip archive
            // in Create mode allows only one open entry at a time.
            using (System.IO.Stream stream = entry.Open()) bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        }
        private static Bitmap ReadBitmap(System.IO.Compression.ZipArchiveEntry entry)
        {
            // Copies the decoded image into a new Bitmap. GDI+ images need their source stream
            // open for their whole lifetime, and this entry stream is closed on return.
            using (System.IO.Stream stream = entry.Open())
            using (Image image = Image.FromStream(stream))
                return new Bitmap(image);
        }
    }
}

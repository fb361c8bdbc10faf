/*
 * Runs BitmapHelper and PelbeRo.ImageConverter side by side on the same files and bitmaps. The
 * tests check that loading releases the file and that a missing file raises a message naming its
 * path. Converting to bytes must give 24bpp rows padded to a multiple of four and round-trip back
 * to a bitmap, and saving must pick the encoding from the extension, regardless of its case, and
 * create missing folders. Each test writes under its own unique temp folder.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Legal.XImage;
using Xunit;
using Converter = PelbeRo.ImageConverter;

namespace Legal.XImage.Tests
{
    public class ImageFileTests
    {
        static string TempDir()
        {
            // The "N" format gives 32 hex digits without hyphens, so parallel or repeated runs
            // never share a folder.
            return Path.Combine(Path.GetTempPath(), "ximage-" + Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Reads the first bytes to identify the encoding: PNG begins with 0x89, BMP with 'B',
        /// little-endian TIFF with 'I' and JPEG with 0xFF.
        /// </summary>
        static byte[] Head(string path)
        {
            var head = new byte[4];
            using (var fs = File.OpenRead(path)) fs.Read(head, 0, 4);
            return head;
        }

        [Fact]
        public void LoadImage_ReadsFileAndLeavesItUnlocked()
        {
            string dir = TempDir();
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "page.png");
            var bmp = new Bitmap(5, 4);
            bmp.SetPixel(2, 1, Color.FromArgb(10, 20, 30));
            bmp.Save(path, ImageFormat.Png);

            foreach (Func<string, Bitmap> load in new Func<string, Bitmap>[] { BitmapHelper.LoadImage, Converter.LoadImage })
            {
                var loaded = load(path);
                // Opening with FileShare.None throws if the loader still holds the file, so
                // getting past this line proves the file was released.
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                Assert.Equal(Color.FromArgb(10, 20, 30).ToArgb(), loaded.GetPixel(2, 1).ToArgb());
            }
            File.Delete(path);

            // Once the file is deleted, both loaders throw a plain Exception whose message starts
            // with the path.
            var e1 = Assert.Throws<Exception>(() => BitmapHelper.LoadImage(path));
            var e2 = Assert.Throws<Exception>(() => Converter.LoadImage(path));
            Assert.StartsWith("LoadImage ERROR:" + path + ":", e1.Message);
            Assert.StartsWith("LoadImage ERROR:" + path + ":", e2.Message);
        }

        [Fact]
        public void BytesRoundTrip_RedrawsOtherFormatsAs24bppWithPaddedStride()
        {
            // A 32bpp source is redrawn as 24bpp: 10 pixels make 30 bytes per row, padded to 32,
            // giving 96 bytes. Pixel (9, 2) then sits at 2 * 32 + 27, stored as B, G, R = 3, 2, 1.
            var bmp = new Bitmap(10, 3, PixelFormat.Format32bppArgb);
            bmp.SetPixel(9, 2, Color.FromArgb(255, 1, 2, 3));

            int s1, s2;
            var a = BitmapHelper.Bitmap2Array(bmp, out s1);
            var b = Converter.BitmapToBytes(bmp, out s2);
            Assert.Equal(32, s1);
            Assert.Equal(32, s2);
            Assert.Equal(96, a.Length);
            Assert.Equal(new byte[] { 3, 2, 1 }, new[] { a[2 * 32 + 27], a[2 * 32 + 28], a[2 * 32 + 29] });
            Assert.Equal(a, b);

            Assert.Equal(Color.FromArgb(1, 2, 3).ToArgb(), BitmapHelper.ToColorBitmap(a, 10, 3).GetPixel(9, 2).ToArgb());
            Assert.Equal(Color.FromArgb(1, 2, 3).ToArgb(), Converter.BytesToBitmap(b, 10, 3).GetPixel(9, 2).ToArgb());
            // A 10-byte buffer is too short for a 10 by 3 image, so the conversion throws.
            Assert.StartsWith("ToColorBitmap ERROR:", Assert.Throws<Exception>(() => BitmapHelper.ToColorBitmap(new byte[10], 10, 3)).Message);
        }

        [Fact]
        public void Save_ChoosesFormatByExtensionAndCreatesFolder()
        {
            // The "sub" folder does not exist beforehand, so the first save must create it.
            string dir = Path.Combine(TempDir(), "sub");
            var bmp = new Bitmap(4, 4);

            BitmapHelper.SaveImageFile(bmp, Path.Combine(dir, "a.png"));
            BitmapHelper.SaveImageFile(bmp, Path.Combine(dir, "a.bmp"));
            BitmapHelper.SaveImageFile(bmp, Path.Combine(dir, "a.PNG"));
            BitmapHelper.SaveImageFile(bmp, Path.Combine(dir, "a.tif"));
            Converter.SaveImage(bmp, Path.Combine(dir, "b.PNG"));
            Converter.SaveImage(bmp, Path.Combine(dir, "b.tif"));
            // An unknown extension produces a file starting with 0xFF, as JPEG files do.
            Converter.SaveImage(bmp, Path.Combine(dir, "b.xyz"));

            Assert.Equal(0x89, Head(Path.Combine(dir, "a.png"))[0]);
            Assert.Equal((byte)'B', Head(Path.Combine(dir, "a.bmp"))[0]);
            Assert.Equal(0x89, Head(Path.Combine(dir, "a.PNG"))[0]);
            Assert.Equal((byte)'I', Head(Path.Combine(dir, "a.tif"))[0]);
            Assert.Equal(0x89, Head(Path.Combine(dir, "b.PNG"))[0]);
            Assert.Equal((byte)'I', Head(Path.Combine(dir, "b.tif"))[0]);
            Assert.Equal(0xFF, Head(Path.Combine(dir, "b.xyz"))[0]);
        }
    }
}

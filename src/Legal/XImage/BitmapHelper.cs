/*
 * Converts between GDI+ bitmaps and raw 24-bit pixel byte arrays, and loads and saves image files.
 * Bitmap2Array turns any bitmap into a flat array of B,G,R bytes whose rows are stride bytes
 * apart. It first redraws the bitmap through ConvertTo24 when its pixel format differs.
 * ToColorBitmap does the reverse and expects an array in that same stride layout. Each public
 * method catches any failure and rethrows it as a plain Exception whose message is prefixed with
 * the method name.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Legal.XImage
{
    public static class BitmapHelper
    {
        /// <summary>
        /// Builds a 24bpp bitmap of the given size and copies stride × height bytes from img_bytes
        /// straight into its locked pixel memory. The array must already be laid out with GDI+'s
        /// row stride, which is width × 3 rounded up to a multiple of 4 (width 10 gives 30, padded
        /// to 32). It must also hold at least stride × height bytes; an array from Bitmap2Array for
        /// the same size fits.
        /// </summary>
        public static Bitmap ToColorBitmap(byte[] img_bytes, int img_width, int img_height)
        {
            try
            {
                Bitmap out_image = new Bitmap(img_width, img_height, PixelFormat.Format24bppRgb);
                Rectangle rect = new Rectangle(0, 0, img_width, img_height);
                BitmapData bmd = out_image.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                IntPtr ptr_first = bmd.Scan0;
                // The stride comes from the new bitmap rather than from width × 3, so the copy
                // includes each row's padding bytes.
                int img_stride = bmd.Stride;
                Marshal.Copy(img_bytes, 0, ptr_first, img_stride * img_height);
                out_image.UnlockBits(bmd);

                return out_image;
            }
            catch (Exception e)
            {
                throw new Exception("ToColorBitmap ERROR:" + e.Message);
            }
        }

        /// <summary>
        /// Returns a copy of the pixels in 24bpp memory order (B, G, R per pixel) and reports the
        /// row stride through img_stride. Callers index pixel (x, y) at y × stride + x × 3. The
        /// caller's bitmap is never disposed here.
        /// </summary>
        public static byte[] Bitmap2Array(Bitmap bitmap, out int img_stride)
        {
            try
            {
                // Non-24bpp input is redrawn into a temporary 24bpp copy so LockBits can read it
                // in one fixed layout. Only that temporary copy is disposed at the end.
                bool converted = bitmap.PixelFormat != PixelFormat.Format24bppRgb;
                if (converted)
                    bitmap = ConvertTo24(bitmap);
                Rectangle rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
                BitmapData bmd = bitmap.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
                IntPtr ptr_first = bmd.Scan0;
                img_stride = bmd.Stride;
                int img_bytes_long = bmd.Stride * bitmap.Height;
                byte[] rgb_data = new byte[img_bytes_long];
                Marshal.Copy(ptr_first, rgb_data, 0, img_bytes_long);
                bitmap.UnlockBits(bmd);
                if (converted)
                    bitmap.Dispose();
                return rgb_data;
            }
            catch (Exception e)
            {
                throw new Exception("Bitmap2Array ERROR:" + e.Message);
            }
        }

        /// <summary>
        /// Makes a new 24bpp bitmap of the same pixel size and paints the source onto it with every
        /// quality setting at its fastest. The caller owns the returned bitmap.
        /// </summary>
        private static Bitmap ConvertTo24(Bitmap bmpIn)
        {
            try
            {
                Bitmap bmpOut = new Bitmap(bmpIn.Width, bmpIn.Height, PixelFormat.Format24bppRgb);
                using (Graphics g = Graphics.FromImage(bmpOut))
                {
                    g.SmoothingMode = SmoothingMode.HighSpeed;
                    g.CompositingQuality = CompositingQuality.HighSpeed;
                    g.PixelOffsetMode = PixelOffsetMode.HighSpeed;
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    g.PageUnit = GraphicsUnit.Pixel;
                    // Drawn at its own pixel size, whatever its resolution, and with
                    // nearest-neighbour so pixels are copied one-to-one rather than resampled.
                    g.DrawImage(bmpIn, 0, 0, bmpIn.Width, bmpIn.Height);
                }
                return bmpOut;
            }
            catch (Exception e)
            {
                throw new Exception("ConvertTo24 ERROR:" + e.Message);
            }
        }

        public static Bitmap LoadImage(string filename)
        {
            try
            {
                // The file is opened with FileShare.Read, so other readers are not blocked.
                using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    byte[] array = new byte[fs.Length];
                    int readlen = 0;
                    int curpos = 0;
                    // Read may return fewer bytes than asked, so the loop keeps reading into the
                    // rest of the buffer until Read returns 0 at end of file.
                    do
                    {
                        readlen = fs.Read(array, curpos, array.Length - curpos);
                        curpos += readlen;
                    }
                    while (readlen > 0);

                    MemoryStream ms = new MemoryStream(array);
                    // The file handle is released before decoding, so the file is not held open
                    // for the bitmap's lifetime; only the in-memory copy is.
                    fs.Close(); fs.Dispose();

                    // The memory stream stays open: the bitmap reads from it for its whole life.
                    Bitmap btp = (Bitmap)Image.FromStream(ms);
                    return btp;
                }
            }
            catch (Exception e)
            {
                throw new Exception("LoadImage ERROR:" + filename + ":" + e.Message);
            }
        }

        /// <summary>
        /// Returns the first installed codec whose FormatID equals the format's Guid, or null when
        /// none matches.
        /// </summary>
        private static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();
            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }

        /// <summary>
        /// Picks the output format from the lower-cased file extension and saves to that path.
        /// Missing parent directories are created first.
        /// </summary>
        public static void SaveImageFile(Bitmap img, string filename)
        {
            try
            {
                FileInfo fi = new FileInfo(filename);
                // Directory.CreateDirectory builds every missing level of the path, so a deep new
                // folder path works in one call.
                if (!Directory.Exists(fi.Directory.FullName))
                    Directory.CreateDirectory(fi.Directory.FullName);
                // Unknown extensions are written as JPEG.
                switch (fi.Extension.ToLower())
                {
                    case ".png":
                        img.Save(filename, ImageFormat.Png);
                        break;
                    case ".gif":
                        img.Save(filename, ImageFormat.Gif);
                        break;
                    case ".tif":
                    case ".tiff":
                        img.Save(filename, ImageFormat.Tiff);
                        break;
                    case ".bmp":
                        img.Save(filename, ImageFormat.Bmp);
                        break;
                    case ".jpg":
                    case ".jpeg":
                    default:
                        {
                            // JPEG output is written at encoder quality 100, the highest setting
                            // of the Quality parameter.
                            var icf = GetEncoder(ImageFormat.Jpeg);
                            var ep = System.Drawing.Imaging.Encoder.Quality;
                            var eps = new EncoderParameters(1);
                            var epp = new EncoderParameter(ep, 100L);
                            eps.Param[0] = epp;
                            img.Save(filename, icf, eps);
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                throw new Exception("SaveImageFile ERROR:" + filename + ":" + e.Message);
            }
        }
    }
}

/*
 * Moves images between GDI+ bitmaps and raw 24-bit pixel buffers, reads and writes image files,
 * and cleans scanned pages held in such buffers. Every buffer method uses one layout: rows of
 * stride bytes, three bytes per pixel in blue, green, red order, so the stride that BitmapToBytes
 * reports must go with that buffer into every later call. CleanScan turns the buffer into a gray
 * matrix and estimates the paper brightness on a grid of 8-pixel blocks. It fits a two-variable
 * polynomial surface through those estimates with fit1 and thresholds each pixel against that
 * surface, twice. It then erases faint connected regions, can restore strong colours, and hands a
 * new buffer back through its ref parameter.
 */
using System;
using System.Collections;

using System.Text;
using System.IO;

using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Threading.Tasks;

namespace PelbeRo
{
    // Bitmap的基础操作
    public static class ImageConverter
    {
        /// <summary>
        /// Builds a 24bpp bitmap from a buffer in bitmap row layout. The copy length is the new
        /// bitmap's own stride times the height, so img_bytes must hold at least that many bytes
        /// with rows padded the same way. For a width of 10 the stride is 32 (30 bytes rounded up
        /// to a multiple of 4), so a 10 by 5 image needs 160 bytes. Any failure is rethrown as a
        /// plain Exception that carries only the message.
        /// </summary>
        public static Bitmap BytesToBitmap(byte[] img_bytes, int img_width, int img_height)
        {
            try
            {
                Bitmap img = new Bitmap(img_width, img_height, PixelFormat.Format24bppRgb);
                
                Rectangle rect = new Rectangle(0, 0, img_width, img_height);
                BitmapData bmpData = img.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);

                IntPtr ptr = bmpData.Scan0;
                int bytes = bmpData.Stride;
                // The copy fills the whole locked area, padding included, which is why a
                // write-only lock is enough.
                System.Runtime.InteropServices.Marshal.Copy(img_bytes, 0, ptr, bytes * img_height);
                img.UnlockBits(bmpData);

                return img;

            }
            catch (Exception ex)
            {
                throw new Exception("ToColorBitmap ERROR:" + ex.Message);
            }
        }

        /// <summary>
        /// Returns the pixels as a 24bpp buffer and reports its row stride through img_stride. A
        /// bitmap in any other format is first redrawn into a temporary 24bpp copy, which is
        /// disposed after reading. The caller's bitmap is not disposed here. The buffer length is
        /// stride times height, and pixel (x, y) starts at y * stride + x * 3.
        /// </summary>
        public static byte[] BitmapToBytes(Bitmap bitmap, out int img_stride)
        {
            try
            {
                bool converted = bitmap.PixelFormat != PixelFormat.Format24bppRgb;
                if (converted)
                {
                    bitmap = ConvertTo24(bitmap);
                }

                Rectangle imgRect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
                BitmapData bmpData = bitmap.LockBits(imgRect, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);

                #region // 读取图片数据
                IntPtr ptr = bmpData.Scan0;
                img_stride = bmpData.Stride;
                // Padding bytes at the end of each row are copied too, so callers must step rows
                // by the stride and not by width * 3.
                int bytes = bmpData.Stride * bitmap.Height;
                byte[] img_bytes = new byte[bytes];
                System.Runtime.InteropServices.Marshal.Copy(ptr, img_bytes, 0, bytes);
                #endregion

                bitmap.UnlockBits(bmpData);
                // Only the temporary copy made above is disposed; the caller keeps ownership of
                // the bitmap it passed in.
                if (converted)
                {
                    bitmap.Dispose();
                }
                return img_bytes;

            }
            catch (Exception ex)
            {
                throw new Exception("Bitmap2Array ERROR:" + ex.Message);
            }
        }

        /// <summary>
        /// Redraws a bitmap into a new 24bpp bitmap of the same pixel size. The caller owns the
        /// result and must dispose it, as BitmapToBytes does. Every rendering setting selects its
        /// cheapest mode.
        /// </summary>
        private static Bitmap ConvertTo24(Bitmap bmpIn)
        {
            try
            {
                Bitmap bmpOut = new Bitmap(bmpIn.Width, bmpIn.Height, PixelFormat.Format24bppRgb);
                using (Graphics g = Graphics.FromImage(bmpOut))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighSpeed;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    g.PageUnit = GraphicsUnit.Pixel;

                    // Drawn at its own pixel size, whatever its resolution, so the pixel grid is
                    // copied one to one.
                    g.DrawImage(bmpIn, 0, 0, bmpIn.Width, bmpIn.Height);
                }

                return bmpOut;
            }
            catch (Exception ex)
            {
                throw new Exception("ConvertTo24 ERROR:" + ex.Message);
            }
        }
        
        /// <summary>
        /// Returns a bitmap decoded from an in-memory copy of the file, so the file is closed
        /// before this method returns. A missing file, a read error or undecodable data is rethrown
        /// with the file name in the message.
        /// </summary>
        public static Bitmap LoadImage(string filename)
        {
            try
            {                // 避免文件被其它用户锁定
                using (System.IO.FileStream fileInput = new System.IO.FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The buffer is sized from the file length up front. Read may return fewer
                    // bytes than asked, so the loop keeps reading at the advancing offset until
                    // Read returns 0.
                    Byte[] bytes = new byte[fileInput.Length];
                    int numBytesRead = 0;
                    int n = 0;
                    do
                    {
                        n = fileInput.Read(bytes, numBytesRead, bytes.Length - numBytesRead);
                        numBytesRead = numBytesRead + n;
                    } while (n > 0);

                    System.IO.MemoryStream memory = new System.IO.MemoryStream(bytes);
                    fileInput.Close();
                    fileInput.Dispose();

                    // The memory stream stays open: the bitmap reads from it for its whole life.
                    Bitmap img = (Bitmap)Bitmap.FromStream(memory);

                    return img;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("LoadImage ERROR:" + filename + ":" + ex.Message);
            }
        }

        /// <summary>
        /// Walks the installed codec list, returns the entry whose FormatID equals the format's
        /// Guid, and returns null when none matches.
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
        /// Saves img in a format chosen by the file extension and creates the target directory
        /// first if it is missing. The match ignores case, so "Page.PNG" is saved as PNG. An
        /// extension not listed, or none at all, falls through to JPEG at quality 100, so
        /// "scan.dat" receives JPEG data under that name.
        /// </summary>
        public static void SaveImage(Bitmap img, string filename)
        {
            try
            {
                System.IO.FileInfo fi = new System.IO.FileInfo(filename);
                if (!System.IO.Directory.Exists(fi.Directory.FullName))
                {
                    System.IO.Directory.CreateDirectory(fi.Directory.FullName);
                }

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
                    // The default case shares the JPEG branch with .jpg and .jpeg.
                    default:
                        ImageCodecInfo ImgCodecInfo = ImageConverter.GetEncoder(System.Drawing.Imaging.ImageFormat.Jpeg);
                        System.Drawing.Imaging.Encoder ImgEncoder = System.Drawing.Imaging.Encoder.Quality;//设置image的Encoder类型
                        EncoderParameters ImgParameters = new System.Drawing.Imaging.EncoderParameters(1);
                        // The quality value is given as an Int64, hence 100L.
                        EncoderParameter Para = new EncoderParameter(ImgEncoder, 100L);//设置要保存的图片质量100%
                        ImgParameters.Param[0] = Para;
                        img.Save(filename, ImgCodecInfo, ImgParameters);
                        break;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("SaveImageFile ERROR:" + filename + ":" + ex.Message);
            }
        }

    }

    /// <summary>
    /// Holds stateless helpers on 24bpp buffers and gray matrices. CleanScan is the cleaning entry
    /// point, and the drawing helpers near the end return marked-up copies of a buffer.
    /// </summary>
    public static class ImageCleaner
    {
        
        /// <summary>
        /// Reports whether a pixel has a visible hue: it returns true when any pair of channels
        /// differs by more than offset. With the default 32, (200, 150, 150) counts as colourful
        /// because red and green differ by 50, while (100, 110, 120) does not, since its largest
        /// gap is 20.
        /// </summary>
        public static bool IsColorful(byte r,byte g,byte b, int offset = 32)
        {
            if (Math.Abs(r - g) > offset)
            {
                return true;
            }
            if (Math.Abs(g - b) > offset)
            {
                return true;
            }
            if (Math.Abs(b - r) > offset)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Cleans a scanned page in img_bytes (24bpp, rows of img_stride bytes) and replaces the
        /// array through ref with a new one in the same layout. The bar range is five image
        /// heights, or six when color is 1, and each pass advances it in turn: the two threshold
        /// passes, the region pass and the colour pass. Only color == 1 restores hues; any other
        /// value gives gray output. With scotted false the region cleanup is skipped.
        /// </summary>
        public static void CleanScan(ProgressBar bar, ref byte[] img_bytes, int img_stride, int img_width, int img_height, int color = 0, int depth = 16, int global_depth = 16, bool scotted = true)
        {
            bar.Maximum = (color == 0 ? img_height  * 5: img_height * 6);
            bar.Value = 0;


            // 预计算
            double[,] img_gray_bytes = ToGrayMatrix(img_bytes, img_stride, img_width, img_height);
            // The image is cut into 8-pixel square blocks, width / 8 across and height / 8 down.
            // Columns or rows past the last full block are never sampled; the edge coordinates set
            // after the scan are the only part of the mesh that reaches them.
            int mesh_block_width = 8;   // 网孔尺寸，宽度
            
            // An image under 8 pixels wide or high gives a zero-length mesh, and the edge
            // assignments after the scan then index -1 and throw.
            int mesh_width = img_width / mesh_block_width;

            double[] mesh_x_array = new double[mesh_width];

            int mesh_height = img_height / mesh_block_width;
            double[] mesh_y_array = new double[mesh_height];

            // mesh_z_array[mx, my] holds the estimated paper brightness of each block.
            // mesh_x_array and mesh_y_array hold the left and top pixel coordinates of the blocks,
            // which fit1 uses as the sample positions.
            double[,] mesh_z_array = new double[mesh_width, mesh_height];

            // base_threshold is reused per block as that block's mean gray. base_bottom
            // accumulates the ink-level estimate during the block scan.
            double base_threshold = 0d;
            double base_bottom = 0d;

            // Keys are the block coordinates of each recorded darkest pixel, so a key adds to
            // base_bottom only once.
            Hashtable hash = new Hashtable();

            double[,] falldown_bytes = new double[img_width, img_height];
            // On the second pass, offset_bytes[x, y] records how far a kept pixel fell below its
            // cut. NewGetScottedArea reads it to tell deep ink from faint marks.
            double[,] offset_bytes = new double[img_width, img_height];

            depth = global_depth;

            // Runs two passes of estimate, fit and threshold. The second pass reads img_gray_bytes
            // as the first pass rewrote it, so it fits the background again on stretched values in
            // which the paper has already become 255.
            for (int loop = 0; loop < 2; loop ++)
            {
                // 开始查找网孔中最暗的点；
                for (int y = 0, mesh_y = 0; y < img_height && mesh_y < mesh_height; mesh_y ++)
                {
                    // y advances by 8 per block row, so y / 8 equals mesh_y and the bar refreshes
                    // on every tenth block row, that is, every 80 pixel rows.
                    if (y / mesh_block_width % 10 == 0 && bar != null)
                    {
                        bar.Value = loop * img_height * 2 + y;
                        bar.Refresh();
                    }

                    // Block positions are recorded on the first pass only; both passes use the
                    // same grid.
                    if (loop == 0)
                    {
                        mesh_y_array[mesh_y] = y;
                    }
                    for (int x = 0, mesh_x = 0; x < img_width && mesh_x < mesh_width; mesh_x ++)
                    {
                        if(loop == 0 && mesh_y == 0)
                        {
                            mesh_x_array[mesh_x] = x;
                        }

                        // 在单个网孔中查找最暗的点，以此为基础来计算深度偏移
                        int i_bottom = 0, j_bottom = 0;
                        // 256 is above any gray value, so the first qualifying pixel always
                        // replaces it.
                        double pixel_min = 256;

                        int sum_count = 0;
                        double sum = 0;
                        // Makes two sweeps over the block. The i == 0 sweep sums the gray values
                        // to get the block mean. The i == 1 sweep then sums the squared rise above
                        // that mean of the pixels brighter than it.
                        for (int i = 0; i < 2; i++)
                        {
                            sum_count = 0;
                            sum = 0;

                            for (int y_off = 0; y_off < mesh_block_width && y + y_off < img_height; y_off++)
                            {
                                for (int x_off = 0; x_off < mesh_block_width && x + x_off < img_width; x_off++)
                                {
                                    double gray = img_gray_bytes[x + x_off, y + y_off];

                                    if (i == 0)
                                    {
                                        // The darkest-pixel search runs on the first pass only. It
                                        // covers only blocks whose top-left corner lies strictly
                                        // inside the middle third of the image in both directions,
                                        // and it ignores pixels of 128 or more. Other blocks keep
                                        // pixel_min at 256 and the position (0, 0).
                                        if (loop == 0 && x > img_width / 3 && x < img_width * 2 / 3 && y > img_height / 3 && y < img_height * 2 / 3 && gray < pixel_min && gray < 128)
                                        {
                                            i_bottom = x + x_off;
                                            j_bottom = y + y_off;
                                            pixel_min = gray;
                                        }

                                        sum += gray;
                                        sum_count++;
                                    }

                                    if (i == 1)
                                    {
                                        if (gray > base_threshold)
                                        {

                                            sum += (gray - base_threshold) * (gray - base_threshold);
                                            sum_count++;
                                        }
                                    }
                                }
                            }

                            if (i == 0)
                            {
                                // This sets the mean that the second sweep measures against. Here
                                // sum_count is the block's pixel count, which is at least 1
                                // because each block starts inside the image.
                                base_threshold = sum / sum_count;
                            }


                        }

                        if (sum_count > 0 && mesh_x < mesh_width && mesh_y < mesh_height)
                        {
                            // The block's paper estimate is its mean plus the root mean square
                            // rise. For a block of half 100s and half 200s, the mean is 150 and
                            // the bright pixels rise by 50, so the estimate is 200. In a uniform
                            // block no pixel is above the mean, so sum_count is 0 and the estimate
                            // is the mean itself.
                            mesh_z_array[mesh_x, mesh_y] = Math.Sqrt(sum / sum_count) + base_threshold;
                        }
                        else
                        {
                            mesh_z_array[mesh_x, mesh_y] = base_threshold;
                        }

                        if (loop == 0)
                        {
                            // The darkest pixel lies inside the current block, so each block that
                            // has a qualifying pixel yields its own key. Every block without one
                            // reports (0, 0) with pixel_min 256, so all of them share the key
                            // "0,0". That key adds (128 - 256)^2 = 16384 once, starting with block
                            // (0, 0), which is never central.
                            string key = (i_bottom / mesh_block_width).ToString() + "," + (j_bottom / mesh_block_width).ToString();
                            if (hash[key] == null)
                            {
                                base_bottom += (128 - pixel_min) * (128 - pixel_min);

                                hash.Add(key, 1);
                            }
                        }

                        x += mesh_block_width;
                    }

                    y += mesh_block_width;
                }

                // 补齐没扫描到的最右，最下边界
                mesh_x_array[mesh_width - 1] = img_width;
                mesh_y_array[mesh_height - 1] = img_height;

                // base_bottom becomes 128 minus the root mean square of (128 - pixel_min) over the
                // recorded keys, less 16 when the result is above 16. With keys for pixel_min 256,
                // 40 and 60: (16384 + 7744 + 4624) / 3 = 9584, whose root is 97.9, and 128 - 97.9
                // = 30.1, which less 16 gives 14.1. These steps also run on the second pass and
                // rework the value left by the first, dividing by the same hash count.
                base_bottom /= hash.Count;
                base_bottom = Math.Sqrt(base_bottom);
                base_bottom = 128 - base_bottom;
                if (base_bottom > 16)
                    base_bottom -= 16;


                // 准备计算变换系数（多项式次数）
                int polynomialA = img_width / 256;
                polynomialA = polynomialA > 9 ? 9 : (polynomialA < 3 ? 3 : polynomialA);
                int polynomialB = img_height / 256;
                polynomialB = polynomialB > 9 ? 9 : (polynomialB < 3 ? 3 : polynomialB);

                // 计算运算系数
                double[,] polynomial_alpha;
                double[] polynomial_delta;
                // fit1 may lower polynomialA and polynomialB to the number of mesh columns and
                // rows, so they are passed by ref and the lowered values are used below.
                // polynomial_alpha[i, j] is the coefficient of x^i * y^j in pixel coordinates.
                fit1(mesh_x_array, mesh_y_array, mesh_z_array, mesh_width, mesh_height, out polynomial_alpha, ref polynomialA, ref polynomialB, out polynomial_delta);

                // 逐个点计算阈值
                Parallel.For(0, img_height, y =>
                {
                    for (int x = 0; x < img_width; x++)
                    {
                        // 计算阈值高度
                        double threshold = Polynomial(polynomial_alpha, polynomialA - 1, polynomialB - 1, x, y);

                        if (loop == 0)
                        { // 计算图片的下沉情况
                            falldown_bytes[x, y] = (short)((short)img_gray_bytes[x, y] - (short)threshold);
                        }
                        // A pixel darker than the surface by more than depth is kept and stretched
                        // so that base_bottom maps to 0 and the cut at threshold - depth maps to
                        // 256, clamped to 255. Every other pixel becomes white. With threshold
                        // 200, depth 16, base_bottom 14 and gray 100: 256 * 86 / 170 = 129.5,
                        // stored as 129.
                        if (img_gray_bytes[x, y] < threshold - depth)
                        {

                            int _uchar = (int)(256 * (img_gray_bytes[x, y] - base_bottom) / (threshold  - depth - base_bottom));
                            _uchar = _uchar > 255 ? 255 : (_uchar < 0 ? 0 : _uchar);

                            if (loop == 1)
                            {
                                // The distance is taken from the gray value before it is
                                // overwritten just below. NewGetScottedArea treats 32 or more as
                                // dark and 16 or less as faint.
                                offset_bytes[x, y] = (byte)(threshold - depth - img_gray_bytes[x, y]);
                            }
                            img_gray_bytes[x, y] = (byte)_uchar;
                        }
                        else
                        {
                            img_gray_bytes[x, y] = 255;
                            if (loop == 1)
                            {
                                offset_bytes[x, y] = 0;
                            }
                        }
                    }
                });
            }

            // 开始补洞
            if (scotted)
            {
                // The copy records visited regions by turning them white, so each region is
                // handled once, while the erasing goes to img_gray_bytes.
                double[,] scotted_gray_bytes = (double[,])img_gray_bytes.Clone();
                for (int y = 0; y < img_height; y++)
                {
                    // Progress fills the fifth height of the bar range, refreshing every 50 rows.
                    if (y % 50 == 0 && bar != null)
                    {
                        bar.Value = 4 * img_height + y;
                        bar.Refresh();
                    }
                    for (int x = 0; x < img_width; x++)
                    {
                        // Each non-white pixel not yet covered starts a region that grows right
                        // along this row and then down through touching pixels.
                        if ((int)scotted_gray_bytes[x, y] != 255)
                        {
                            double dark_bottom;
                            int dark_dots;
                            Hashtable[] areas = NewGetScottedArea(scotted_gray_bytes, offset_bytes, img_width, img_height, x, y, out dark_bottom, out dark_dots);
                            Hashtable hash_others = areas[0];
                            Hashtable hash_dark_others = areas[1];

                            if (hash_others.Count > 0)
                            {
                                foreach (DictionaryEntry de in hash_others)
                                {
                                    // Marks the region as visited in the copy, whether or not it
                                    // is erased.
                                    scotted_gray_bytes[((Point)de.Value).X, ((Point)de.Value).Y] = 255;

                                    // The whole region is erased when its darkest pixel stays
                                    // above base_bottom - 16 or none of its pixels is dark. A dark
                                    // pixel has an offset of at least 32 or a gray below 32.
                                    if(dark_bottom > base_bottom - 16 || dark_dots < 1)
                                    {
                                        img_gray_bytes[((Point)de.Value).X, ((Point)de.Value).Y] = 255;
                                    }
                                }

                                // A large, mostly dark region keeps its ink but loses its faint
                                // pixels. If it has more than 64 pixels, at least one faint pixel
                                // and over half dark, every faint pixel is whitened; 60 dark out
                                // of 100 gives a rate of 0.6.
                                double rate = (double)dark_dots / (double)hash_others.Count;
                                if (hash_others.Count > 64 && hash_dark_others.Count > 0 && rate > 0.5)
                                {
                                    foreach (DictionaryEntry de in hash_dark_others)
                                    {
                                        img_gray_bytes[((Point)de.Value).X, ((Point)de.Value).Y] = 255;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (color == 1)
            {
                // 彩色图片灰度化
                byte[] img_bytes_colorful = (byte[])img_bytes.Clone();


                img_bytes = GrayMatrixToBytes(img_gray_bytes, img_stride, img_width, img_height);

                // 分离颜色
                for (int y = 0; y < img_height; y++)
                {
                    if (y % 50 == 0 && bar != null)
                    {
                        bar.Value = 5 * img_height + y;
                        bar.Refresh();
                    }

                    for (int x = 0; x < img_width; x++)
                    {
                        // i points at the blue byte. The reads leave it on red, and it is moved
                        // back by two before writing.
                        int i = y * img_stride + x * 3;

                        byte _blue = img_bytes_colorful[i++];
                        byte _green = img_bytes_colorful[i++];
                        byte _red = img_bytes_colorful[i];

                        // Only pixels that are colourful in the original get their colour back,
                        // whether or not cleaning whitened them. A channel that exceeds both
                        // others by more than 16 is raised by 32, capped at 255, so (200, 60, 50)
                        // is written back as (232, 60, 50).
                        if (IsColorful(_red, _green, _blue))
                        {
                            if (_red > _green + 16 && _red > _blue + 16)
                            {
                                _red = (byte)(_red >= 255 - 32 ? 255 : _red + 32);
                            }
                            if (_green > _blue + 16 && _green > _red + 16)
                            {
                                _green = (byte)(_green >= 255 - 32 ? 255 : _green + 32);
                            }
                            if (_blue > _red + 16 && _blue > _green + 16)
                            {
                                _blue = (byte)(_blue >= 255 - 32 ? 255 : _blue + 32);
                            }

                            i = i - 2;
                            img_bytes[i++] = _blue;
                            img_bytes[i++] = _green;
                            img_bytes[i] = _red;
                        }
                    }
                }
            }
            else
            {
                // Gray output for any color value other than 1.
                img_bytes = GrayMatrixToBytes(img_gray_bytes, img_stride, img_width, img_height);
            }
        }

        /// <summary>
        /// Computes gray with the ITU-R BT.601 luma weights; pure red (255, 0, 0) gives 76.245.
        /// </summary>
        private static double NewGrayFormula(byte r, byte g, byte b)
        {
            return r * 0.299 + g * 0.587 + b * 0.114;
        }

        /// <summary>
        /// Collects a region starting at (x, y) and returns two tables keyed by NewCalcKey with
        /// Point values: every swept pixel, and the faint ones (offset 16 or less, or gray 220 or
        /// more). The start row runs right from x until a white pixel or the edge. Each later row
        /// adds non-white pixels that touch a swept pixel in the row above, directly or diagonally.
        /// Pixels left of x on the start row are not included. dark_bottom is the lowest gray in
        /// the region, and dark_dots counts pixels with offset 32 or more or gray under 32.
        /// </summary>
        private static Hashtable[] NewGetScottedArea(double[,] bytes, double[,] offset, int img_width, int img_height, int x, int y, out double dark_bottom, out int dark_dots)
        {
            dark_dots = 0;
            dark_bottom = 255;
            Hashtable hash_sweep = new Hashtable();
            Hashtable hash_obvious = new Hashtable();

            int scan_count = 0;

            for (int i = x; i < img_width; i++)
            {
                if ((int)bytes[i, y] == 255)
                {
                    break;
                }

                if (offset[i, y] >= 32 || bytes[i, y] < 32)
                {
                    dark_dots++;
                }

                if (bytes[i, y] < dark_bottom)
                {
                    dark_bottom = bytes[i, y];
                }

                hash_sweep.Add(NewCalcKey(i, y), new Point(i, y));
                if (offset[i, y] <= 16 || bytes[i, y] >= 220)
                {
                    hash_obvious.Add(NewCalcKey(i, y), new Point(i, y));
                }

                scan_count++;

            }

            // Reached only when the start pixel is already white, which the caller never passes
            // because it tests the same value first.
            if (scan_count < 1)
            {
                return new Hashtable[] { hash_sweep, hash_obvious };
            }
            for (int j = y + 1; j < img_height; j++)
            {
                scan_count = 0;
                for (int i = 0; i < img_width; i++)
                {
                    if ((int)bytes[i, j] != 255)
                    {
                        // At i == 0 the upper-left key is negative, so it is never found, and that
                        // side needs no bounds check.
                        if ((i < img_width - 1 && hash_sweep[NewCalcKey(i + 1, j - 1)] != null) || (hash_sweep[NewCalcKey(i, j - 1)] != null || (hash_sweep[NewCalcKey(i - 1, j - 1)] != null)))
                        {
                            if (offset[i, j] >= 32 || bytes[i, j] < 32)
                            {
                                dark_dots++;
                            }

                            if (bytes[i, j] < dark_bottom)
                            {
                                dark_bottom = bytes[i, j];
                            }

                            hash_sweep.Add(NewCalcKey(i, j), new Point(i, j));
                            if (offset[i, j] <= 16 || bytes[i, j] >= 220)
                            {
                                hash_obvious.Add(NewCalcKey(i, j), new Point(i, j));
                            }

                            scan_count++;
                        }
                    }
                }

                // A row that adds zero or one pixel ends the region. A vertical stroke one pixel
                // wide is therefore followed for only one row below its start.
                if (scan_count <= 1)
                {
                    break;
                }
            }

            return new Hashtable[] { hash_sweep, hash_obvious };
        }

        /// <summary>
        /// Packs a position into one key, unique while y stays below 100000; for example, (3, 7)
        /// gives 300007.
        /// </summary>
        private static long NewCalcKey(int x, int y)
        {
            return x * 100000L + y;
        }

        /// <summary>
        /// Converts a 24bpp buffer into a gray matrix indexed [x, y], reading the blue, green and
        /// red bytes of each pixel and skipping row padding.
        /// </summary>
        public static double[,] ToGrayMatrix(byte[] img_bytes, int img_stride, int img_width, int img_height)
        {
            double[,] img_gray_bytes = new double[img_width, img_height];

            for (int y = 0; y < img_height; y++)
            {
                for (int x = 0; x < img_width; x++)
                {
                    int i = y * img_stride + x * 3;
                    double _uchar = NewGrayFormula(img_bytes[i + 2], img_bytes[i + 1], img_bytes[i]);
                    img_gray_bytes[x, y] = _uchar;

                }
            }

            return img_gray_bytes;
        }

        /// <summary>
        /// Writes the gray matrix back as a new 24bpp buffer of stride * height bytes with three
        /// equal channels. Values are truncated toward zero and clamped, so 255.7 gives 255 and
        /// -3.5 gives 0. Padding bytes stay 0.
        /// </summary>
        public static byte[] GrayMatrixToBytes(double[,] img_gray_bytes, int img_stride, int img_width, int img_height)
        {
            byte[] img_bytes = new byte[img_stride * img_height];
            for (int y = 0; y < img_height; y++)
            {
                for (int x = 0; x < img_width; x++)
                {
                    int i = y * img_stride + x * 3;

                    int _uchar = (int)img_gray_bytes[x, y];
                    _uchar = _uchar > 255 ? 255 : (_uchar < 0 ? 0 : _uchar);
                    img_bytes[i + 2] = img_bytes[i + 1] = img_bytes[i] = (byte)_uchar;
                }
            }

            return img_bytes;
        }

        /// <summary>
        /// Evaluates the sum of alpha[i, j] * x^i * y^j for i up to m and j up to n. Each row i is
        /// evaluated in y by Horner's rule, with every coefficient scaled by x^i, which is held in
        /// weight. With alpha = {{1, 2}, {3, 4}}, m = n = 1, x = 2 and y = 3: row 0 gives 2 * 3 + 1
        /// = 7, row 1 gives 8 * 3 + 6 = 30, and the total 37 matches 1 + 2y + 3x + 4xy.
        /// </summary>
        internal static double Polynomial(double[,] alpha, int m, int n, double x, double y)
        {
            double sum = 0;
            double weight = 1;
            for (int i = 0; i <= m; i++)
            {
                // 取alpha X^1
                double tmp = alpha[i, n] * weight;

                for (int j = n - 1; j >= 0; j--)
                {
                    // 取alpha Y^1
                    tmp = tmp * y + alpha[i, j] * weight;
                }

                sum += tmp;
                weight *= x;
            }

            return sum;
        }

        // 多项式拟合
        internal static void fit1(double[] x, double[] y, double[,] z, int n, int m,
          out double[,] a, ref int p, ref int q, out double[] dt)
        {
            //拟合函数:z =a(0,0)+a(1,0)*x+a(0,1)*y+a(2,0)*x*x+a(0,2)*y*y+a(1,1)*x*y
            //               +a(3,0)*x*x*x+a(0,3)*y*y*y+a(1,2)*x*y*y+a(2,1)*x*x*y
            //               +a(4,0)*x*x*x*x+a(0,4)*y*y*y*y+a(1,3)*x*y*y*y+a(2,2)*x*x*y*y+a(3,1)*x*x*x*y !分解
            int l, k, j, s, t;
            // Fits z over the n by m grid of sample points x[k], y[l] by least squares to a
            // polynomial with p terms in x and q terms in y. g and h are the recurrence
            // coefficients of polynomials orthogonal over the x samples, and v and w are the same
            // for y. The scratch arrays hold ten entries each, which the cap of 9 terms per axis
            // in CleanScan stays within.
            double[] g = new double[10], h = new double[10];
            double[] w = new double[10], v = new double[10];
            double[,] pp = new double[10, 10];
            double[] xx = new double[10], yy = new double[10], u = new double[10];
            double pd, d, aa, bb, cc, pu;
            double delt = 0;
            // Row j of b first holds the projection of each grid column of z onto the j-th x
            // polynomial. b is later reused for the power coefficients of the y polynomials. Its
            // 10 * m entries cover up to ten rows of m values.
            double[] b = new double[10 * m];
            // a is sized from p and q before they are lowered to n and m, so any entries beyond
            // the lowered counts stay 0.
            a = new double[p, q];
            dt = new double[3];




            for (k = 0; k <= p - 1; k++)
                for (l = 0; l <= q - 1; l++)
                    a[k, l] = 0;
            // No axis gets more terms than it has samples. The call in CleanScan never reaches the
            // caps of 20, since it passes 9 or less.
            if (p > n) p = n;
            if (p > 20) p = 20;
            if (q > m) q = m;
            if (q > 20) q = 20;
            pd = 1.0 * n;
            g[0] = 0.0;
            // g[0] is the mean x. Row 0 of b is the mean of z in each grid column, which is the
            // coefficient of the constant polynomial.
            for (k = 0; k <= n - 1; k++)
                g[0] = g[0] + x[k];
            g[0] = g[0] / pd;
            for (l = 0; l <= m - 1; l++)
            {
                b[l] = 0;
                for (k = 0; k <= n - 1; k++)
                    b[l] = b[l] + z[k, l];
                b[l] = b[l] / pd;
            };
            // Handles the degree-one polynomial x - g[0]. d is its sum of squares, g[1] the next
            // recurrence shift and h[1] the ratio of successive norms, and row 1 of b holds the
            // projection of z onto it.
            if (p > 1)
            {
                d = 0;
                g[1] = 0;
                for (k = 0; k <= n - 1; k++)
                {
                    delt = (x[k] - g[0]);
                    d += delt * delt;
                    g[1] = g[1] + x[k] * delt * delt;
                }
                g[1] = g[1] / d;
                h[1] = d / pd;
                for (l = 0; l <= m - 1; l++)
                {
                    b[m + l] = 0;
                    for (k = 0; k <= n - 1; k++)
                    {
                        delt = (x[k] - g[0]);
                        b[m + l] = b[m + l] + z[k, l] * (delt);
                    }
                    b[m + l] = b[m + l] / d;
                }
                pd = d;
            };
            // Higher degrees follow the three-term recurrence P_j = (x - g[j-1]) P_{j-1} - h[j-1]
            // P_{j-2}, evaluated per sample with bb and cc holding the two previous values, then
            // normalised by the sum of squares d.
            for (j = 2; j <= p - 1; j++)
            {
                d = 0;
                g[j] = 0;
                for (l = 0; l <= m - 1; l++)
                    b[j * m + l] = 0;
                for (k = 0; k <= n - 1; k++)
                {
                    cc = 1;
                    bb = x[k] - g[0];
                    for (l = 2; l <= j; l++)
                    {
                        delt = (x[k] - g[l - 1]) * bb - h[l - 1] * cc;
                        cc = bb;
                        bb = delt;
                    }
                    d += delt * delt;
                    g[j] = g[j] + x[k] * delt * delt;
                    for (l = 0; l <= m - 1; l++)
                        b[j * m + l] = b[j * m + l] + z[k, l] * delt;
                }
                for (l = 0; l <= m - 1; l++)
                    b[j * m + l] = b[j * m + l] / d;
                g[j] = g[j] / d;
                h[j] = d / pd;
                pd = d;
            };
            // The same construction runs along y, applied to the rows of b instead of to z. pp[l,
            // j] ends as the coefficient of x polynomial l times y polynomial j.
            pd = m;
            v[0] = 0.0;
            for (k = 0; k <= m - 1; k++)
                v[0] = v[0] + y[k];
            v[0] = v[0] / pd;
            for (l = 0; l <= p - 1; l++)
            {
                pp[l, 0] = 0.0;
                for (k = 0; k <= m - 1; k++)
                    pp[l, 0] = pp[l, 0] + b[l * m + k];
                pp[l, 0] = pp[l, 0] / pd;
            };

            if (q > 1)
            {
                d = 0;
                v[1] = 0;
                for (k = 0; k <= m - 1; k++)
                {
                    delt = (y[k] - v[0]);
                    d += delt * delt;
                    v[1] = v[1] + y[k] * delt * delt;
                }
                v[1] = v[1] / d;
                w[1] = d / pd;
                for (l = 0; l <= p - 1; l++)
                {
                    pp[l, 1] = 0;
                    for (k = 0; k <= m - 1; k++)
                    {
                        delt = (y[k] - v[0]);
                        pp[l, 1] = pp[l, 1] + b[l * m + k] * (delt);
                    }
                    pp[l, 1] = pp[l, 1] / d;
                }
                pd = d;
            };
            for (j = 2; j <= q - 1; j++)
            {
                d = 0;
                v[j] = 0;
                for (l = 0; l <= p - 1; l++)
                    pp[l, j] = 0;
                for (k = 0; k <= m - 1; k++)
                {
                    cc = 1;
                    bb = y[k] - v[0];
                    for (l = 2; l <= j; l++)
                    {
                        delt = (y[k] - v[l - 1]) * bb - w[l - 1] * cc;
                        cc = bb;
                        bb = delt;
                    }
                    d += delt * delt;
                    v[j] = v[j] + y[k] * delt * delt;
                    for (l = 0; l <= p - 1; l++)
                        pp[l, j] = pp[l, j] + b[l * m + k] * delt;
                }
                for (l = 0; l <= p - 1; l++)
                    pp[l, j] = pp[l, j] / d;
                v[j] = v[j] / d;
                w[j] = d / pd;
                pd = d;
            };
            // Expands the y polynomials into powers of y. Row k of b holds the coefficients of y^0
            // to y^k, starting from 1 and y - v[0]. The earlier projections are no longer needed,
            // since pp holds them.
            b[0] = 1;
            b[m] = -v[0];
            b[m + 1] = 1;
            for (k = 0; k <= p - 1; k++)
                for (l = 0; l <= q - 1; l++)
                    a[k, l] = 0;
            for (k = 2; k <= q - 1; k++)
            {
                b[k * m + k] = b[(k - 1) * m + k - 1];

                b[k * m + k - 1] =
                  -v[k - 1] * b[(k - 1) * m + k - 1] + b[(k - 1) * m + k - 2];

                if (k >= 3)
                    for (j = k - 2; j >= 1; j--)
                        b[k * m + j] = -v[k - 1] * b[(k - 1) * m + j] +
                          b[(k - 1) * m + j - 1] - w[k - 1] * b[(k - 2) * m + j];

                b[k * m + 0] = -v[k - 1] * b[(k - 1) * m + 0] -
                  w[k - 1] * b[(k - 2) * m + 0];
            };
            // Expands each x polynomial the same way, with yy the current one, xx the previous and
            // u the one before it. It then adds pp[k, l] times the product of the two expansions
            // into a.
            for (k = 0; k <= p - 1; k++)
            {
                if (k == 0)
                {
                    yy[0] = 1;
                    u[0] = 1;
                }
                else if (k == 1)
                {
                    yy[0] = -g[0];
                    yy[1] = 1;
                    xx[0] = yy[0];
                    xx[1] = yy[1];
                }
                else
                {
                    yy[k] = xx[k - 1];
                    yy[k - 1] = -g[k - 1] * xx[k - 1] + xx[k - 2];
                    if (k >= 3)
                        for (j = k - 2; j >= 1; j--)
                            yy[j] = -g[k - 1] * xx[j] +
                                xx[j - 1] - h[k - 1] * u[j];
                    yy[0] = -g[k - 1] * xx[0] - h[k - 1] * u[0];
                    xx[k] = yy[k];
                    for (j = k - 1; j >= 0; j--)
                    {
                        u[j] = xx[j];
                        xx[j] = yy[j];
                    }
                };
                for (l = 0; l <= q - 1; l++)
                    for (j = k; j >= 0; j--)
                        for (s = l; s >= 0; s--)
                            a[j, s] = a[j, s] + pp[k, l] * yy[j] * b[l * m + s];
            };
            // Computes the residuals of the fitted surface at every grid point: dt[0] is the sum
            // of squares, dt[1] the sum of absolute values and dt[2] the largest absolute value.
            dt[0] = 0;
            dt[1] = 0;
            dt[2] = 0;
            for (k = 0; k <= n - 1; k++)
            {
                pu = x[k];
                for (l = 0; l <= m - 1; l++)
                {
                    pd = y[l];
                    bb = 1;
                    aa = 0;
                    for (j = 0; j <= p - 1; j++)
                    {
                        // Uses Horner's rule in y as Polynomial does, with bb holding x^j.
                        pd = a[j, q - 1];
                        for (t = q - 2; t >= 0; t--)
                            pd = pd * y[l] + a[j, t];
                        pd = pd * bb;
                        aa = aa + pd;
                        bb = bb * pu;
                    };
                    aa = aa - z[k, l];
                    if (Math.Abs(aa) > dt[2])
                        dt[2] = Math.Abs(aa);
                    dt[0] = dt[0] + aa * aa;
                    dt[1] = dt[1] + Math.Abs(aa);
                }
            }
        }

        //向图片上添加一根线
        public static byte[] BlackenLine(byte[] array, int stride, int width, int height, int x, int y)
        {
            // Returns a copy with one line painted pure red (blue and green 0, red 255) and leaves
            // the input untouched. A non-negative x paints column x over the full height and takes
            // precedence over y. Otherwise a non-negative y paints row y, and with both negative
            // the copy is unchanged. No bounds are checked, so x must be below width and y below
            // height.
            byte[] pixels = (byte[])array.Clone();


            if (x >= 0)
            {
                int lineIndex = x * 3;
                for (int j = 0; j < height; j++)
                {
                    pixels[lineIndex + 1] = pixels[lineIndex] = 0;
                    pixels[lineIndex + 2] = 255;
                    lineIndex += stride;
                }
            }
            else if (y >= 0)
            {
                int lineIndex = y * stride;
                for (int i = 0; i < width; i++)
                {
                    pixels[lineIndex + 1] = pixels[lineIndex] = 0;
                    pixels[lineIndex + 2] = 255;
                    lineIndex += 3;
                }
            }

            return pixels;
        }

        public static byte[] WhitenCircle(byte[] array, int stride, int width, int height, int x, int y, int radium)
        {
            // Returns a copy in which a filled disc of radius radium around (x, y) is set white,
            // clipped to the image. A pixel counts when its squared distance is at most radium
            // squared, so radius 1 whitens 5 pixels and leaves the diagonal neighbours at distance
            // squared 2.
            byte[] pixels = (byte[])array.Clone();


            int r2 = radium * radium;

            for (int i = -radium; i <= radium; i++)
            {
                for (int j = -radium; j <= radium; j++)
                {
                    int yy = y + i;
                    int xx = x + j;

                    if (yy >= 0 && yy < height && xx >= 0 && xx < width && (j * j + i * i) <= r2)
                    {
                        int iStride = yy * stride + xx * 3;
                        pixels[iStride + 2] = pixels[iStride + 1] = pixels[iStride] = 255;
                    }
                }
            }

            return pixels;
        }

        public static byte[] WhitenOutsideRegion(byte[] array, int stride, int width, int height, System.Drawing.Point left_top, System.Drawing.Point right_bottom)
        {
            // Returns a copy with the margins outside a rectangle set white. Each bound applies
            // only when it is positive and is inclusive: columns at or left of left_top.X, rows at
            // or above left_top.Y, columns at or right of right_bottom.X, and rows at or below
            // right_bottom.Y. With left_top (10, 0) and right_bottom (0, 0), only columns 0 to 10
            // are whitened. bInRect is true for a pixel that is to be whitened.
            byte[] pixels = (byte[])array.Clone();

            for (int j = 0; j < height; j++)
            {
                for (int i = 0; i < width; i++)
                {
                    bool bInRect = false;

                    if (left_top.X > 0 && i <= left_top.X)
                    {
                        bInRect = true;
                    }
                    if (left_top.Y > 0 && j <= left_top.Y)
                    {
                        bInRect = true;
                    }
                    if (right_bottom.X > 0 && i >= right_bottom.X)
                    {
                        bInRect = true;
                    }
                    if (right_bottom.Y > 0 && j >= right_bottom.Y)
                    {
                        bInRect = true;
                    }

                    if (bInRect)
                    {
                        int lineIndex = j * stride + i * 3;
                        pixels[lineIndex + 2] = pixels[lineIndex + 1] = pixels[lineIndex] = 255;
                    }
                }
            }

            return pixels;
        }
    }
}

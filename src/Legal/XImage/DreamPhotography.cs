/*
 * Cleans a 24-bit image by flattening an uneven background to white and stretching darker content
 * toward black. It works on a [x, y] grey copy made by ImageGray, judged block by block. Two
 * passes each estimate a per-block background level from 8×8 blocks, pass the block levels to
 * CurveFitting to get a smooth per-pixel threshold, and remap every pixel against it. Next,
 * ScottedFinding traces regions of remaining non-white pixels downward, and each region is either
 * kept, whitened entirely, or stripped of its faint pixels. ImageArray writes the result back into
 * the caller's stride-padded array. Optionally, strongly coloured pixels are restored from the
 * original.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Legal.Geometry;

namespace Legal.XImage
{
    public static class DreamPhotography
    {
        /// <summary>
        /// A pixel counts as coloured when any two of its channels differ by more than offset. For
        /// example, (200, 160, 150) is coloured because 200 - 150 = 50 &gt; 32.
        /// </summary>
        public static bool IsColorPixel(byte r, byte g, byte b, int offset = 32)
        {
            if (Math.Abs(r - g) > offset)
                return true;
            if (Math.Abs(g - b) > offset)
                return true;
            if (Math.Abs(b - r) > offset)
                return true;
            return false;
        }

        /// <summary>
        /// Replaces img_bytes with a new array of the same stride and size holding the cleaned
        /// image. color = 1 keeps coloured pixels; depth is how far below the fitted threshold a
        /// pixel must be to count as content. The progress bar, when given, is a WinForms control
        /// updated on the calling thread during the sequential phases.
        /// </summary>
        public static void ImagePrepare(ProgressBar bar, ref byte[] img_bytes, int img_stride, int img_width, int img_height, int color = 0, int depth = 16)
        {
            if (bar != null)
            {
                // The budget is two passes of 2 × height each, then height for region cleanup,
                // plus height more for colour restoration.
                bar.Maximum = color == 0 ? img_height * 5 : img_height * 6;
                bar.Value = 0;
            }
            var img_gray_bytes = ImageGray(img_bytes, img_stride, img_width, img_height);
            // Only whole 8-pixel blocks are sampled: a width of 1000 gives 125 columns of blocks,
            // and any leftover edge pixels shorter than a block are not sampled.
            int SquareSize = 8;
            int X_SIZE = img_width / SquareSize;
            var X_AXIS = new double[X_SIZE];
            int Y_SIZE = img_height / SquareSize;
            var Y_AXIS = new double[Y_SIZE];
            var AV1 = new double[X_SIZE, Y_SIZE];
            double average = 0, MIN_WHITE = 0;
            var grids = new Hashtable();
            var offset_bytes = new byte[img_width, img_height];
            // The second pass re-estimates the background from the first pass's remapped image,
            // not from the original grey values.
            for (int loop = 0; loop < 2; loop++)
            {
                int block_y = 0;
                for (int y = 0; (y < img_height) && (block_y < Y_SIZE); block_y++)
                {
                    if (y / SquareSize % 10 == 0 && bar != null)
                    {
                        bar.Value = loop * img_height * 2 + y;
                        bar.Refresh();
                    }
                    if (loop == 0) Y_AXIS[block_y] = y;
                    for (int x = 0, block_x = 0; (x < img_width) && (block_x < X_SIZE); block_x++)
                    {
                        if (loop == 0 && block_y == 0) X_AXIS[block_x] = x;
                        int dX = 0, dY = 0;
                        double MIN = 256;
                        int sdv = 0;
                        double standard_deviation = 0;
                        // Pass r = 0 takes the block mean; pass r = 1 sums squared distances above
                        // that mean only, so the estimate leans toward the bright (background)
                        // pixels of the block.
                        for (int r = 0; r < 2; r++)
                        {
                            sdv = 0;
                            standard_deviation = 0;
                            for (int v = 0; v < SquareSize && (y + v < img_height); v++)
                            {
                                for (int h = 0; h < SquareSize && (x + h < img_width); h++)
                                {
                                    int p = img_gray_bytes[x + h, y + v];
                                    if (r == 0)
                                    {
                                        // Only in the first pass, and only for blocks in the
                                        // central third of the image, the darkest pixel below 128
                                        // is tracked. It feeds the dark-level estimate MIN_WHITE.
                                        if (loop == 0 && x > img_width / 3 && x < img_width * 2 / 3 && y > img_height / 3 && y < img_height * 2 / 3)
                                        {
                                            if (p < MIN && p < 128)
                                            {
                                                dX = x + h;
                                                dY = y + v;
                                                MIN = p;
                                            }
                                        }
                                        standard_deviation += p;
                                        sdv++;
                                    }
                                    if (r == 1)
                                    {
                                        if (p > average)
                                        {
                                            standard_deviation += (p - average) * (p - average);
                                            sdv++;
                                        }
                                    }
                                }
                            }
                            if (r == 0)
                            {
                                // sdv is never zero here because every block has at least one
                                // pixel.
                                average = standard_deviation / sdv;
                            }
                        }
                        if (sdv > 0 && block_x < X_SIZE && block_y < Y_SIZE)
                        {
                            //计算1块的MAD，重点考虑白色像素点，减少美工文字的影响
                            AV1[block_x, block_y] = Math.Sqrt(standard_deviation / sdv) + average;
                        }
                        else
                        {
                            // When no pixel lies above the mean, as in a perfectly flat block, the
                            // block level is just its mean.
                            AV1[block_x, block_y] = average;
                        }
                        if (loop == 0)
                        {
                            // Blocks outside the centre, or without a pixel below 128, leave dX
                            // and dY at 0 and MIN at 256. They all share the key "0,0", which is
                            // counted once. Each other distinct block adds (128 - MIN)².
                            string key = (dX / SquareSize).ToString() + "," + (dY / SquareSize).ToString();
                            if (grids[key] == null)
                            {
                                MIN_WHITE += (128 - MIN) * (128 - MIN);
                                grids.Add(key, 1);
                            }
                        }
                        x += SquareSize;
                    }
                    y += SquareSize;
                }
                // The last sample positions are pushed to the image edges so the fitted surface
                // spans the full width and height.
                X_AXIS[X_SIZE - 1] = img_width;
                Y_AXIS[Y_SIZE - 1] = img_height;
                // MIN_WHITE becomes 128 minus the root mean square of those gaps, then is lowered
                // by 16 when it is above 16. For example, two entries with minima 64 and 96 give
                // squares 4096 and 1024, a mean of 2560, a root of about 50.6, and a result of
                // about 77.4, then 61.4.
                MIN_WHITE /= grids.Count;
                MIN_WHITE = Math.Sqrt(MIN_WHITE);
                MIN_WHITE = 128 - MIN_WHITE;
                if (MIN_WHITE > 16)
                    MIN_WHITE -= 16;
                // The fit orders passed to hpir2 are size / 256, clamped to the range 5–10. For
                // example, a width of 3000 gives 11, which is clamped to 10. hpir2 may change
                // them, and the returned values minus one are used with nbply.
                int jx = img_width / 256;
                jx = jx > 10 ? 10 : jx < 5 ? 5 : jx;
                int jy = img_height / 256;
                jy = jy > 10 ? 10 : jy < 5 ? 5 : jy;
                double[,] poly;
                double[] delta;
                CurveFitting.hpir2(X_AXIS, Y_AXIS, AV1, X_SIZE, Y_SIZE, out poly, ref jx, ref jy, out delta);
                // Rows run in parallel. Each iteration writes only its own row of img_gray_bytes
                // and offset_bytes and only reads poly, jx, jy and MIN_WHITE.
                Parallel.For(0, img_height, y =>
                {
                    for (int x = 0; x < img_width; x++)
                    {
                        var threshold = (int)CurveFitting.nbply(poly, jx - 1, jy - 1, x, y);
                        threshold = threshold > 255 ? 255 : threshold < 0 ? 0 : threshold;
                        if (img_gray_bytes[x, y] < threshold - depth)
                        {
                            // Content is stretched so MIN_WHITE maps to 0 and threshold - depth
                            // maps to 256, then clamped. For example, grey 100, threshold 200,
                            // depth 16 and MIN_WHITE 60 give 256 × 40 / 124 ≈ 82.
                            int dval = (int)(256.0 * (img_gray_bytes[x, y] - MIN_WHITE) / (threshold - depth - MIN_WHITE));
                            dval = dval > 255 ? 255 : dval < 0 ? 0 : dval;
                            if (loop == 1)
                            {
                                // Only the second pass records how far each pixel lies below the
                                // background, before it is stretched; ScottedFinding relies on it.
                                offset_bytes[x, y] = (byte)(threshold - depth - img_gray_bytes[x, y]);
                            }
                            img_gray_bytes[x, y] = (byte)dval;
                        }
                        else
                        {
                            // Anything at or above threshold - depth is treated as background and
                            // becomes pure white, with no offset.
                            img_gray_bytes[x, y] = 255;
                            offset_bytes[x, y] = 0;
                        }
                    }
                });
            }
            // image_scott marks pixels still to visit; pixels already swallowed by a traced region
            // are set to 255 there, while img_gray_bytes receives the output changes.
            var image_scott = (byte[,])img_gray_bytes.Clone();
            for (int y = 0; y < img_height; y++)
            {
                if (y % 50 == 0 && bar != null)
                {
                    bar.Value = 4 * img_height + y;
                    bar.Refresh();
                }

                for (int x = 0; x < img_width; x++)
                {
                    if (image_scott[x, y] != 255)
                    {
                        int dark, dark_dots;
                        var scote_pair = ScottedFinding(image_scott, offset_bytes, img_width, img_height, x, y, out dark, out dark_dots);
                        var scote_area = scote_pair[0];
                        var scote_dots = scote_pair[1];
                        // Deleting the founded nodes, founded nodes are the node in Scott Memory space.
                        if (scote_area.Count > 0)
                        {
                            foreach (var obj in scote_area)
                            {
                                var point = (Point)((DictionaryEntry)obj).Value;
                                image_scott[point.X, point.Y] = 255;
                                // A region whose darkest pixel is not below MIN_WHITE - 16, or
                                // that has no dark pixels at all, is treated as pale noise and
                                // whitened completely.
                                if (dark > MIN_WHITE - 16 || dark_dots < 1)
                                {
                                    img_gray_bytes[point.X, point.Y] = 255;
                                }
                            }
                            // For a region larger than 64 pixels that is mostly dark, such as 60
                            // dark pixels out of 100 (0.6 > 0.5), only its faint pixels are
                            // whitened.
                            var _percent = (double)dark_dots / scote_area.Count;
                            if (scote_area.Count > 64 && scote_dots.Count > 0 && _percent > 0.5)
                            {
                                foreach (var obj in scote_dots)
                                {
                                    var point = (Point)((DictionaryEntry)obj).Value;
                                    img_gray_bytes[point.X, point.Y] = 255;
                                }
                            }
                        }
                    }
                }
            }

            if (color == 1)
            {
                // The original colours are copied before img_bytes is replaced, because img_bytes
                // is about to be overwritten with the grey result.
                var origin_bytes = (byte[])img_bytes.Clone();
                img_bytes = ImageArray(img_gray_bytes, img_stride, img_width, img_height);
                for (int y = 0; y < img_height; y++)
                {
                    if (y % 50 == 0 && bar != null)
                    {
                        bar.Value = 5 * img_height + y;
                        bar.Refresh();
                    }
                    for (int x = 0; x < img_width; x++)
                    {
                        // The byte order is B, G, R, so first, first + 1 and first + 2 hold blue,
                        // green and red.
                        int first = y * img_stride + x * 3;
                        byte B = origin_bytes[first++];
                        byte G = origin_bytes[first++];
                        byte R = origin_bytes[first];
                        if (IsColorPixel(R, G, B))
                        {
                            // A channel leading both others by more than 16 is brightened by 32
                            // and capped at 255. For example, R 200, G 100 and B 90 becomes R 232.
                            if (R > G + 16 && R > B + 16)
                            {
                                R = (byte)(R >= 223 ? 255 : R + 32);
                            }
                            if (G > B + 16 && G > R + 16)
                            {
                                G = (byte)(G >= 223 ? 255 : G + 32);
                            }
                            if (B > R + 16 && B > G + 16)
                            {
                                B = (byte)(B >= 223 ? 255 : B + 32);
                            }
                            // first has moved two bytes past the pixel start, so it is moved back
                            // to write B, G and R in place over the grey value.
                            first -= 2;
                            img_bytes[first++] = B;
                            img_bytes[first++] = G;
                            img_bytes[first] = R;
                        }
                    }
                }
                // This early return skips the final grey-only rewrite, which would discard the
                // restored colours.
                return;
            }
            img_bytes = ImageArray(img_gray_bytes, img_stride, img_width, img_height);
        }

        /// <summary>
        /// Traces the region of non-white pixels starting at (x, y) and returns two tables keyed by
        /// HV: all region pixels, and its faint pixels (offset ≤ 16 or grey ≥ 220). It also reports
        /// the darkest grey value found and the count of dark pixels (offset ≥ 32 or grey &lt; 32).
        /// The region grows only rightward on the start row and downward after it.
        /// </summary>
        private static Hashtable[] ScottedFinding(byte[,] bytes, byte[,] offset, int img_width, int img_height, int x, int y, out int dark_bottom, out int dark_dots)
        {
            //区域内暗的像素点，美工文字，位图
            dark_dots = 0;
            dark_bottom = 255;
            Hashtable area = new Hashtable();
            Hashtable dots = new Hashtable();
            int samples = 0;
            // The seed is the run from x rightward until the first white pixel or the image edge.
            for (int j = x; j < img_width; j++)
            {
                if (bytes[j, y] == 255)
                {
                    break;
                }
                if (offset[j, y] >= 32 || bytes[j, y] < 32)
                {
                    dark_dots++;
                }
                if (bytes[j, y] < dark_bottom)
                {
                    dark_bottom = bytes[j, y];
                }
                area.Add(HV(j, y), new Point(j, y));
                if (offset[j, y] <= 16 || bytes[j, y] >= 220)
                {
                    dots.Add(HV(j, y), new Point(j, y));
                }
                samples++;
            }
            // An empty seed happens only when the start pixel is already white.
            if (samples < 1)
                return new Hashtable[] { area, dots };
            for (int i = y + 1; i < img_height; i++)
            {
                samples = 0;
                for (int j = 0; j < img_width; j++)
                {
                    if (bytes[j, i] != 255)
                    {
                        // A pixel joins when it is non-white and one of the three pixels directly
                        // above it is in the region. At j = 0 the up-left key is negative and
                        // never present.
                        if (((j < img_width - 1 && area[HV(j + 1, i - 1)] != null) || area[HV(j, i - 1)] != null || area[HV(j - 1, i - 1)] != null))
                        {
                            if (offset[j, i] >= 32 || bytes[j, i] < 32)
                            {
                                dark_dots++;
                            }
                            if (bytes[j, i] < dark_bottom)
                            {
                                dark_bottom = bytes[j, i];
                            }
                            area.Add(HV(j, i), new Point(j, i));
                            if (offset[j, i] <= 16 || bytes[j, i] >= 220)
                            {
                                dots.Add(HV(j, i), new Point(j, i));
                            }
                            samples++;
                        }
                    }
                }
                // Tracing stops at the first row that adds at most one pixel.
                if (samples <= 1)
                {
                    break;
                }
            }
            return new Hashtable[] { area, dots };
        }

        /// <summary>
        /// Packs a coordinate into one key, for example (3, 7) becomes 300007. Keys stay distinct
        /// while y is below 100000.
        /// </summary>
        static long HV(int x, int y)
        {
            return x * 100000L + y;
        }

        /// <summary>
        /// Reads pixel (x, y) at y × stride + x × 3 in B, G, R order and stores its luma, clamped
        /// to 0–255, in a [x, y] array.
        /// </summary>
        public static byte[,] ImageGray(byte[] img_bytes, int img_stride, int img_width, int img_height)
        {
            var img_gray_bytes = new byte[img_width, img_height];
            for (int y = 0; y < img_height; y++)
            {
                for (int x = 0; x < img_width; x++)
                {
                    var first = y * img_stride + x * 3;
                    int p = (int)ColorGrade.GrayFloat(img_bytes[first + 2], img_bytes[first + 1], img_bytes[first]);
                    p = p > 255 ? 255 : p < 0 ? 0 : p;
                    img_gray_bytes[x, y] = (byte)p;
                }
            }
            return img_gray_bytes;
        }

        /// <summary>
        /// Writes each grey value into all three channels. The padding bytes at the end of each row
        /// stay zero.
        /// </summary>
        public static byte[] ImageArray(byte[,] img_gray_bytes, int img_stride, int img_width, int img_height)
        {
            var img_bytes = new byte[img_stride * img_height];
            for (int y = 0; y < img_height; y++)
            {
                for (int x = 0; x < img_width; x++)
                {
                    var first = y * img_stride + x * 3;
                    img_bytes[first + 2] = img_bytes[first + 1] = img_bytes[first] = img_gray_bytes[x, y];
                }
            }
            return img_bytes;
        }
    }
}

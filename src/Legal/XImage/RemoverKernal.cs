/*
 * Edits on 24-bit B, G, R pixel arrays laid out with the given stride. Each operation works on a
 * clone and returns it, leaving the input array unchanged.
 */
using System.Drawing;

namespace Legal.XImage
{
    public static class RemoverKernal
    {
        /// <summary>
        /// When x ≥ 0, the whole column x is painted pure red (B = 0, G = 0, R = 255). Otherwise,
        /// when y ≥ 0, the whole row y is painted red. When both are negative, the copy is returned
        /// unchanged.
        /// </summary>
        public static byte[] OperationCross(byte[] array, int stride, int width, int height, int x, int y)
        {
            var arr = (byte[])array.Clone();
            if (x >= 0)
            {
                int first_pixel = x * 3;
                for (int i = 0; i < height; i++)
                {
                    arr[first_pixel] = arr[first_pixel + 1] = 0;
                    arr[first_pixel + 2] = 255;
                    first_pixel += stride;
                }
            }
            else
            if (y >= 0)
            {
                int first_pixel = y * stride;
                for (int i = 0; i < width; i++)
                {
                    arr[first_pixel] = arr[first_pixel + 1] = 0;
                    arr[first_pixel + 2] = 255;
                    first_pixel += 3;
                }
            }
            return arr;
        }

        /// <summary>
        /// Whitens every pixel within radium of (x, y), skipping points off the image. For example,
        /// radium 2 gives rr = 4 and covers the 13 offsets with i² + j² ≤ 4.
        /// </summary>
        public static byte[] OperationEraser(byte[] array, int stride, int width, int height, int x, int y, int radium)
        {
            var arr = (byte[])array.Clone();
            int rr = radium * radium;
            for (int i = -radium; i <= radium; i++)
            {
                for (int j = -radium; j <= radium; j++)
                {
                    int dy = y + i;
                    int dx = x + j;
                    if (dy >= 0 && dy < height && dx >= 0 && dx < width)
                    {
                        if (j * j + i * i <= rr)
                        {
                            int firstpixel = dy * stride + dx * 3;
                            arr[firstpixel + 2] = arr[firstpixel + 1] = arr[firstpixel] = 255;
                        }
                    }
                }
            }
            return arr;
        }
        /// <summary>
        /// Whitens everything outside the rectangle, with each border line itself included in the
        /// wiped part. For example, left_top.X = 10 clears columns 0 through 10.
        /// </summary>
        public static byte[] OperationClip(byte[] array, int stride, int width, int height, Point left_top, Point right_bottom)
        {
            var arr = (byte[])array.Clone();
            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                {
                    bool wipe = false;
                    // A coordinate of 0 or less switches that side off, so a zero left_top leaves
                    // the top-left edges untouched.
                    if (left_top.X > 0 && j <= left_top.X)
                    {
                        wipe = true;
                    }
                    if (left_top.Y > 0 && i <= left_top.Y)
                    {
                        wipe = true;
                    }
                    if (right_bottom.X > 0 && j >= right_bottom.X)
                    {
                        wipe = true;
                    }
                    if (right_bottom.Y > 0 && i >= right_bottom.Y)
                    {
                        wipe = true;
                    }
                    if (wipe)
                    {
                        int firstpixel = i * stride + j * 3;
                        arr[firstpixel + 2] = arr[firstpixel + 1] = arr[firstpixel] = 255;
                    }
                }
            }
            return arr;
        }
    }
}

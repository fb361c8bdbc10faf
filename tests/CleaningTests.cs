/*
 * Runs each page-cleaning and pixel-editing routine next to its counterpart (DreamPhotography
 * beside ImageCleaner, RemoverKernal beside ImageCleaner) on the same synthetic 24bpp input and
 * asserts the same outcome for both. Page builds a shaded test page, and AssertCleaned probes
 * fixed pixels after cleaning. The cleaners work in place through a ref array, so every run starts
 * from a freshly built buffer. The guide-line, eraser and clip helpers instead return a new array,
 * and their tests also prove the input is left unchanged.
 */
using System.Drawing;
using System.Windows.Forms;
using Legal.XImage;
using PelbeRo;
using Xunit;

namespace Legal.XImage.Tests
{
    public class CleaningTests
    {
        const int W = 240, H = 160;

        // A gray page whose background darkens from right to left, with dark strokes, one faint
        // speck and a red mark. Bytes are 24bpp B,G,R.
        static byte[] Page(out int stride)
        {
            // Rounds each row's byte count up to a multiple of four: with W = 240, (720 + 3) / 4 *
            // 4 = 720, so these rows carry no padding.
            stride = (W * 3 + 3) / 4 * 4;
            var bytes = new byte[stride * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // Background rises from 150 at the left edge to about 229 at the right, plus
                    // up to 9 downwards; for example, x = 120, y = 80 gives 150 + 40 + 5 = 195.
                    int g = 150 + 80 * x / W + 10 * y / H;
                    // In each 30-row band, rows 10 to 21 hold a 3-pixel-wide vertical bar every 25
                    // columns, and rows 10 to 12 hold a 12-pixel-wide bar; (26, 40) falls on a
                    // stroke and is set to 30.
                    if ((y % 30 >= 10 && y % 30 < 22 && x % 25 < 3) || (y % 30 >= 10 && y % 30 < 13 && x % 25 < 12))
                        g = 30;
                    // A 3 by 3 speck at x 120 to 122, y 150 to 152 is only 40 levels darker than
                    // its surroundings, so a cleaner must tell it apart from real ink.
                    if (y >= 150 && y < 153 && x >= 120 && x < 123)
                        g -= 40;
                    int i = y * stride + x * 3;
                    bytes[i] = bytes[i + 1] = bytes[i + 2] = (byte)g;
                    // The red mark overwrites the top 8 rows between x 180 and 219 with B = 40, G
                    // = 40, R = 220.
                    if (y < 8 && x >= 180 && x < 220)
                    {
                        bytes[i] = bytes[i + 1] = 40;
                        bytes[i + 2] = 220;
                    }
                }
            return bytes;
        }

        /// <summary>
        /// Background probes must be pure white. The stroke at (26, 40) must stay below 64 in blue
        /// and red. The speck at (121, 151) must be gone. The red pixel at (200, 4) must keep its
        /// colour when color is 1 and turn gray, with all three channels equal, otherwise.
        /// </summary>
        static void AssertCleaned(byte[] bytes, int stride, int color)
        {
            // None of these points lies on a stroke: their y % 30 values are 5, 20, 5 and 0, and
            // only (110, 80) reaches the stroke rows, where x % 25 = 10 misses the 3-pixel bar.
            foreach (var p in new[] { new Point(5, 5), new Point(110, 80), new Point(235, 155), new Point(200, 120) })
                Assert.Equal(255, bytes[p.Y * stride + p.X * 3]);
            int stroke = 40 * stride + 26 * 3;
            Assert.True(bytes[stroke] < 64 && bytes[stroke + 2] < 64);
            Assert.Equal(255, bytes[151 * stride + 121 * 3]);
            int red = 4 * stride + 200 * 3;
            if (color == 1)
                Assert.True(bytes[red + 2] > 200 && bytes[red + 1] < 100 && bytes[red] < 100);
            else
                Assert.True(bytes[red] == bytes[red + 2] && bytes[red + 1] == bytes[red + 2]);
        }

        /// <summary>
        /// Covers both modes. The progress bar's Maximum is expected to be H times 5 in gray mode
        /// and H times 6 in colour mode, and the third run shows that a null bar is accepted.
        /// </summary>
        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void CleanPage_WhitensBackgroundKeepsInkAndDropsSpecks(int color)
        {
            int stride;
            var bar = new ProgressBar();
            var a = Page(out stride);
            DreamPhotography.ImagePrepare(bar, ref a, stride, W, H, color);
            Assert.Equal(H * (color == 0 ? 5 : 6), bar.Maximum);
            AssertCleaned(a, stride, color);

            bar = new ProgressBar();
            var b = Page(out stride);
            ImageCleaner.CleanScan(bar, ref b, stride, W, H, color);
            Assert.Equal(H * (color == 0 ? 5 : 6), bar.Maximum);
            AssertCleaned(b, stride, color);

            var c = Page(out stride);
            DreamPhotography.ImagePrepare(null, ref c, stride, W, H, color);
            AssertCleaned(c, stride, color);
        }

        /// <summary>
        /// Columns 100 to 102 hold a near-black stroke (20), and columns 103 to 107 hold a faint
        /// one (187) on a 220 background. After cleaning, the dark one must be 0 and the faint one
        /// must not be whitened.
        /// </summary>
        [Fact]
        public void CleanPage_KeepsFaintStrokeBesideDarkOne()
        {
            int stride = (W * 3 + 3) / 4 * 4;
            for (int twin = 0; twin < 2; twin++)
            {
                // Rebuilt on each pass because the cleaners overwrite the buffer through ref.
                var bytes = new byte[stride * H];
                for (int y = 0; y < H; y++)
                    for (int x = 0; x < W; x++)
                    {
                        int g = y % 30 >= 10 && y % 30 < 22 && x % 25 < 3 ? 30 : 220;
                        if (y >= 60 && y < 100 && x >= 100 && x < 108)
                            g = x < 103 ? 20 : 187;
                        int i = y * stride + x * 3;
                        bytes[i] = bytes[i + 1] = bytes[i + 2] = (byte)g;
                    }
                if (twin == 0)
                    DreamPhotography.ImagePrepare(null, ref bytes, stride, W, H);
                else
                    ImageCleaner.CleanScan(new ProgressBar(), ref bytes, stride, W, H);
                Assert.Equal(0, bytes[80 * stride + 101 * 3]);
                Assert.True(bytes[80 * stride + 105 * 3] < 255);
            }
        }

        /// <summary>
        /// With scotted set to false, the background at (110, 80) is still whitened, but the speck
        /// at (121, 151) survives below 255.
        /// </summary>
        [Fact]
        public void CleanScan_WithoutScottedKeepsSpecks()
        {
            int stride;
            var b = Page(out stride);
            ImageCleaner.CleanScan(new ProgressBar(), ref b, stride, W, H, scotted: false);
            Assert.Equal(255, b[80 * stride + 110 * 3]);
            Assert.True(b[151 * stride + 121 * 3] < 255);
        }

        /// <summary>
        /// A 2 by 2 image with stride 8: row 0 is (B30, G20, R10) then (200, 200, 200) then two pad
        /// bytes. The gray value is 0.299 R + 0.587 G + 0.114 B = 18.15, which DreamPhotography
        /// reports as 18 and ImageCleaner keeps as a double; index [1, 0] is the second pixel of
        /// row 0.
        /// </summary>
        [Fact]
        public void GrayConversion_AndColourTest()
        {
            int stride = 8;
            var bytes = new byte[] { 30, 20, 10, 200, 200, 200, 0, 0, 1, 2, 3, 4, 5, 6, 0, 0 };
            var g1 = DreamPhotography.ImageGray(bytes, stride, 2, 2);
            var g2 = ImageCleaner.ToGrayMatrix(bytes, stride, 2, 2);
            Assert.Equal(18, g1[0, 0]);
            Assert.Equal(10 * 0.299 + 20 * 0.587 + 30 * 0.114, g2[0, 0], 9);
            Assert.Equal(200, g1[1, 0]);

            var back1 = DreamPhotography.ImageArray(g1, stride, 2, 2);
            // Shows clamping and truncation when writing back: 300 becomes 255, -5 becomes 0, and
            // 17.9 becomes 17, each written to all three channels while the pad bytes stay 0.
            var back2 = ImageCleaner.GrayMatrixToBytes(new double[,] { { 300, -5 }, { 17.9, 0 } }, stride, 2, 2);
            Assert.Equal(new byte[] { 18, 18, 18, 200, 200, 200, 0, 0 }, new[] { back1[0], back1[1], back1[2], back1[3], back1[4], back1[5], back1[6], back1[7] });
            Assert.Equal(new byte[] { 255, 255, 255, 17, 17, 17, 0, 0, 0, 0, 0, 0 }, new[] { back2[0], back2[1], back2[2], back2[3], back2[4], back2[5], back2[8], back2[9], back2[10], back2[11], back2[12], back2[13] });

            // (100, 132, 110) spans 32 levels and is not colour by default, but passing 16 as the
            // fourth argument makes IsColorful accept it.
            Assert.True(DreamPhotography.IsColorPixel(200, 150, 150));
            Assert.True(ImageCleaner.IsColorful(100, 100, 140));
            Assert.False(DreamPhotography.IsColorPixel(100, 132, 110));
            Assert.False(ImageCleaner.IsColorful(100, 132, 110));
            Assert.True(ImageCleaner.IsColorful(100, 132, 110, 16));
        }

        static byte[] Blank(int stride, int height, byte v)
        {
            var b = new byte[stride * height];
            for (int i = 0; i < b.Length; i++) b[i] = v;
            return b;
        }

        /// <summary>
        /// Pure red means B = 0, G = 0, R = 255 at pixel (x, y).
        /// </summary>
        static bool Red(byte[] a, int stride, int x, int y)
        {
            int i = y * stride + x * 3;
            return a[i] == 0 && a[i + 1] == 0 && a[i + 2] == 255;
        }

        /// <summary>
        /// Width 5, height 4, stride 16. Given column 2 and row 1, only the full-height column is
        /// drawn, so the column wins. A column of -1 makes the call draw row 3 across the full
        /// width instead.
        /// </summary>
        [Fact]
        public void GuideLine_ColumnWinsOverRowAndLeavesInputUntouched()
        {
            int stride = 16;
            var src = Blank(stride, 4, 9);
            foreach (var line in new System.Func<byte[], int, int, int, int, int, byte[]>[] { RemoverKernal.OperationCross, ImageCleaner.BlackenLine })
            {
                var col = line(src, stride, 5, 4, 2, 1);
                Assert.True(Red(col, stride, 2, 0) && Red(col, stride, 2, 3));
                Assert.False(Red(col, stride, 1, 1) || Red(col, stride, 3, 1));
                var row = line(src, stride, 5, 4, -1, 3);
                Assert.True(Red(row, stride, 0, 3) && Red(row, stride, 4, 3));
                Assert.False(Red(row, stride, 0, 2));
                Assert.Equal(Blank(stride, 4, 9), src);
            }
        }

        /// <summary>
        /// Whitens a disc of radius 2 around (0, 1) on an 8 by 8 black image. Points at distance 0,
        /// 2, 2 and the square root of 2 turn white, while the root-5 point (1, 3) and the
        /// distance-3 points stay black. The part of the disc past the left edge is skipped.
        /// </summary>
        [Fact]
        public void Eraser_WhitensDiscClippedAtEdge()
        {
            int stride = 24;
            var src = Blank(stride, 8, 0);
            foreach (var erase in new System.Func<byte[], int, int, int, int, int, int, byte[]>[] { RemoverKernal.OperationEraser, ImageCleaner.WhitenCircle })
            {
                var a = erase(src, stride, 8, 8, 0, 1, 2);
                Assert.Equal(255, a[1 * stride]);
                Assert.Equal(255, a[3 * stride]);
                Assert.Equal(255, a[1 * stride + 2 * 3]);
                Assert.Equal(255, a[2 * stride + 1 * 3 + 2]);
                Assert.Equal(0, a[3 * stride + 1 * 3]);
                Assert.Equal(0, a[4 * stride]);
                Assert.Equal(0, a[1 * stride + 3 * 3]);
                Assert.All(src, v => Assert.Equal(0, v));
            }
        }

        /// <summary>
        /// With corners (2, 0) and (5, 6), columns 2 and 5, and row 6 and below, turn white. Row 0
        /// at x = 3 stays black, so a top coordinate of 0 whitens nothing.
        /// </summary>
        [Fact]
        public void Clip_WhitensOutsideCornersAndZeroTurnsSideOff()
        {
            int stride = 24;
            var src = Blank(stride, 8, 0);
            foreach (var clip in new System.Func<byte[], int, int, int, Point, Point, byte[]>[] { RemoverKernal.OperationClip, ImageCleaner.WhitenOutsideRegion })
            {
                var a = clip(src, stride, 8, 8, new Point(2, 0), new Point(5, 6));
                Assert.Equal(255, a[0 * stride + 2 * 3]);
                Assert.Equal(0, a[0 * stride + 3 * 3]);
                Assert.Equal(0, a[5 * stride + 4 * 3]);
                Assert.Equal(255, a[5 * stride + 5 * 3]);
                Assert.Equal(255, a[6 * stride + 3 * 3]);
                Assert.All(src, v => Assert.Equal(0, v));
            }
        }
    }
}

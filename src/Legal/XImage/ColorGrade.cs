/*
 * Classifies a colour by which channel or pair of channels leads the others by more than STEP. It
 * also builds 256-entry colour ramps for each of the seven classes. FindIndex's results 1 to 6
 * line up with the rows of the bar table that BarColors reads.
 */
using System.Drawing;

namespace Legal.XImage
{
    public static class ColorGrade
    {
        public static int LimitMin = 32;
        public static int LimitMax = 224;
        public static int LimitGray = 16;
        public static int STEP = 8;
        /// <summary>
        /// One RGB mask per colour class: row 0 is grey (all channels), rows 1–3 are red, green and
        /// blue alone, and rows 4–6 are red+green, green+blue and blue+red.
        /// </summary>
        private static int[,] bar = new int[,] { { 1, 1, 1 }, { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 }, { 1, 1, 0 }, { 0, 1, 1 }, { 1, 0, 1 } };
        public static byte GrayOf(byte r, byte g, byte b)
        {
            // Uses the luma weights 0.299, 0.587 and 0.114, which sum to 1, so the result stays
            // within 0–255. The cast truncates: (200, 100, 50) gives 124.2, which becomes 124.
            return (byte)(r * 0.299 + g * 0.587 + b * 0.114);
        }

        public static double GrayFloat(byte r, byte g, byte b)
        {
            return r * 0.299 + g * 0.587 + b * 0.114;
        }

        /// <summary>
        /// The tests run in order: single-channel dominance first, then pairs, and the first match
        /// wins. So (200, 190, 50) gives 1, because 192 &gt; 190 and 192 &gt; 50, even though red
        /// and green are both high. Equal channels give -1, and 0 is never returned.
        /// </summary>
        public static int FindIndex(byte r, byte g, byte b)
        {
            if (r - STEP > g && r - STEP > b)
                return 1;
            if (g - STEP > b && g - STEP > r)
                return 2;
            if (b - STEP > r && b - STEP > g)
                return 3;
            if (r - STEP > b && g - STEP > b)
                return 4;
            if (g - STEP > r && b - STEP > r)
                return 5;
            if (b - STEP > g && r - STEP > g)
                return 6;
            return -1;
        }

        /// <summary>
        /// Builds a 256-step ramp for one class by scaling its mask by c. For example,
        /// BarColors(1)[100] is (100, 0, 0) and BarColors(0)[100] is grey (100, 100, 100). The
        /// index is first reduced modulo 7, so 8 selects the same ramp as 1.
        /// </summary>
        public static Color[] BarColors(int index)
        {
            index %= 7;
            var colors = new Color[256];
            for (int c = 0; c < 256; c++)
            {
                colors[c] = Color.FromArgb(bar[index, 0] * c, bar[index, 1] * c, bar[index, 2] * c);
            }
            return colors;
        }
    }
}

/*
 * Accumulates colour statistics per colour class, using the seven classes of ColorGrade.
 * Initialize must run first, because it creates the seven Items entries that AppendGlobal indexes
 * into, and it also builds Matrix. AppendGlobal classifies one pixel and passes a class-specific
 * level and spread to that class's StatisticInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Legal.XImage
{
    public static class StatisticHelper
    {
        /// <summary>
        /// Items[i] belongs to class i, matching the rows of ColorGrade's bar table.
        /// </summary>
        public static List<StatisticInfo> Items = new List<StatisticInfo>();
        public static int GridSize = 128;
        /// <summary>
        /// Holds seven entries per GridSize × GridSize cell of the image.
        /// </summary>
        public static List<StatisticInfo> Matrix = new List<StatisticInfo>();
        /// <summary>
        /// Clears and rebuilds both lists, so any statistics gathered before are discarded.
        /// </summary>
        public static void Initialize(int width, int height)
        {
            Items.Clear();
            for (int i = 0; i < 7; i++)
            {
                Items.Add(new StatisticInfo());
                Items[i].Index = i;
            }
            CreateGrids(width, height);
        }

        private static void CreateGrids(int width, int height)
        {
            // Cells are rounded up so partial edge cells count. For example, 300 × 200 at size 128
            // gives 3 × 2 cells, or 42 entries.
            int xx = (int)Math.Ceiling((double)width / GridSize);
            int yy = (int)Math.Ceiling((double)height / GridSize);
            Matrix.Clear();
            for (int i = 0; i < xx * yy * 7; i++)
            {
                var item = new StatisticInfo();
                item.Index = i;
                Matrix.Add(item);
            }
        }

        /// <summary>
        /// FindIndex never returns 0, so class 0 receives pixels only when all is true. A pixel
        /// with no dominant channel (-1) is ignored unless all is true.
        /// </summary>
        public static void AppendGlobal(bool all, byte r, byte g, byte b)
        {
            int color_index = ColorGrade.FindIndex(r, g, b);
            if (all)
                color_index = 0;
            if (color_index == 0)
            {
                // For grey, the level is the luma and the spread is the largest difference between
                // any two channels.
                Items[0].Append(ColorGrade.GrayOf(r, g, b), (byte)Math.Max(
                    Math.Max(Math.Abs(r - g), Math.Abs(r - b)), Math.Abs(g - b)));
            }
            if (color_index == 1)
            {
                Items[1].Append(r, (byte)Math.Max(Math.Abs(r - g), Math.Abs(r - b)));
            }
            if (color_index == 2)
            {
                Items[2].Append(g, (byte)Math.Max(Math.Abs(g - b), Math.Abs(g - r)));
            }
            if (color_index == 3)
            {
                Items[3].Append(b, (byte)Math.Max(Math.Abs(b - r), Math.Abs(b - g)));
            }
            if (color_index == 4)
            {
                // For the pair classes, the level is the mean of the two leading channels and the
                // spread is how far either of them stands from the third. For example, (200, 180,
                // 40) gives level 190 and spread 160.
                Items[4].Append((byte)((r + g) / 2), (byte)Math.Max(Math.Abs(r - b), Math.Abs(g - b)));
            }
            if (color_index == 5)
            {
                Items[5].Append((byte)((g + b) / 2), (byte)Math.Max(Math.Abs(g - r), Math.Abs(b - r)));
            }
            if (color_index == 6)
            {
                Items[6].Append((byte)((b + r) / 2), (byte)Math.Max(Math.Abs(b - g), Math.Abs(r - g)));
            }
        }
    }
}

/*
 * Covers ColorGrade's colour classes and gray formulas, the shared per-class histograms of
 * StatisticHelper, and the measures of a single StatisticInfo histogram. These measures are peak,
 * offset counts, one-percent bounds, clip level, level ranking, peak finding and plotting.
 * Histogram builds a StatisticInfo from level/count pairs, so each case's numbers can be checked
 * against the assertions by hand.
 */
using System.Drawing;
using Legal.XImage;
using Xunit;

namespace Legal.XImage.Tests
{
    public class StatisticTests
    {
        /// <summary>
        /// levelCounts alternates level and count; each level is appended count times with offset
        /// 0.
        /// </summary>
        static StatisticInfo Histogram(int index, params int[] levelCounts)
        {
            var info = new StatisticInfo { Index = index };
            for (int i = 0; i < levelCounts.Length; i += 2)
                for (int n = 0; n < levelCounts[i + 1]; n++)
                    info.Append((byte)levelCounts[i], 0);
            return info;
        }

        [Fact]
        public void FindIndex_ClassifiesSixColourClassesAndGray()
        {
            // Arguments are R, G, B: 1 means red leads, 2 green, 3 blue, 4 red and green, 5 green
            // and blue, 6 red and blue, and -1 means near-gray. GrayFloat gives 0.299 * 200 +
            // 0.587 * 100 + 0.114 * 100 = 129.9, which GrayOf truncates to 129.
            Assert.Equal(1, ColorGrade.FindIndex(200, 100, 100));
            Assert.Equal(2, ColorGrade.FindIndex(100, 200, 100));
            Assert.Equal(3, ColorGrade.FindIndex(100, 100, 200));
            Assert.Equal(4, ColorGrade.FindIndex(200, 195, 50));
            Assert.Equal(5, ColorGrade.FindIndex(100, 200, 200));
            Assert.Equal(6, ColorGrade.FindIndex(200, 100, 200));
            Assert.Equal(-1, ColorGrade.FindIndex(200, 195, 190));
            Assert.Equal(129, ColorGrade.GrayOf(200, 100, 100));
            Assert.Equal(129.9, ColorGrade.GrayFloat(200, 100, 100), 9);
        }

        [Fact]
        public void Gather_CountsColourClassesAndGrayWhenAllIsSet()
        {
            // StatisticHelper holds static state, so Initialize must run before appending. It
            // creates seven items (gray plus six classes) and a Matrix of 3 * 2 * 7 entries for a
            // 300 by 200 size.
            StatisticHelper.Initialize(300, 200);
            Assert.Equal(7, StatisticHelper.Items.Count);
            Assert.Equal(3 * 2 * 7, StatisticHelper.Matrix.Count);

            // With false, the gray item stays empty even for (120, 120, 120). Only the final call
            // with true records its pixel there, at gray level 129. The red, blue and red-blue
            // classes peak at 200, and green receives nothing.
            StatisticHelper.AppendGlobal(false, 200, 100, 100);
            StatisticHelper.AppendGlobal(false, 100, 100, 200);
            StatisticHelper.AppendGlobal(false, 200, 100, 200);
            StatisticHelper.AppendGlobal(false, 120, 120, 120);
            StatisticHelper.AppendGlobal(true, 200, 100, 100);

            Assert.Equal(129, StatisticHelper.Items[0].MaxIndexOf);
            Assert.Equal(1, StatisticHelper.Items[0].SumOffset);
            Assert.Equal(1, StatisticHelper.Items[0].SumCount);
            Assert.Equal(200, StatisticHelper.Items[1].MaxIndexOf);
            Assert.Equal(200, StatisticHelper.Items[3].MaxIndexOf);
            Assert.Equal(200, StatisticHelper.Items[6].MaxIndexOf);
            Assert.Equal(0, StatisticHelper.Items[2].SumCount);
        }

        [Fact]
        public void Histogram_CountsPeakOffsetsAndOnePercentPoints()
        {
            // Levels 10, 240 and 250 with 50, 60 and 40 samples, plus three at 100, give 153 in
            // total. Of the offsets 16, 17 and 255, two count toward SumOffset and one toward
            // MaxOffset.
            var info = Histogram(0, 10, 50, 240, 60, 250, 40);
            info.Append(100, 16);
            info.Append(100, 17);
            info.Append(100, 255);
            Assert.Equal(153, info.SumCount);
            Assert.Equal(240, info.MaxIndexOf);
            Assert.Equal(60, info.MaxCount);
            Assert.Equal(2, info.SumOffset);
            Assert.Equal(1, info.MaxOffset);
            Assert.Equal(10, info.Left);
            Assert.Equal(250, info.Right);

            // An empty histogram spans 0 to 255 and clips at LimitMin, while 1000 samples all at
            // 200 give a clip level of 199.
            var empty = new StatisticInfo();
            Assert.Equal(0, empty.Left);
            Assert.Equal(255, empty.Right);
            Assert.Equal(ColorGrade.LimitMin, empty.ClipGray);
            Assert.Equal(199, Histogram(0, 200, 1000).ClipGray);
        }

        [Fact]
        public void IsGoodPoint_RanksLevelsAgainstHistogramSpan()
        {
            // Out-of-range 256 and the peak level 10 both give -1. Levels 0, 30 and 20 rank 1, 2
            // and 3.
            var info = Histogram(0, 10, 100, 20, 30, 30, 10);
            Assert.Equal(-1, info.IsGoodPoint(256));
            Assert.Equal(1, info.IsGoodPoint(0));
            Assert.Equal(2, info.IsGoodPoint(30));
            Assert.Equal(3, info.IsGoodPoint(20));
            Assert.Equal(-1, info.IsGoodPoint(10));
        }

        [Fact]
        public void TopPoints_ReportsPeaksAtTheirLevelAndFirstGray()
        {
            // Peaks come back as (level, count), largest count first, and first_gray is 80, 64, 64
            // and 128 across the four cases. Only two of the three candidate peaks are returned,
            // and a histogram of just 10 samples yields no peaks.
            int first_gray;
            var single = Histogram(0, 96, 100).TopPoints(out first_gray);
            Assert.Equal(new[] { new Point(96, 100) }, single);
            Assert.Equal(80, first_gray);

            var twin = Histogram(0, 48, 40, 80, 5, 160, 100).TopPoints(out first_gray);
            Assert.Equal(new[] { new Point(160, 100), new Point(48, 40) }, twin);
            Assert.Equal(64, first_gray);

            var three = Histogram(0, 48, 100, 64, 3, 80, 60, 96, 3, 112, 40).TopPoints(out first_gray);
            Assert.Equal(new[] { new Point(48, 100), new Point(80, 60) }, three);
            Assert.Equal(64, first_gray);

            Assert.Empty(Histogram(0, 96, 10).TopPoints(out first_gray));
            Assert.Equal(128, first_gray);
        }

        [Fact]
        public void Draw_PlotsCurvesWithColourBarOrNullWhenTooSmall()
        {
            // Index 1 draws its bottom colour bar in (200, 0, 0) at (200, 95), and index 7 draws
            // it in (200, 200, 200). A width or height of 11 makes Draw return null.
            var info = Histogram(1, 100, 20, 200, 40);
            var bmp = info.Draw(300, 100);
            Assert.Equal(new Size(300, 100), bmp.Size);
            Assert.Equal(Color.FromArgb(200, 0, 0).ToArgb(), bmp.GetPixel(200, 95).ToArgb());
            Assert.Equal(Color.FromArgb(200, 200, 200).ToArgb(), Histogram(7).Draw(300, 100).GetPixel(200, 95).ToArgb());
            Assert.Equal(Color.FromArgb(0, 0, 90).ToArgb(), ColorGrade.BarColors(10)[90].ToArgb());
            Assert.Null(info.Draw(11, 100));
            Assert.Null(info.Draw(100, 11));
        }
    }
}

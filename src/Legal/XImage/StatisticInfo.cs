/*
 * Builds a 256-level gray histogram, plus a second histogram of the f values above 16, from
 * repeated Append calls. It then derives cut levels and peaks from these counts and draws them as
 * a chart bitmap. Every property recomputes from the two private arrays on each read. Nothing
 * clears the arrays after construction, so results reflect all Append calls so far. Width and
 * Height feed only the size tests in ClipGray and TopPoints and the label. Index picks the chart
 * mode, and ClipGray and Draw also rely on ColorGrade's limits and bar colors.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace Legal.XImage
{
    public class StatisticInfo
    {
        /// <summary>
        /// Index % 7 picks the drawing mode and bar colors in Draw, and Index / 7 is printed in its
        /// label.
        /// </summary>
        public int Index = 0;
        public int ClipGrayValue = 0;

        /// <summary>
        /// Nothing here derives these from the appended data; they are read as the cell's pixel
        /// area.
        /// </summary>
        public int Width = StatisticHelper.GridSize;
        public int Height = StatisticHelper.GridSize;

        /// <summary>
        /// Count[v] tallies gray value v from Append. Offset[f] tallies only calls whose f exceeded
        /// 16, so Offset[0..16] stay zero.
        /// </summary>
        private int [] Count = new int[256];
        private int [] Offset = new int[256];

        //构造函数
        public StatisticInfo()
        {
            Initialize();
        }

        //数据清零
        private void Initialize()
        {
            for (int i = 0; i < 256; i++)
            {
                Count[i] = 0;
                Offset[i] = 0;
            }
        }

        //数组的最大值
        private int MaxOf(int[] array)
        {
            // Starting at 0 makes an all-zero array yield 0, which the plotting methods test
            // before dividing by the maximum.
            int max = 0;


            for (int i = 0; i < 256; i++)
            {
                if (array[i] > max)
                    max = array[i];
            }

            return max;
        }

        //直方图中最大值所在的位置
        public int MaxIndexOf
        {
            get
            {
                // Only a strictly larger count replaces the current one, so ties keep the lowest
                // level, and an empty histogram returns 0.
                int index = 0;
                int max = 0;
                for (int i = 0; i < 256; i++)
                {
                    if (Count[i] > max)
                    {
                        max = Count[i];
                        index = i;
                    }
                }
                return index;
            }
        }
        

        //数组的最小值
        private int MinOf(int[] array)
        {
           
            int min = int.MaxValue;
            for (int i = 0; i < 256; i++)
            {
                if (array[i] < min)
                    min = array[i];
            }
            return min;
        }

        //直方图中的最大值
        public int MaxCount
        {
            get
            {
                int max = MaxOf(Count);
                return max;
            }
        }

        //直方图中灰度量的总和
        public int SumCount
        {
            get
            {

                int sum = 0;
                for (int i = 0; i < 256; i++)
                {
                    sum += Count[i];
                }
                return sum;
            }
        }
        public int MaxOffset
        {
            get
            {
                int offset = MaxOf(Offset);
                return offset;
            }
        }

        /// <summary>
        /// 补充像素偏差的总和
        /// </summary>
        public int SumOffset
        {
            get
            {
                int sum = 0;
                for (int i = 0; i <= 255; i++)
                {
                    sum += Offset[i];
                }
                return sum;
            }
        }
        /// <summary>
        ///添加新的灰度量和偏差值 
        /// </summary>
        /// <param name="v">value灰度值</param>
        /// <param name="f">反转值</param>
        public void Append(byte v, byte f)
        {
            Count[v]++;//对灰度色相应的灰度等级加一
            if (f > 16)//如果色相偏差大于16，则对响应的灰度等级加一
            {
                Offset[f]++;
            }
        }
        /// <summary>
        /// 0-128
        /// </summary>
        public byte Left
        {
            get
            {
                    //灰度值求和
                int sum = SumCount;
                int sum0 = 0;
                for (int i = 0; i <= 127; i++)
                {
                    sum0 += Count[i];
                    // Returns the first level from 0 where the running count exceeds 1% of all
                    // pixels, and 0 when no level below 128 qualifies.
                    if (sum0 > sum * 0.01)
                    {
                        return (byte)i;
                    }
                }
                return 0;
            }
        }
        public byte Right
        {
            get
            {
                   //灰度值求和
                int sum = SumCount;
                int sum0 = 0;
                // Mirrors Left from the top but stops at 129 and falls back to 255. Example: with
                // a total of 10000, counts of 60 at 255 and 50 at 254 reach 110 > 100, so 254 is
                // returned.
                for (int i = 255; i > 128; i--)
                {
                    sum0 += Count[i];
                    if (sum0 > sum * 0.01)
                    {
                        return (byte)i;
                    }
                }
                return 255;
    }
        }

        public int ClipGray
        {
            get
            {
                //最大灰度值
                int maxCount = 0;
                // The peak scan runs downward with a strict comparison, so among equal counts the
                // highest level inside the limits wins.
                int maxIndex = ColorGrade.LimitMax;

                //最大灰度量值，范围
                double total0 = 1;

                for (int i = ColorGrade.LimitMax; i >= ColorGrade.LimitMin; i--)
                {
                    //加1防止除零
                    total0 += Count[i];
                    if (Count[i] > maxCount)
                    {
                        maxCount = Count[i];
                        maxIndex = i;
                    }
                }

                //只要是占优势，就有可能是白装
                double total1 = 0;
                // Adds the unbroken run of levels just above the peak whose counts stay at or
                // above maxCount/20. This lets a bright shoulder count toward the peak's share.
                for (int i = maxIndex+1; i < ColorGrade.LimitMax; i++)
                {
                    if (Count[i]< maxCount/20)
                    {
                        break;
                    }
                    total1 += Count[i];
                }

                //当前灰度的统计量与之前的灰度量的总和占80%以上，再判断后面的灰度量可以当做白装
                for (int i = maxIndex; i >= ColorGrade.LimitMin; i--)
                {
                    total1 += Count[i];
                    // Example: with maxCount 1000 the cutoff is 50, and with total0 2001 the
                    // result is the first level below the peak whose count is under 50 once total1
                    // reaches 1601. When maxCount is under 20 the integer cutoff is 0, so this
                    // test never passes.
                    if (((total1 / total0) >= 0.8) && (Count[i] < (maxCount / 20)))
                    {
                        return i;
                    }
                }

                //灰度量的最大值：全图的10%
                if (total1 / (Width * Height) < .1)
                {
                    // At this point total1 holds the shoulder plus every level from the peak down
                    // to LimitMin.
                    return ColorGrade.LimitMin;
                }

                //如果黑度部分大于5%，可以当做是黑底
                double total2 = 0.0;
                // Failing both tests, the result is the negated level where the running count from
                // LimitMin first reaches a twentieth of all samples. That negative value marks the
                // dark-background case, and 0 is returned if it never happens.
                for (int i = ColorGrade.LimitMin; i < ColorGrade.LimitMax; i++)
                {
                    total2 += Count[i];
                    if (total2 >= SumCount / 20)
                    {
                        return 0 - i;
                    }
                }

                return 0;
            }
        }

        public int IsGoodPoint(int x)
        {
            if (x < 0 || x > 255)
            {
                return -1;
            }

            // Grades x within the range r = max - min using integer math: under min+r/20 gives 1,
            // under min+2r/10 gives 2, under min+4r/10 gives 3, and anything else gives -1.
            // Example: min 0 and max 1000 map 49 to 1, 150 to 2, 300 to 3 and 400 to -1.
            int minCount = MinOf(Count);
            int maxCount = MaxOf(Count);

            if (Count[x] < minCount + (maxCount - minCount) / 20)
            {
                return 1;
            }

            if (Count[x] > minCount + (maxCount - minCount) * 4 / 10)
            {
                return -1;
            }

            if (Count[x] < minCount + (maxCount - minCount) * 2 / 10)
            {
                return 2;
            }

            if (Count[x] < minCount + (maxCount - minCount) * 4 / 10)
            {
                return 3;
            }
            return -1;
        }

        //直方图的点
        private Point[] PointsCount(int height)
        {
            Point[] points = new Point[256];

            int maxCount = MaxOf(Count);
            for (int i = 0; i < 256; i++)
            {
                 // This maps counts into the band above the 10-pixel color bar. With height 100,
                 // the maximum count lands at y 1 and a zero count at y 89, while an all-zero
                 // histogram draws flat at 88.
                 int y = (maxCount == 0) ? height - 12 : height - 12 - (height - 12) * Count[i] / maxCount + 1;
                 points[i] = new Point(i + 1, y);
            }
            return points;
        }
        //top数据的点
        public List<Point> TopPoints(out int first_gray)
        {
            int segLength = 16;
            // Slots 1..17 hold the sums of 16-level windows centred on 0, 16, …, 256, clipped to
            // 0..255. The zero in each end slot lets the first and last windows still be tested as
            // peaks.
            int [] points = new int[256 / segLength +3];
            

            points[0] = 0;
            for (int i = 0; i <= 256 / segLength; i++)
            {
                int total = 0;
                for (int j = 0; j < segLength; j++)
                {
                    int pos = i * segLength + j - segLength / 2;
                    if (pos >= 0 && pos <= 255)
                    {
                        total += Count[pos];
                    }
                }

                points[i+1] = total;
            }
            points[points.Length - 1] = 0;

            List<Point> data = new List<Point>();
            for (int i = 1; i < points.Length - 1; i++)
            {
                if (points[i - 1] < points[i] && points[i] > points[i + 1])
                {
                    // Slot i holds window i-1, so X is that window's centre level and Y its sum.
                    Point p = new Point((i - 1) * segLength, points[i]);
                    data.Add(p);
                }
            }
            // Sorts by descending window sum, so the highest qualifying peaks come first.
            data.Sort((a, b) => { return b.Y - a.Y; });

            List<Point> newData = new List<Point>();
            for (int i = 0; (i < data.Count) && (newData.Count < 2); i++)
            {
                Point p = data[i];
                // SegmentSum covers the same 16 levels, so amount equals p.Y. A peak must reach
                // both Width*Height/512 and 16, for example 32 for a 128x128 cell.
                int amount = SegmentSum(p.X);

                //这个频段的统计量达到全图的0.2%
                if (amount >= Width * Height / 512 && amount >= 16)
                    newData.Add(data[i]);
            }

            first_gray = 128;
            if (newData.Count > 0)
            {
                List<Point> valleys = new List<Point>();
                // The end slots are zero and counts are never negative, so only interior windows
                // can qualify as valleys.
                for (int i = 1; i < points.Length - 1; i++)
                {
                    if (points[i - 1] > points[i] && points[i] < points[i + 1])
                    {
                        Point p = new Point((i - 1) * segLength, points[i]);
                        valleys.Add(p);
                    }
                }
                // The valley nearest the highest peak comes first.
                valleys.Sort((a, b) =>
                {
                    return Math.Abs(a.X - newData[0].X) - Math.Abs(b.X - newData[0].X);
                });

                if (valleys.Count > 0)
                {
                    first_gray = valleys[0].X;
                }
                else
                {
                    // With no valley, the result is one window below the strongest peak, which
                    // gives -16 for a peak at level 0.
                    first_gray = newData[0].X - segLength;
                }
            }
            return newData;
        }
        //以index为中心的16个灰度量之和
        private int SegmentSum(int index)
        {
            int sum = 0;
            for (int i = index - 8; i < index + 8; i++)
            {
                if (i >= 0 && i <= 255)
                {
                    sum += Count[i];
                }
            }
            return sum;
        }

        //大范围统计量的点
        private Point[] PointsBigCount(int height)
        {
            int dcount = 16;
            Point[] points = new Point[256 / dcount + 1];

            int maxCount = MaxOf(Count);
            for (int i = 0; i <= 256 / dcount; i++)
            {
                int count = 0;
                for (int k = 0; k < dcount; k++)
                {
                    int x = i * dcount + k - dcount / 2;
                    if (x >= 0 && x <= 255)
                    {
                        count += Count[x];
                    }
                }

                // Dividing by 16 turns the window sum into a per-level average, so it shares the
                // per-level maxCount scale with PointsCount.
                count /= dcount;
                int y = (maxCount == 0) ? height - 12 : height - 12 - (height - 12) * count / maxCount + 1;

                points[i] = new Point(i * dcount + 1, y);
            }
            return points;
        }

        //补色偏差的点
        private Point[] PointsOffset(int height)
        {
            // Scaled to its own maximum, so its height is relative only to other offset bins.
            int maxOffset = MaxOf(Offset);
            Point[] points = new Point[256];

            for (int i = 0; i < 256; i++)
            {
                int y = (maxOffset == 0) ? height - 12 : height - 12 - (height - 12) * Offset[i] / maxOffset + 1;
                points[i] = new Point(i + 1, y);
            }
            return points;
        }
        public Bitmap Draw(int width, int height)
        {
            // Callers must handle a null result when either dimension is under 12.
            if (width < 12 || height < 12)
            {
                return null;
            }

            Bitmap bmp = new Bitmap(width, height);
            Graphics g = Graphics.FromImage(bmp);

            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = SmoothingMode.HighQuality;
            
            //填充一片空白区域
            g.FillRectangle(new SolidBrush(Color.White), new Rectangle(0, 0, width, height));
            //边框
            g.DrawRectangle(new Pen(Color.Black, 1), new Rectangle(0, 0, width - 1, height - 1));

            // Mode 0 overlays the smoothed red curve on the per-level black curve, while modes 1
            // to 6 overlay the gray offset curve instead.
            if (0 == (Index % 7))
            {
                //灰度量点
                g.DrawLines(new Pen(Color.Black, 1), PointsCount(height));
                //大范围统计量点
                g.DrawLines(new Pen(Color.Red, 1), PointsBigCount(height));
            }
            //灰度偏差
            if (0 < (Index % 7))
            {
                //灰度量点
                g.DrawLines(new Pen(Color.Black, 1), PointsCount(height));

                //补色偏差值点
                g.DrawLines(new Pen(Color.Gray, 1), PointsOffset(height));
            }

            //底部标尺
            Color[] colors = ColorGrade.BarColors(Index % 7);
            // One vertical line per level at x 0..255 fills the bottom 10 rows.
            for (int i = 0; i < 256; i++)
            {
                g.DrawLine(new Pen(colors[i], 1), new Point(i, height - 10), new Point(i, height - 1));
            }

            //文字说明
            Font f = new Font("Arial", 11);
            int max = MaxOf(Count);
            // The second label reuses this label's x offset, so both lines start at the same left
            // edge.
            SizeF size = g.MeasureString((Index / 7) + ":" + max.ToString() + "/" + SumCount.ToString(), f);

            g.DrawString((Index / 7).ToString() + ":" + max.ToString() + "/" + SumCount.ToString(), f, new SolidBrush(Color.Black), new PointF(width / 2 - size.Width / 2, 6));
            g.DrawString(Width.ToString() + "x" + Height.ToString(), f, new SolidBrush(Color.Black), new PointF(width / 2 - size.Width / 2, 26));

            return bmp;
        }
    }
}

/*
 * Finds a crop rectangle for an image buffer. It reduces the image to a grid of square blocks,
 * labels connected groups of blocks whose pixels fall inside a value window, and trims the
 * heaviest group row by row. CreateRegions fills _marks, _markWeights and _markSize, and sets
 * _markNum; Trim reads these fields only after CreateRegions returns true. Trim takes each block
 * row's span of that component, smooths short spikes with CutPeaks, and splits the rows into
 * sectors where the span stops shrinking and starts growing. It then grows the bounds from the
 * heaviest sector and refines the top and bottom edges. All bounds stay in blocks until the final
 * Rect multiplies them by _markSize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DCMTK.NET;
using Radiology.Utils;

namespace ObnoRa.Source
{
    public class TrimProcessor
    {
        /// <summary>
        /// Inclusive span of block indices in one row or column. Size is End minus Start, so a
        /// one-block span has Size 0.
        /// </summary>
        public class SizeInfo
        {
            public int Start;
            public int End;
            public int Size { get { return End - Start; } }
        }
        /// <summary>
        /// A run of block rows from Begin to End inclusive. Weight is the sum of the rows' span
        /// sizes, and Max and Min are the widest and narrowest spans seen.
        /// </summary>
        private class SectorInfo
        {
            public int Begin;
            public int End;
            public int Weight;
            public int Max;
            public int Min;

            /// <summary>
            /// Fill ratio of the sector against its row count times width. For example, Begin 4,
            /// End 7, Weight 60 and width 20 give 60 / (4 * 20) = 0.75.
            /// </summary>
            public double WeightRatio(int width)
            {
                return Weight / ((double)(End - Begin + 1) * width);
            }
        }

        /// <summary>
        /// Union-find parent table. Slot 0 holds the number of labels issued so far; every other
        /// slot points to its parent, and a root points to itself.
        /// </summary>
        private ushort[] _labels;
        /// <summary>
        /// Fraction of a block's pixels that must fall inside the value window for the block to be
        /// marked.
        /// </summary>
        private const double minWhitePixCount = 0.03;

        /// <summary>
        /// Finds the root of x's set, then points every label on the path from x straight at that
        /// root so later lookups are short.
        /// </summary>
        private ushort Find(ushort x)
        {
            var y = x;
            while (_labels[y] != y)
                y = _labels[y];
            while (_labels[x] != x)
            {
                var z = _labels[x];
                _labels[x] = y;
                x = z;
            }
            return y;
        }

        /// <summary>
        /// Hangs x's root under y's root and returns that root, which becomes the label of the
        /// block that joined the two sets.
        /// </summary>
        private ushort Union(ushort x, ushort y)
        {
            return _labels[Find(x)] = Find(y);
        }

        /// <summary>
        /// Issues the next label by bumping the counter in slot 0. Once the table is full it
        /// returns 0, which allows at most 65534 labels in a table of ushort.MaxValue slots;
        /// CreateRegions treats 0 as failure.
        /// </summary>
        private ushort MakeSet()
        {
            ++_labels[0];
            if (_labels[0] >= _labels.Length)
                return 0;
            _labels[_labels[0]] = _labels[0];
            return _labels[0];
        }

        /// <summary>
        /// Bytes per row of an 8-bit or 24-bit image padded to a multiple of 4 bytes. For example,
        /// width 10 in colour gives (240 + 31) &amp; ~31 = 256 bits, which is 32 bytes.
        /// </summary>
        private int GetStride(int width, bool isColor)
        {
            return ((width * (isColor ? 24 : 8) + 31) & ~31) >> 3;
        }

        /// <summary>
        /// Component label per block, 0 for unmarked blocks, indexed [column, row] in block units.
        /// </summary>
        private ushort[,] _marks;
        /// <summary>
        /// Percentage, 0 to 100, of a marked block's pixels that fall inside the value window.
        /// </summary>
        private ushort[,] _markWeights;
        /// <summary>
        /// Label, after renumbering, of the component that Trim crops to.
        /// </summary>
        private int _markNum;
        private int _markWidth;
        private int _markHeight;
        /// <summary>
        /// Side of a square block in pixels, kept between 2 and 10.
        /// </summary>
        private int _markSize;

        /// <summary>
        /// Flattens short spikes in span starts, then in span ends, over sizes[start..end], and
        /// resets boundB and boundE to the smallest start and largest end in that range. A spike
        /// opens on a jump larger than 30% of the current bound width. It closes on a second jump
        /// within 5% of the range length, and the rows in between take the value after it. For
        /// example, over rows 0 to 100 with bounds 0 to 80, starts of 10 that jump to 50 at rows 10
        /// and 11 and back to 10 at row 12 all become 10.
        /// </summary>
        private void CutPeaks(SizeInfo[] sizes, int start, int end, ref int boundB, ref int boundE)
        {
            int i = start + 1;
            int pikThreshold = (int)((end - start) * 0.05);
            double pikJump = (int)(0.3 * (boundE - boundB));
            // pikStart begins at the first row rather than -1. So a jump within the first
            // pikThreshold rows flattens every row before it to the value after the jump.
            int pikStart = start;
            for (; i <= end; ++i)
            {
                if (((sizes[i].Start > sizes[i - 1].Start ? 1 : -1) * (sizes[i].Start - sizes[i - 1].Start)) > pikJump)
                {
                    if (pikStart < 0)
                    {
                        pikStart = i;
                    }
                    else if ((i - pikStart) < pikThreshold)
                    {
                        for (; pikStart < i; ++pikStart)
                        {
                            sizes[pikStart].Start = sizes[i].Start;
                        }
                        pikStart = -1;
                    }
                }
                else if (pikStart >= 0 && (i - pikStart) > pikThreshold)
                {
                    pikStart = -1;
                }
            }
            // A short spike still open at the end of the range is filled with the value just
            // before it. A pikStart of 0 is not filled, because there is no row before it.
            if (pikStart > 0 && (i - pikStart) < pikThreshold)
            {
                int z = sizes[pikStart - 1].Start;
                for (; pikStart < i; ++pikStart)
                {
                    sizes[pikStart].Start = z;
                }
                pikStart = -1;
            }


            // The same pass over the end positions.
            i = start + 1;
            pikStart = start;
            for (; i <= end; ++i)
            {
                if (((sizes[i].End > sizes[i - 1].End ? 1 : -1) * (sizes[i].End - sizes[i - 1].End)) > pikJump)
                {
                    if (pikStart < 0)
                    {
                        pikStart = i;
                    }
                    else if ((i - pikStart) < pikThreshold)
                    {
                        for (; pikStart < i; ++pikStart)
                        {
                            sizes[pikStart].End = sizes[i].End;
                        }
                        pikStart = -1;
                    }
                }
                else if (pikStart >= 0 && (i - pikStart) > pikThreshold)
                {
                    pikStart = -1;
                }
            }

            if (pikStart > 0 && (i - pikStart) < pikThreshold)
            {
                int z = sizes[pikStart - 1].End;
                for (; pikStart < i; ++pikStart)
                {
                    sizes[pikStart].End = z;
                }
                pikStart = -1;
            }

            // boundB starts at the old boundE so that any span start in range can lower it, and
            // boundE restarts at 0 to collect the maximum.
            boundB = boundE;
            boundE = 0;
            i = start;
            for (; i <= end; ++i)
            {
                if (boundB > sizes[i].Start)
                    boundB = sizes[i].Start;
                if (boundE < sizes[i].End)
                    boundE = sizes[i].End;
            }
        }

        /// <summary>
        /// Builds the block grid, labels its connected components and picks the heaviest one as
        /// _markNum. It returns true when Trim should go on to crop. It returns false with rect set
        /// to the whole image when labels run out or there are many small scattered components. It
        /// also returns false with rect set to the bounding box of the large components when there
        /// are several of them or one fills over 80% of the grid.
        /// </summary>
        private unsafe bool CreateRegions(IntPtr pixels,
                                       int pixelWidth, int pixelHeight, DcmInterInfo pixelInfo, out Rect rect)
        {
            rect = new Rect(0, 0, pixelWidth, pixelHeight);
            // Uses one block per hundredth of the shorter side, clamped to 2 to 10 pixels; for
            // example, a 1500 x 800 image gives min(15, 8) = 8. The +1 below leaves room for a
            // partial last block.
            _markSize = Math.Min(pixelWidth / 100, pixelHeight / 100);
            if (_markSize < 2)
                _markSize = 2;
            else if (_markSize > 10)
                _markSize = 10;
            _markWidth = pixelWidth / _markSize + 1;
            _markHeight = pixelHeight / _markSize + 1;
            _marks = new ushort[_markWidth, _markHeight];
            _markWeights = new ushort[_markWidth, _markHeight];
            int thr = 0;
            _labels = new ushort[ushort.MaxValue];
            unsafe
            {
                byte* ptr = (byte*)pixels.ToPointer();
                for (int x = 0; x < pixelWidth; x += _markSize)
                {
                    // Edge blocks shrink to the pixels left, so wSize and hSize may be smaller
                    // than _markSize.
                    int wSize = (x + _markSize < pixelWidth ? _markSize : (pixelWidth - x));
                    for (int y = 0; y < pixelHeight; y += _markSize)
                    {
                        int hSize = (y + _markSize < pixelHeight ? _markSize : (pixelHeight - y));
                        thr = 0;
                        int cnt = 0;
                        for (int xx = x; xx < x + wSize; ++xx)
                        {
                            for (int yy = y; yy < y + hSize; ++yy)
                            {
                                cnt++;
                                int value = 0;
                                // Pixels are read row-major with no row padding. 2-byte samples
                                // are little-endian, and a negative AbsMinimum makes samples
                                // signed. Other sample sizes leave value at 0.
                                if (pixelInfo.BytesPerPixel == 1)
                                {
                                    int index = yy * pixelWidth + xx;
                                    if (pixelInfo.AbsMinimum < 0)
                                    {
                                        value = (sbyte)ptr[index];
                                    }
                                    else
                                    {
                                        value = ptr[index];
                                    }
                                }
                                else if (pixelInfo.BytesPerPixel == 2)
                                {
                                    int index = (yy * pixelWidth + xx) * 2;
                                    if (pixelInfo.AbsMinimum < 0)
                                    {
                                        value = (short)(ptr[index] + (ptr[index + 1] << 8));
                                    }
                                    else
                                    {
                                        value = (ushort)(ptr[index] + (ptr[index + 1] << 8));
                                    }
                                }
                                // Only values strictly between MinValue and MaxValue count.
                                if (value > pixelInfo.MinValue && value < pixelInfo.MaxValue)
                                {
                                    thr++;
                                }
                            }
                        }
                        // A block is marked when more than 3% of its pixels count. For example, an
                        // 8 x 8 block needs at least 2 of its 64 pixels, since 64 * 0.03 = 1.92.
                        if (thr > cnt * minWhitePixCount)
                        {
                            int i = x / _markSize;
                            int j = y / _markSize;
                            _markWeights[i, j] = (ushort)(100 * thr / (wSize * hSize));
                            // a is the block above in the same column and b is the block in the
                            // previous column; columns form the outer loop, so both are already
                            // labelled. Diagonal neighbours stand in when a direct neighbour is
                            // unmarked.
                            ushort a = (j > 0 ? _marks[i, j - 1] : (ushort)0);
                            ushort b = (i > 0 ? _marks[i - 1, j] : (ushort)0);
                            if (j > 0)
                            {
                                if (b == 0 && i > 0)
                                {
                                    b = _marks[i - 1, j - 1];
                                }
                                if (a == 0 && i < _markWidth - 1)
                                {
                                    a = _marks[i + 1, j - 1];
                                }
                            }

                            // A block with no labelled neighbour gets a new label, one with a
                            // single labelled neighbour copies it, and one with two labelled
                            // neighbours joins their sets.
                            if (a == 0 && b == 0)
                            {
                                ushort c = MakeSet();
                                if (c == 0)
                                    return false;
                                _marks[i, j] = c;
                            }
                            else if (a == 0 && b > 0)
                            {
                                _marks[i, j] = b;
                            }
                            else if (a > 0 && b == 0)
                            {
                                _marks[i, j] = a;
                            }
                            else
                            {
                                _marks[i, j] = Union(a, b);
                            }
                        }
                    }
                }
            }

            // Renumbers every set root to consecutive labels 1..n in scan order, with old[0]
            // counting them, and rewrites _marks to the new labels so they can index sumLabels.
            var old = new ushort[_labels[0] + 1];
            for (int i = 0; i < _markWidth; ++i)
            {
                for (int j = 0; j < _markHeight; ++j)
                {
                    if (_marks[i, j] > 0)
                    {
                        ushort lab = Find(_marks[i, j]);
                        if (old[lab] == 0)
                        {
                            ++old[0];
                            old[lab] = old[0];
                        }
                        _marks[i, j] = old[lab];
                    }
                }
            }
            if (old[0] < 1)
            {
                return true;
            }

            // Sums the percentage weights per label and divides by 100, giving roughly the number
            // of fully filled blocks. For example, three blocks at 100, 50 and 50 give 2.
            int[] sumLabels = new int[old[0]];
            for (int j = 0; j < _markHeight; ++j)
            {
                for (int i = 0; i < _markWidth; ++i)
                {
                    if (_marks[i, j] > 0)
                    {
                        sumLabels[_marks[i, j] - 1] += _markWeights[i, j];
                    }
                }
            }
            for (int i = 0; i < sumLabels.Length; ++i)
            {
                sumLabels[i] = (int)(sumLabels[i] / 100.0);
            }

            // Tracks the heaviest label in _markNum and collects in maxs each label heavier than
            // 30% of all grid blocks.
            int maxWeight = sumLabels[0];
            _markNum = 1;
            List<int> maxs = new List<int>();
            for (int i = 0; i < sumLabels.Length; ++i)
            {
                if (sumLabels[i] > _markWidth * _markHeight * 0.3)
                {
                    maxs.Add(i + 1);
                }
                if (i > 0 && maxWeight < sumLabels[i])
                {
                    maxWeight = sumLabels[i];
                    _markNum = i + 1;
                }
            }

            // If the heaviest label is under 5% of the grid and more than five labels exceed a
            // tenth of its weight, the image counts as no image. The whole-image rect is then
            // returned.
            if (maxWeight < _markWidth * _markHeight * 0.05 && sumLabels.Count(t => (double)t / maxWeight > 0.1) > 5)
            {
                //no image!
                return false;
            }
            // When no label is large on its own but the heaviest exceeds 20% of the grid, every
            // label within 90% of the heaviest is treated as large.
            if (maxs.Count == 0 && maxWeight > _markWidth * _markHeight * 0.2)
            {
                for (int i = 0; i < sumLabels.Length; ++i)
                {
                    if ((double)sumLabels[i] / maxWeight > 0.9)
                    {
                        maxs.Add(i + 1);
                    }
                }
            }

            // Several large labels, or one covering over 80% of the grid, are cropped to their
            // joint bounding box without row-by-row trimming. The last two Rect arguments are
            // computed as the far edges in pixels, capped at the image size.
            if (maxs.Count > 1 || maxWeight > _markWidth * _markHeight * 0.8)
            {
                int left = _markWidth;
                int right = 0;
                int top = _markHeight;
                int bottom = 0;
                for (int y = 0; y < _markHeight; ++y)
                {
                    for (int x = 0; x < _markWidth; ++x)
                    {
                        if (maxs.Contains(_marks[x, y]))
                        {
                            if (left > x)
                                left = x;
                            else if (right < x)
                                right = x;
                            if (top > y)
                                top = y;
                            else if (bottom < y)
                                bottom = y;
                        }
                    }
                }

                rect = new Rect(left * _markSize, top * _markSize,
                    Math.Min(pixelWidth, (right + 1) * _markSize), Math.Min(pixelHeight, (bottom + 1) * _markSize));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the crop rectangle in pixels and sets trimmed only when the row-by-row trimming
        /// runs to the end. When CreateRegions returns false, its rect is returned as is with
        /// trimmed false.
        /// </summary>
        public Rect Trim(IntPtr pixels,
            int pixelWidth, int pixelHeight, DcmInterInfo pixelInfo, out bool trimmed)
        {
            trimmed = false;
            Rect r;
            if (!CreateRegions(pixels, pixelWidth, pixelHeight, pixelInfo, out r))
                return r;

            int boundB = _markWidth;
            int boundE = 0;
            int boundT = _markHeight;
            int boundD = 0;
            // hor holds, for each block row, the leftmost and rightmost column of the _markNum
            // component; ver holds each column's top and bottom row. Rows or columns without that
            // component stay null.
            SizeInfo[] hor = new SizeInfo[_markHeight];
            SizeInfo[] ver = new SizeInfo[_markWidth];
            for (int j = 0; j < _markHeight; ++j)
            {
                SizeInfo l = null;
                for (int i = 0; i < _markWidth; ++i)
                {
                    if (_marks[i, j] == _markNum)
                    {
                        if (l == null)
                        {
                            l = new SizeInfo { Start = i };
                        }
                        if (l.End < i)
                        {
                            l.End = i;
                        }
                    }
                }
                if (l != null)
                {
                    hor[j] = l;
                    if (boundB > l.Start)
                        boundB = l.Start;
                    if (boundE < l.End)
                        boundE = l.End;
                }
            }

            for (int i = 0; i < _markWidth; ++i)
            {
                SizeInfo l = null;
                for (int j = 0; j < _markHeight; ++j)
                {
                    if (_marks[i, j] == _markNum)
                    {
                        if (l == null)
                        {
                            l = new SizeInfo { Start = j };
                        }
                        if (l.End < j)
                        {
                            l.End = j;
                        }
                    }
                }
                if (l != null)
                {
                    ver[i] = l;
                    if (boundT > l.Start)
                        boundT = l.Start;
                    if (boundD < l.End)
                        boundD = l.End;
                }
            }

            // Horizontal spikes are flattened first, and the tighter boundB and boundE from that
            // pass set the column range for the vertical pass.
            CutPeaks(hor, boundT, boundD, ref boundB, ref boundE);
            CutPeaks(ver, boundB, boundE, ref boundT, ref boundD);

            // Splits rows boundT..boundD into sectors. curr is 1 when a row's span is wider than
            // the row above, 2 when narrower and 0 when equal.
            byte last = 0;
            List<SectorInfo> rows = new List<SectorInfo>();
            SectorInfo row = new SectorInfo { Begin = boundT, Min = int.MaxValue };
            rows.Add(row);
            int sectionStart = 0;
            for (int i = boundT; i <= boundD; ++i)
            {
                int wid = hor[i].Size;
                if (i > boundT)
                {
                    byte curr = 0;
                    int prevWidth = hor[i - 1].Size;
                    if (prevWidth != wid)
                    {
                        curr = (byte)((prevWidth < wid ? 1 : 2));
                    }
                    row.End = i - 1;
                    // This holds only for last 2 and curr 1, so a new sector starts where growth
                    // follows a shrink. If a run of equal widths came between, the split falls at
                    // its middle: widths 20, 20, 15, 15, 15, 15, 30 from row 0 give sectionStart 3
                    // and End 3 + 3 / 2 - 1 = 3. Sectors spanning fewer than four rows are
                    // dropped.
                    if (last > 0 && last != curr && curr > 0 && curr == 1)
                    {
                        if (sectionStart > 0)
                        {
                            row.End = sectionStart + (i - sectionStart) / 2 - 1;
                        }
                        if (row.End - row.Begin < 3)
                        {
                            rows.Remove(row);
                        }
                        row = new SectorInfo { Begin = row.End + 1, Min = int.MaxValue };
                        rows.Add(row);
                        sectionStart = 0;
                    }
                    if (curr > 0)
                    {
                        sectionStart = 0;
                        last = curr;
                    }
                    else if (sectionStart == 0)
                    {
                        sectionStart = i;
                    }
                }
                if (row.Max < wid)
                    row.Max = wid;
                if (row.Min > wid)
                    row.Min = wid;
            }
            row.End = boundD;
            if (row.End - row.Begin < 3)
            {
                rows.Remove(row);
            }
            // The sector with the largest summed span width is the core that the vertical bounds
            // grow from.
            int maxIndex = 0;
            int maxSum = 0;
            for (int i = 0; i < rows.Count; ++i)
            {
                for (int j = rows[i].Begin; j <= rows[i].End; ++j)
                {
                    rows[i].Weight += hor[j].Size;
                }
                if (maxSum < rows[i].Weight)
                {
                    maxSum = rows[i].Weight;
                    maxIndex = i;
                }
            }
            // threshold is 40% of the current width and minHeight is 10% of the height, both in
            // blocks. For example, a width of 50 and a height of 80 give 20 and 8.
            int z = maxIndex;
            int threshold = (int)(0.4 * (boundE - boundB));
            double weightThr = 0.4;
            int minHeight = (int)(0.1 * (boundD - boundT));
            int skipped = 0;
            int sumGl = 0;
            // Walks upward from the core, taking in neighbouring sectors that are wide, tall or
            // dense enough; skipped counts the trailing small sectors that are skipped again when
            // the top bound is set.
            while (z > 0)
            {
                int height = rows[z - 1].End - rows[z - 1].Begin;
                // A sector is taken in when it is wide or tall and also more than 40% filled or
                // wide at its bottom row. It is also taken in when its widths differ, but by less
                // than threshold, and its fill exceeds 20%.
                if (rows[z - 1].Max > threshold || height > minHeight)
                {
                    if (rows[z - 1].WeightRatio(boundE - boundB) > weightThr ||
                        hor[rows[z - 1].End].Size > (int)(0.4 * (boundE - boundB)))
                    {
                        skipped = 0;
                        sumGl = 0;
                        --z;
                        continue;
                    }
                }
                if (rows[z - 1].Max != rows[z - 1].Min &&
                    rows[z - 1].Max - rows[z - 1].Min < threshold && rows[z - 1].WeightRatio(boundE - boundB) > 0.2)
                {
                    skipped = 0;
                    sumGl = 0;
                    --z;
                    continue;
                }
                // A tall sector that fails both tests stops the walk; short ones are stepped over.
                if (rows[z - 1].End - rows[z - 1].Begin > minHeight)
                {
                    break;
                }
                ++skipped;
                sumGl += height;
                --z;
            }

            weightThr = 0.6;
            // z + skipped is the last sector taken in, so trailing short sectors above it stay out
            // of the top bound.
            boundT = rows[z + skipped].Begin;

            // The downward walk uses a 0.6 fill ratio. It stops at the first sector that is both
            // narrow and short, or that is neither filled enough nor wide at its top row.
            z = maxIndex;
            while (z + 1 < rows.Count)
            {
                int height = rows[z + 1].End - rows[z + 1].Begin;
                if ((rows[z + 1].Max <= threshold && height <= minHeight) ||
                    !(rows[z + 1].WeightRatio(boundE - boundB) > weightThr ||
                    hor[rows[z + 1].Begin].Size > (int)(0.4 * (boundE - boundB))))
                {
                    break;
                }
                ++z;
            }
            boundD = rows[z].End;

            // Drops edge rows narrower than 10% of the width, with that limit capped at 10 blocks,
            // first from the top and then from the bottom.
            threshold = (int)(0.1 * (boundE - boundB));
            if (threshold > 10)
                threshold = 10;
            for (int flag = 0; flag < 2; ++flag)
            {
                while (boundT < boundD)
                {
                    if (hor[flag == 0 ? boundT : boundD].Size >= threshold)
                        break;
                    if (flag == 0)
                        ++boundT;
                    else
                        --boundD;
                }
            }

            // fullWidths collects runs of rows that span within one block of the full width. A run
            // starts only in the first two rows or after growth of more than 3 blocks over two
            // rows.
            List<SizeInfo> fullWidths = new List<SizeInfo>();
            for (int i = boundT; i < boundD; ++i)
            {
                if ((boundE - boundB) - hor[i].Size < 2)
                {
                    if (i - boundT < 2 || hor[i].Size - hor[i - 2].Size > 3)
                    {
                        SizeInfo s = new SizeInfo { Start = i };
                        for (; i < boundD && (boundE - boundB) - hor[i].Size < 2; ++i)
                        {
                            s.End = i;
                        }
                        fullWidths.Add(s);
                    }
                }
            }


            // Both edge refinements use 8% of the width as the jump threshold and 8% of the height
            // as the minimum run height.
            threshold = (int)(0.08 * (boundE - boundB));
            minHeight = (int)(0.08 * (boundD - boundT));
 
            // Moves boundT down to the first row that meets any of three tests: it lies in a
            // sector overlapping a full-width run taller than minHeight, it lies in a full-width
            // run of five or more rows, or it is wider than the row above by more than threshold.
            // The scan stops once the row above reaches 30% of the width, and boundT stays put if
            // no row matches.
            for (int i = boundT; i < boundD && (i == boundT || hor[i - 1].Size < ((boundE - boundB) * 0.3)); ++i)
            {
                if (rows.Any(t => i >= t.Begin && i <= t.End && fullWidths.Any(w => w.Start <= t.End && w.End >= t.Begin && (w.End - w.Start) > minHeight)) ||
                    fullWidths.Any(t => i >= t.Start && i <= t.End && (t.End - t.Start) > 3) ||
                    (i > boundT && (hor[i].Size - hor[i - 1].Size) > threshold))
                {
                    boundT = i;
                    break;
                }
            }

            bool needMove = true;
            int cur = boundD;
            // Applies the same tests upward from boundD, comparing each row with the one below,
            // while the row below is under 50% of the width. Otherwise cur follows i while the row
            // grows by less than 2 blocks over the row two below, or one below next to boundD. At
            // the first larger growth boundD moves to cur, and later unmatched rows keep it there.
            // The scan ends more than 10 * minHeight rows above cur.
            for (int i = boundD; i > boundT && (i == boundD || hor[i + 1].Size < ((boundE - boundB) * 0.5)); --i)
            {
                if (rows.Any(t => i >= t.Begin && i <= t.End && fullWidths.Any(w => w.Start <= t.End && w.End >= t.Begin && (w.End - w.Start) > minHeight)) ||
                    fullWidths.Any(t => i >= t.Start && i <= t.End && (t.End - t.Start) > 3) || 
                    (i < boundD && ((hor[i].Size - hor[i + 1].Size) > threshold)))
                {
                    boundD = i;
                    break;
                }
                if (i < boundD)
                {
                    if (needMove)
                    {
                        if ((hor[i].Size - hor[i + (i < boundD - 1 ? 2 : 1)].Size) < 2)
                        {
                            cur = i;
                            continue;
                        }
                    }
                    boundD = cur;
                    needMove = false;
                }
                if (cur - i > 10 * minHeight)
                {
                    break;
                }
            }

            // Recomputes the column bounds from _markNum blocks in rows boundT to boundD - 1,
            // within the earlier column range.
            int oldB = boundB;
            int oldE = boundE;
            boundB = _markWidth;
            boundE = 0;
            for (int j = boundT; j < boundD; ++j)
            {
                for (int i = oldB; i <= oldE; ++i)
                {
                    if (_marks[i, j] == _markNum)
                    {
                        if (boundB > i)
                            boundB = i;
                        else if (boundE < i)
                            boundE = i;
                    }
                }
            }

            trimmed = true;
            // Converts the block bounds to pixels, with the far edges capped at the image size.
            return new Rect(boundB * _markSize, boundT * _markSize,
                Math.Min(pixelWidth, (boundE + 1) * _markSize), Math.Min(pixelHeight, (boundD + 1) * _markSize));
        }
    }
}

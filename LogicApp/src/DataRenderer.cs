using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using AcquisitionEngine;

namespace Logic
{
    /// <summary>
    /// Draws the eight channels of a capture and measures it. Zoom level n shows 2^n samples per
    /// pixel and maps samples to pixels as GraphParamaters does, so analyzer drawings line up.
    /// StartRender summarizes the capture once in the background: for blocks of 2^SummaryLevel
    /// samples, and every power of two above, the bits ever high and the bits always high. A
    /// redraw then reads one summary entry per pixel, and edge searches skip unchanging blocks.
    /// No WPF types are held in fields; pens and geometry are made in RenderGraphs.
    /// </summary>
    public class DataRenderer
    {
        public delegate void OnProgressDelegate(double percentComplete);
        public event OnProgressDelegate OnProgress;
        public delegate void OnRenderCompleteDelegate();
        public event OnRenderCompleteDelegate OnRenderComplete;

        const int SummaryLevel = 6;
        const int MinZoomLevel = -5;
        // the least room between ruler marks, the Width of a TimingMarkUserControl
        const double MarkSpacingPx = 100;

        AcquisitionResults results;
        double widthPx;
        int zoomLevel;
        // ors[l][b] and ands[l][b]: the bits ever high and always high in block b of 2^(SummaryLevel + l) samples
        byte[][] ors;
        byte[][] ands;
        volatile bool isReady;
        // a render started later, or a Reset, makes an older render stop unpublished
        volatile int renderNumber;

        public bool IsReady
        {
            get { return isReady; }
        }

        /// <summary>
        /// Clamped from 2^MinZoomLevel samples per pixel up to the level that shows the whole
        /// capture.
        /// </summary>
        public int ZoomLevel
        {
            get { return zoomLevel; }
            set
            {
                zoomLevel = value;
                if (results == null)
                    return;
                int maxZoomLevel = MinZoomLevel;
                while (Math.Max(widthPx, 1) * Math.Pow(2, maxZoomLevel) < results.TotalSamples)
                    maxZoomLevel++;
                if (zoomLevel > maxZoomLevel)
                    zoomLevel = maxZoomLevel;
                if (zoomLevel < MinZoomLevel)
                    zoomLevel = MinZoomLevel;
            }
        }

        /// <summary>
        /// Starts fully zoomed out. OnProgress gives the fraction done; OnRenderComplete comes once
        /// IsReady holds. Both are raised on the background thread.
        /// </summary>
        public void StartRender(AcquisitionResults _results, double _widthPx)
        {
            isReady = false;
            int number = ++renderNumber;
            results = _results;
            widthPx = _widthPx;
            ZoomLevel = int.MaxValue;
            Thread thread = new Thread(() => Summarize(_results, number));
            thread.IsBackground = true;
            thread.Start();
        }

        void Summarize(AcquisitionResults r, int number)
        {
            int total = r.TotalSamples;
            int blocks = (total + (1 << SummaryLevel) - 1) >> SummaryLevel;
            List<byte[]> orList = new List<byte[]>();
            List<byte[]> andList = new List<byte[]>();
            byte[] or = new byte[blocks];
            byte[] and = new byte[blocks];
            for (int b = 0; b < blocks; b++)
            {
                byte o = 0, a = 0xFF;
                int end = Math.Min(total, (b + 1) << SummaryLevel);
                for (int s = b << SummaryLevel; s < end; s++)
                {
                    byte d = r.data[s];
                    o |= d;
                    a &= d;
                }
                or[b] = o;
                and[b] = a;
                if ((b & 0x3FFF) == 0)
                {
                    if (number != renderNumber)
                        return;
                    if (OnProgress != null)
                        OnProgress((double)b / blocks);
                }
            }
            orList.Add(or);
            andList.Add(and);
            while (or.Length > 1)
            {
                byte[] or2 = new byte[(or.Length + 1) / 2];
                byte[] and2 = new byte[or2.Length];
                for (int b = 0; b < or2.Length; b++)
                {
                    int b2 = Math.Min(2 * b + 1, or.Length - 1);
                    or2[b] = (byte)(or[2 * b] | or[b2]);
                    and2[b] = (byte)(and[2 * b] & and[b2]);
                }
                or = or2;
                and = and2;
                orList.Add(or);
                andList.Add(and);
            }
            if (number != renderNumber)
                return;
            ors = orList.ToArray();
            ands = andList.ToArray();
            isReady = true;
            if (OnProgress != null)
                OnProgress(1.0);
            if (OnRenderComplete != null)
                OnRenderComplete();
        }

        public void Reset()
        {
            renderNumber++;
            isReady = false;
            results = null;
            ors = null;
            ands = null;
        }

        public void SetSize(double _widthPx)
        {
            widthPx = _widthPx;
        }

        public double GetSamplesPerPx()
        {
            return Math.Pow(2, zoomLevel);
        }

        /// <summary>
        /// The shown part of the capture; above 1 when zoomed out past the whole of it.
        /// </summary>
        public double GetProportionVisible()
        {
            return widthPx * GetSamplesPerPx() / results.TotalSamples;
        }

        /// <summary>
        /// The sample at the left edge. Zoomed out, the view starts on a whole pixel column of
        /// the capture, as in GraphParamaters.GetPxFromSample.
        /// </summary>
        double GetStartSample(double startS)
        {
            double spp = GetSamplesPerPx();
            if (spp >= 1)
                return (int)(startS / results.TotalTimeS * (int)(results.TotalSamples / spp)) * spp;
            return startS * results.SampleRateHz;
        }

        double GetPxFromSample(int sample, double startSample)
        {
            double spp = GetSamplesPerPx();
            if (spp >= 1)
                return Math.Floor(sample / spp) - startSample / spp;
            return (sample - startSample) / spp;
        }

        /// <summary>
        /// The same in every row. The high and low levels sit 5 px inside it, where the analyzers
        /// draw their boxes.
        /// </summary>
        public double GetGraphDataCenterY(int channel)
        {
            double top = 5;
            double bottom = DataGraph.RowHeightPx - 5;
            return (int)((bottom - top) / 2 + top) + .5;
        }

        /// <summary>
        /// Draws each channel as one line through its levels, with an edge where it changes.
        /// Zoomed out, a pixel column where a channel changes more than once is drawn as one full
        /// edge.
        /// </summary>
        public void RenderGraphs(DrawingContext[] dcs, double startS)
        {
            double spp = GetSamplesPerPx();
            double startSample = GetStartSample(startS);
            int total = results.TotalSamples;
            double highY = 5.5;
            double lowY = DataGraph.RowHeightPx - 5.5;

            int firstSample = (int)startSample;
            long firstColumn = (long)(startSample / spp);
            int cells;
            if (spp >= 1)
                cells = (int)Math.Min(Math.Ceiling(widthPx), Math.Ceiling(total / spp) - firstColumn);
            else
                cells = (int)Math.Min(total - 1, startSample + widthPx * spp) - firstSample;
            if (firstSample >= total || cells < 0)
                return;

            Pen pen = new Pen(Brushes.Black, 1);
            pen.LineJoin = PenLineJoin.Bevel;
            pen.Freeze();
            StreamGeometry[] geometries = new StreamGeometry[8];
            StreamGeometryContext[] contexts = new StreamGeometryContext[8];
            double[] y = new double[8];
            byte first = results.data[firstSample];
            for (int ch = 0; ch < 8; ch++)
            {
                geometries[ch] = new StreamGeometry();
                contexts[ch] = geometries[ch].Open();
                y[ch] = (first & (1 << ch)) != 0 ? highY : lowY;
                contexts[ch].BeginFigure(new Point(0, y[ch]), false, false);
            }

            double endX;
            if (spp >= 1)
            {
                for (int x = 0; x < cells; x++)
                {
                    byte ever, always, last;
                    GetColumn(firstColumn + x, out ever, out always, out last);
                    DrawCell(contexts, y, x + .5, ever, always, last, highY, lowY);
                }
                endX = cells;
            }
            else
            {
                // one cell a sample; the first one began the figures
                for (int s = firstSample + 1; s <= firstSample + cells; s++)
                {
                    byte d = results.data[s];
                    DrawCell(contexts, y, Math.Floor((s - startSample) / spp) + .5, d, d, d, highY, lowY);
                }
                endX = Math.Min(widthPx, (firstSample + cells + 1 - startSample) / spp);
            }

            for (int ch = 0; ch < 8; ch++)
            {
                contexts[ch].LineTo(new Point(endX, y[ch]), true, false);
                contexts[ch].Close();
                geometries[ch].Freeze();
                dcs[ch].DrawGeometry(null, pen, geometries[ch]);
            }
        }

        /// <summary>
        /// One pixel column (zoomed out) or sample (zoomed in) at x: ever and always are the bits
        /// high at some and at every sample of it, last the bits of its last sample.
        /// </summary>
        void DrawCell(StreamGeometryContext[] contexts, double[] y, double x, byte ever, byte always, byte last,
            double highY, double lowY)
        {
            for (int ch = 0; ch < 8; ch++)
            {
                int bit = 1 << ch;
                double lastY = (last & bit) != 0 ? highY : lowY;
                if ((ever & bit) != (always & bit))
                {
                    double otherY = y[ch] == highY ? lowY : highY;
                    contexts[ch].LineTo(new Point(x, y[ch]), true, false);
                    contexts[ch].LineTo(new Point(x, otherY), true, false);
                    if (lastY != otherY)
                        contexts[ch].LineTo(new Point(x, lastY), true, false);
                }
                else if (lastY != y[ch])
                {
                    contexts[ch].LineTo(new Point(x, y[ch]), true, false);
                    contexts[ch].LineTo(new Point(x, lastY), true, false);
                }
                y[ch] = lastY;
            }
        }

        /// <summary>
        /// Pixel column c at the current zoom holds samples c*2^ZoomLevel up to the next column.
        /// </summary>
        void GetColumn(long column, out byte ever, out byte always, out byte last)
        {
            int total = results.TotalSamples;
            int start = (int)(column << zoomLevel);
            int end = (int)Math.Min(total, (column + 1) << zoomLevel);
            last = results.data[end - 1];
            if (zoomLevel >= SummaryLevel)
            {
                ever = ors[zoomLevel - SummaryLevel][column];
                always = ands[zoomLevel - SummaryLevel][column];
                return;
            }
            ever = 0;
            always = 0xFF;
            for (int s = start; s < end; s++)
            {
                byte d = results.data[s];
                ever |= d;
                always &= d;
            }
        }

        /// <summary>
        /// The nearest sample before (step -1) or after (step 1) the given one whose bits under
        /// mask differ from its bits, or -1 when there is none. Summary blocks that hold only the
        /// same bits are skipped whole.
        /// </summary>
        int FindChange(int sample, int step, int mask)
        {
            int v = results.data[sample] & mask;
            int total = results.TotalSamples;
            int i = sample + step;
            while (i >= 0 && i < total)
            {
                int skip = 0;
                for (int l = 0; l < ors.Length; l++)
                {
                    int shift = SummaryLevel + l;
                    int firstInBlock = step > 0 ? i : i - (1 << shift) + 1;
                    if ((firstInBlock & ((1 << shift) - 1)) != 0)
                        break;
                    int b = firstInBlock >> shift;
                    if ((ors[l][b] & mask) != v || (ands[l][b] & mask) != v)
                        break;
                    skip = 1 << shift;
                }
                if (skip > 0)
                    i += step * skip;
                else if ((results.data[i] & mask) != v)
                    return i;
                else
                    i += step;
            }
            return -1;
        }

        /// <summary>
        /// The edges on any channel nearest before (or at) and after timeS, from the capture start,
        /// with the lowest channel that changes there; NaN and 0 where there is none.
        /// </summary>
        public void FindNearestTransitions(double timeS, out double prevTime, out int prevBitNumber,
            out double nextTime, out int nextBitNumber)
        {
            int sample = (int)Math.Max(0, Math.Min(results.TotalSamples - 1, timeS * results.SampleRateHz));
            byte d = results.data[sample];
            prevTime = nextTime = double.NaN;
            prevBitNumber = nextBitNumber = 0;
            int prev = FindChange(sample, -1, 0xFF);
            if (prev >= 0)
            {
                prevTime = (double)(prev + 1) / results.SampleRateHz;
                prevBitNumber = GetLowestBit(results.data[prev] ^ d);
            }
            int next = FindChange(sample, 1, 0xFF);
            if (next >= 0)
            {
                nextTime = (double)next / results.SampleRateHz;
                nextBitNumber = GetLowestBit(results.data[next] ^ d);
            }
        }

        static int GetLowestBit(int bits)
        {
            int bit = 0;
            while ((bits & (1 << bit)) == 0)
                bit++;
            return bit;
        }

        /// <summary>
        /// Measures the level under the cursor on one channel: its width from the edge before to
        /// the edge after, and the period to the next like edge. Values without the edges they
        /// need are NaN; null when the cursor is past the capture.
        /// </summary>
        public MetaData GetMetaData(double mouseX, int channel, double startS)
        {
            double startSample = GetStartSample(startS);
            int sample = (int)(startSample + mouseX * GetSamplesPerPx());
            if (sample < 0 || sample >= results.TotalSamples)
                return null;
            int mask = 1 << channel;
            double rate = results.SampleRateHz;
            MetaData md = new MetaData();
            md.Dat = results.data[sample];
            int s0 = FindChange(sample, -1, mask) + 1;
            int s1 = FindChange(sample, 1, mask);
            if (s0 == 0 || s1 < 0)
                return md;
            md.WidthS = (s1 - s0) / rate;
            md.Px0 = GetPxFromSample(s0, startSample);
            md.Px1 = GetPxFromSample(s1, startSample);
            int s2 = FindChange(s1, 1, mask);
            if (s2 < 0)
                return md;
            md.PeriodS = (s2 - s0) / rate;
            md.FrequencyHz = 1 / md.PeriodS;
            md.DutyCycle = (double)((md.Dat & mask) != 0 ? s1 - s0 : s2 - s1) / (s2 - s0);
            md.Px2 = GetPxFromSample(s2, startSample);
            return md;
        }

        /// <summary>
        /// Ruler marks at whole steps of 1, 2 or 5 times a power of ten from the trigger, at least
        /// MarkSpacingPx apart. Every fifth mark and the first show the time from the trigger; the
        /// rest show their offset from the last of those.
        /// </summary>
        public List<TimingMark> GetTimingInformation(double startS)
        {
            List<TimingMark> marks = new List<TimingMark>();
            double spp = GetSamplesPerPx();
            double rate = results.SampleRateHz;
            double startSample = GetStartSample(startS);
            double minStep = MarkSpacingPx * spp / rate;
            double step = Math.Pow(10, Math.Floor(Math.Log10(minStep)));
            if (step < minStep)
                step *= 2;
            if (step < minStep)
                step *= 2.5;
            if (step < minStep)
                step *= 2;

            double endS = Math.Min(results.TotalTimeS, (startSample + widthPx * spp) / rate);
            long labelledK = 0;
            for (long k = (long)Math.Ceiling((startSample / rate - results.PreTriggerTimeS) / step); ; k++)
            {
                double timeS = k * step;
                double absoluteS = timeS + results.PreTriggerTimeS;
                if (absoluteS > endS)
                    break;
                double px = (absoluteS * rate - startSample) / spp;
                if (k % 5 == 0 || marks.Count == 0)
                {
                    labelledK = k;
                    marks.Add(new TimingMark(px, GetDisplayTime(timeS, step), ""));
                }
                else
                    marks.Add(new TimingMark(px, "", "+" + GetDisplayTime((k - labelledK) * step, step)));
            }
            return marks;
        }

        /// <summary>
        /// In ns, us, ms or s by the size of the time, as GraphUserControl.GetDisplayTime writes
        /// them, with the decimals the step needs. Example: 1.23456 s on a 20 us step gives
        /// "1.23456s".
        /// </summary>
        static string GetDisplayTime(double timeS, double stepS)
        {
            double size = Math.Max(Math.Abs(timeS), stepS);
            double unit = 1e-9;
            string unitName = "ns";
            if (size >= 1)
            {
                unit = 1;
                unitName = "s";
            }
            else if (size >= 1e-3)
            {
                unit = 1e-3;
                unitName = "ms";
            }
            else if (size >= 1e-6)
            {
                unit = 1e-6;
                unitName = "us";
            }
            int decimals = Math.Max(0, (int)Math.Ceiling(-Math.Log10(stepS / unit) - 1e-9));
            return (timeS / unit).ToString("F" + decimals) + unitName;
        }
    }
}

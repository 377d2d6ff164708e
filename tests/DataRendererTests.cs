/*
 * Renders a two-block, 200,000-sample capture and waits for OnRenderComplete. It then checks
 * GetMetaData, queried by pixel and time offset, and FindNearestTransitions, queried by time in
 * seconds. The pulse pattern gives known edges: widths of 250 µs and a period of 80 ms on channel
 * 0, and a single rise on channel 3.
 */
using System;
using System.Threading;
using AcquisitionEngine;
using Logic;
using Xunit;

namespace LogicTests
{
    public class DataRendererTests
    {
        // 200,000 samples at 1 MHz: channel 0 high over samples 10,000-10,249 and 90,000-90,249,
        // channel 3 high from sample 50,000 on.
        static AcquisitionResults MakeCapture()
        {
            byte[] samples = new byte[200000];
            for (int s = 0; s < samples.Length; s++)
            {
                if ((s >= 10000 && s < 10250) || (s >= 90000 && s < 90250))
                    samples[s] |= 0x01;
                if (s >= 50000)
                    samples[s] |= 0x08;
            }
            // Splitting at 100,000 makes the capture span two blocks. Channel 3 stays high across
            // the split.
            byte[][] blocks = { new byte[100000], new byte[100000] };
            Array.Copy(samples, 0, blocks[0], 0, 100000);
            Array.Copy(samples, 100000, blocks[1], 0, 100000);
            return new AcquisitionResults(new CompressedDataSource(blocks), 1000000, 0);
        }

        static DataRenderer Render(AcquisitionResults results)
        {
            DataRenderer renderer = new DataRenderer();
            ManualResetEvent done = new ManualResetEvent(false);
            renderer.OnRenderComplete += () => done.Set();
            // Rendering finishes asynchronously, so the helper blocks on OnRenderComplete for up
            // to 10 s before returning.
            renderer.StartRender(results, 1000);
            Assert.True(done.WaitOne(10000));
            Assert.True(renderer.IsReady);
            return renderer;
        }

        [Fact]
        public void MeasuresThePulseUnderTheCursorWhereTheAnalyzersDrawIt()
        {
            AcquisitionResults results = MakeCapture();
            DataRenderer renderer = Render(results);

            // At zoom 0 with no time offset, pixels equal sample numbers, so pixel 10100 is sample
            // 10100 and Px0 to Px2 read back as sample numbers.
            renderer.ZoomLevel = 0;
            MetaData md = renderer.GetMetaData(10100, 0, 0);
            Assert.Equal(250e-6, md.WidthS, 12);
            // The period runs from rise to rise: 90,000 − 10,000 = 80,000 samples, which is 80 ms
            // and so 12.5 Hz. The duty cycle is 250 / 80,000.
            Assert.Equal(80000e-6, md.PeriodS, 12);
            Assert.Equal(12.5, md.FrequencyHz, 9);
            Assert.Equal(250.0 / 80000, md.DutyCycle, 12);
            // At sample 10,100 only channel 0 is high, because channel 3 rises later, at 50,000.
            Assert.Equal(0x01, md.Dat);
            Assert.Equal(new[] { 10000.0, 10250.0, 90000.0 }, new[] { md.Px0, md.Px1, md.Px2 });

            // zoomed out and panned, the edges fall on the pixels GraphParamaters gives the analyzers
            renderer.ZoomLevel = 4;
            // Built with the same 0.005 s offset and samples-per-pixel as the query below, so both
            // map samples to the same pixels.
            GraphParamaters gp = new GraphParamaters(results, 0.005, renderer.GetSamplesPerPx(), 1000, 26);
            md = renderer.GetMetaData(gp.GetPxFromSample(10100), 0, 0.005);
            Assert.Equal(250e-6, md.WidthS, 12);
            Assert.Equal(new[] { gp.GetPxFromSample(10000), gp.GetPxFromSample(10250), gp.GetPxFromSample(90000) },
                new[] { md.Px0, md.Px1, md.Px2 });
        }

        [Fact]
        public void LevelsWithoutTheEdgesTheyNeedAreLeftUnmeasured()
        {
            DataRenderer renderer = Render(MakeCapture());
            renderer.ZoomLevel = 0;

            // no edge before: nothing to outline
            MetaData md = renderer.GetMetaData(5000, 0, 0);
            // Sample 5000 comes before any channel 0 edge, so width, edge pixel and period are all
            // NaN together.
            Assert.True(double.IsNaN(md.WidthS) && double.IsNaN(md.Px0) && double.IsNaN(md.PeriodS));

            // the last pulse has a width but no period; the other channel's edge is not its own
            md = renderer.GetMetaData(90100, 0, 0);
            Assert.Equal(250e-6, md.WidthS, 12);
            Assert.True(double.IsNaN(md.PeriodS) && double.IsNaN(md.DutyCycle) && double.IsNaN(md.Px2));
            // 0x09 is channel 0 plus channel 3 at sample 90,100.
            Assert.Equal(0x09, md.Dat);

            // past the end of the capture
            Assert.Null(renderer.GetMetaData(250000, 0, 0));
        }

        [Fact]
        public void FindsTheNearestEdgesOnAnyChannel()
        {
            DataRenderer renderer = Render(MakeCapture());
            double prevTime, nextTime;
            int prevBit, nextBit;

            // 0.03 s is sample 30,000. The last edge before it is channel 0 falling at 10,250, and
            // the next is channel 3 rising at 50,000.
            renderer.FindNearestTransitions(0.03, out prevTime, out prevBit, out nextTime, out nextBit);
            Assert.Equal(0.01025, prevTime, 12);
            Assert.Equal(0, prevBit);
            Assert.Equal(0.05, nextTime, 12);
            Assert.Equal(3, nextBit);

            // an edge at the time itself counts as the one before
            renderer.FindNearestTransitions(0.05, out prevTime, out prevBit, out nextTime, out nextBit);
            Assert.Equal(0.05, prevTime, 12);
            Assert.Equal(3, prevBit);
            Assert.Equal(0.09, nextTime, 12);

            // none before the first edge or after the last
            renderer.FindNearestTransitions(0.005, out prevTime, out prevBit, out nextTime, out nextBit);
            // The first edge is at 0.01 s and the last at 0.09025 s; outside them the missing side
            // is NaN.
            Assert.True(double.IsNaN(prevTime));
            Assert.Equal(0.01, nextTime, 12);
            renderer.FindNearestTransitions(0.15, out prevTime, out prevBit, out nextTime, out nextBit);
            Assert.Equal(0.09025, prevTime, 12);
            Assert.True(double.IsNaN(nextTime));
        }
    }
}

/*
 * Converts between acquisition samples, seconds and on-screen pixels for one graph view. The
 * constructor takes the results, the view's start time, the zoom in samples per pixel and the
 * pixel size, then derives every rate and the view's time and sample bounds once. The getters only
 * expose those fixed values. GetPxFromSample turns a sample index into an x offset from the view's
 * left edge.
 */
using AcquisitionEngine;

namespace Logic
{
    public class GraphParamaters
    {
        private double graphWidthPx;
        private double graphWidthS;
        private double graphWidthSamples;
        private double graphHeightPx;
        private double samplesPerPx;
        private double samplesPerS;
        private double sPerSample;
        private double pxPerSample;
        private double pxPerS;
        private double sPerPx;
        private double graphStartingTimeS;
        private double graphEndingTimeS;
        private int graphStartingTimeSample;
        private int graphEndingTimeSample;

        public AcquisitionResults results;

        public double GraphWidthPx { get => graphWidthPx; }
        public double GraphWidthS { get => graphWidthS; }
        public double GraphWidthSamples { get => graphWidthSamples; }
        public double GraphHeightPx { get => graphHeightPx; }
        public double SamplesPerPx { get => samplesPerPx; }
        public double SamplesPerS { get => samplesPerS; }
        public double SPerSample { get => sPerSample; }
        public double PxPerSample { get => pxPerSample; }
        public double PxPerS { get => pxPerS; }
        public double SPerPx { get => sPerPx; }
        public double GraphStartingTimeS { get => graphStartingTimeS; }
        public double GraphEndingTimeS { get => graphEndingTimeS; }
        public int GraphStartingTimeSample { get => graphStartingTimeSample; }
        public int GraphEndingTimeSample { get => graphEndingTimeSample; }

        public GraphParamaters(AcquisitionResults _results,
                               double _startingTimeS,
                               double _samplesPerPx,
                               double _graphWidthPx,
                               double _graphHeightPx)
        {
            results = _results;
            graphHeightPx = _graphHeightPx;
            samplesPerPx = _samplesPerPx;
            graphWidthPx = _graphWidthPx;
            // Example: at 1 MHz with 10 samples per pixel and 800 px, the view covers 8000 samples
            // at 100,000 px/s, so it is 0.008 s wide.
            graphWidthSamples = graphWidthPx * samplesPerPx;
            samplesPerS = results.SampleRateHz;
            pxPerS = samplesPerS / samplesPerPx;
            sPerPx = 1 / pxPerS;
            graphWidthS = graphWidthPx / pxPerS;
            sPerSample = 1 / samplesPerS;
            pxPerSample = 1 / samplesPerPx;
            graphStartingTimeS = _startingTimeS;
            graphEndingTimeS = graphStartingTimeS + graphWidthS;
            // Sample bounds are truncated toward zero; a 0.002 s start at 1 MHz gives sample 2000,
            // and the end is 2000 + 8000 = 10000.
            graphStartingTimeSample = (int)(graphStartingTimeS * samplesPerS);
            graphEndingTimeSample = (int)((graphStartingTimeS * samplesPerS) + graphWidthSamples);
        }

        public double GetPxFromSample(int sample)
        {
            // At one or more samples per pixel, samples are binned into whole pixels across the
            // full recording, and the bin holding the view start is subtracted.
            if (samplesPerPx >= 1)
            {
                int totalPixels = (int)(results.TotalSamples / samplesPerPx);
                int startPixel = (int)(graphStartingTimeS / results.TotalTimeS * totalPixels);
                int pixelAtSample = (int)(sample / samplesPerPx);
                int firstSampleInPixel = (int)((pixelAtSample) * (samplesPerPx));
                int lastSampleInPixel = (int)((pixelAtSample + 1) * (samplesPerPx));
                // A fractional samplesPerPx can make the truncated division land in the wrong bin,
                // so the bounds check shifts it by one. With 2.5, sample 7 gives 2.8, so pixel 2,
                // but that bin's last bound is (int)7.5 = 7, so the sample moves to pixel 3.
                if (sample < firstSampleInPixel)
                {
                    pixelAtSample -= 1;
                }
                if (sample >= lastSampleInPixel)
                {
                    pixelAtSample += 1;
                }
                return pixelAtSample - startPixel;
            }
            else
            {
                // Below one sample per pixel, the position stays fractional: seconds from the view
                // start multiplied by pixels per second.
                double sampleToS = sample * sPerSample;
                double sampleToSForUI = sampleToS - graphStartingTimeS;
                double xMargin = sampleToSForUI * pxPerS;
                return xMargin;
            }
        }
    }
}

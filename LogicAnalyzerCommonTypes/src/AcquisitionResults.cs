using System;
using Logic;

namespace AcquisitionEngine
{
    /// <summary>
    /// One finished capture. The trigger is at time 0, so a sample's time is its share of
    /// TotalTimeS less PreTriggerTimeS.
    /// </summary>
    [Serializable]
    public class AcquisitionResults
    {
        public int SampleRateHz;
        public int TotalSamples;
        public double TotalTimeS;
        public double PreTriggerTimeS;
        public CompressedDataSource data;

        public AcquisitionResults(CompressedDataSource _data, int _sampleRateHz, int preTriggerSamples)
        {
            data = _data;
            SampleRateHz = _sampleRateHz;
            TotalSamples = data.Length;
            TotalTimeS = (double)TotalSamples / SampleRateHz;
            PreTriggerTimeS = (double)preTriggerSamples / SampleRateHz;
        }
    }
}

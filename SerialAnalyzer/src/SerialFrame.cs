/*
 * Carries one decoded serial word: its sample span for display, the data value, the sample
 * positions used for data and parity, and error flags.
 */
namespace Logic
{
    public class SerialFrame
    {
        public int displayStartingSample;
        public int displayEndingSample;
        public int serialData;
        public int[] dataValidSamples;
        public int paritySample;
        public bool parityError;      //parity error flag
        public bool framingError;     // framing error flag



        public SerialFrame(int _displayStartingSample, int _displayEndingSample, int _serialData, int[] _dataValidSamples, int _paritySample, bool _parityError, bool _framingError)
        {
            displayStartingSample = _displayStartingSample;
            displayEndingSample = _displayEndingSample;
            serialData = _serialData;
            // Stores the caller's array reference rather than a copy, so later changes to that
            // array show up in this frame.
            dataValidSamples = _dataValidSamples;
            paritySample = _paritySample;
            parityError = _parityError;
            framingError = _framingError;
        }
    }
}

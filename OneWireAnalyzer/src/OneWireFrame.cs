namespace Logic
{
    public enum OneWireFrameType
    {
        Reset,
        Presence,
        Byte
    }

    /// <summary>
    /// One decoded reset, presence pulse or byte. data holds the byte's value, 0 for the others.
    /// </summary>
    public class OneWireFrame
    {
        public int displayStartingSample;
        public int displayEndingSample;
        public int data;
        public OneWireFrameType type;

        public OneWireFrame(int _displayStartingSample, int _displayEndingSample, int _data, OneWireFrameType _type)
        {
            displayStartingSample = _displayStartingSample;
            displayEndingSample = _displayEndingSample;
            data = _data;
            type = _type;
        }
    }
}

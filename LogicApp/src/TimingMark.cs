namespace Logic
{
    /// <summary>
    /// One mark of the time ruler: its pixel and the two lines of its label.
    /// </summary>
    public class TimingMark
    {
        public double PixelX;
        public string DisplayTime;
        public string DisplaySubTime;

        public TimingMark(double _pixelX, string _displayTime, string _displaySubTime)
        {
            PixelX = _pixelX;
            DisplayTime = _displayTime;
            DisplaySubTime = _displaySubTime;
        }
    }
}

namespace Logic
{
    /// <summary>
    /// The measurement of the level under the cursor, as DataRenderer.GetMetaData gives it. Px0
    /// to Px2 are the pixels of the edge before, the edge after and the next like edge. Values
    /// left unknown stay NaN.
    /// </summary>
    public class MetaData
    {
        public double WidthS = double.NaN;
        public double PeriodS = double.NaN;
        public double FrequencyHz = double.NaN;
        public double DutyCycle = double.NaN;
        public byte Dat;
        public double Px0 = double.NaN;
        public double Px1 = double.NaN;
        public double Px2 = double.NaN;
    }
}

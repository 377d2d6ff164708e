using System.Linq;

namespace Logic
{
	//the SPI analyzer spawns a series of SpiFrame results
	//it's good to have a structured packet of information to pass from the designated SpiAnalyzerResults class
	//up into the SpiAnalyzer base class
	//it is not required to have this, it's just one of many recommonded approaches

	public class SpiFrame
	{
		public int displayStartingSample;
		public int displayEndingSample;
		public int mosi;
		public int miso;
		public int[] clockEdgeSamples;

		/// <summary>
		/// The array is kept by reference, not copied, so the caller must not refill or reuse it
		/// after building a frame.
		/// </summary>
		public SpiFrame( int _displayStartingSample, int _displayEndingSample, int _mosi, int _miso, int[] _clockEdgeSamples )
		{
			this.displayStartingSample = _displayStartingSample;
			this.displayEndingSample = _displayEndingSample;
			this.mosi = _mosi;
			this.miso = _miso;
			this.clockEdgeSamples = _clockEdgeSamples;
		}
	}
}

namespace Logic
{
	public class UNIOFrame
	{
		public int displayStartingSample;
		public int displayEndingSample;

		//time samples (used for graphical display and testing)
		public int[] dataRisingEdges;   //time samples of Data's rising edges
		public int[] dataFallingEdges;  //time samples of Data's falling edges

		//payload data
		public int data;
		public UNIOFrameType type;

		/// <summary>
		/// Edge arrays are kept by reference, not copied, so later changes the caller makes to them
		/// also show in this frame.
		/// </summary>
		public UNIOFrame(int _displayStartingSample, int _displayEndingSample,
						 int[] _dataRisingEdges, int[] _dataFallingEdges, int _data, UNIOFrameType _type)
		{
			this.displayStartingSample = _displayStartingSample;
			this.displayEndingSample = _displayEndingSample;
			this.dataRisingEdges = _dataRisingEdges;
			this.dataFallingEdges = _dataFallingEdges;
			this.data = _data;
			this.type = _type;
		}
	}
}

/*
 * Holds the pieces of a decoded I2C result: enums for frame kind, direction and acknowledge, and a
 * frame record carrying them with its display sample range, address, data and clock edge samples.
 */
namespace Logic
{
	public enum I2cFrameType
	{
		Start,
		Stop,
		Address,
		Data
	}

	public enum I2cDirection
	{
		Read,
		Write
	}

	public enum I2cAcknowledge
	{
		Ack,
		NoAck
	}
	public class I2cFrame
	{
		public int displayStartingSample;
		public int displayEndingSample;
		public I2cFrameType type;
		public I2cDirection direction;
		public I2cAcknowledge acknowledge;
		public int address;
		public int data;
		public int[] clockEdgeSamples;
		
		public I2cFrame(int _displayStartingSample, int _displayEndingSample, I2cFrameType _type, 
			I2cDirection _direction, I2cAcknowledge _acknowledge, int _address, int _data, int[] _clockEdgeSamples)
		{
			displayStartingSample = _displayStartingSample;
			displayEndingSample = _displayEndingSample;
			type = _type;
			direction = _direction;
			acknowledge = _acknowledge;
			address = _address;
			data = _data;
			// Only the array reference is stored, so later changes the caller makes to it show
			// through this frame.
			clockEdgeSamples = _clockEdgeSamples;
		}
	}
}

/**************************************************************************************************
normally this sort of file would be implemented in an interface, or in real code for an actual generator
To keep the symbols separate, we've left the generator directly in the code here.
*/

using System;

#region I2C Notes
//
// SDA			SCL	  				Operation.
// High -> Low	High					Start  condition   
// Low -> High	High					Stop condition   
// Low-High		Low->High - Low->Hi		Write 0/1  
// High-Low		Low->High - Low->Hi		Read 0/1   
// Low->High	Low						ACK
// High->Low	Low						NAK
//

#endregion

namespace Logic
{
	/// <summary>
	/// Generate a  I2C simulation data stream.
	/// </summary>
	/// <remarks>
	/// We'll play a sequence of numbers of an I2C line that can 
	/// be detected if the I2C Analyser is running.  To make it more interesting, we will
	/// make the sequence depend on the numeric base of the results we want to see
	/// 
	/// GenerateSimulatedData will be pandered data as calculated by GenerateI2c
	/// 
	/// GenerateI2c will run the "I2c state engine" - basically a list of states and a delay
	/// value with every state.
	/// 
	/// 1) When the output of the simulated data starts, the state machine is in I2cState.Idle,
	///    with an idleTimeS given by how long we wait before moving to the state I2cState.Start
	///    Generate delays by seeing how much time has elapsed relative to the samples/second
	///    setting given to us at the start of play.
	///    
	/// 2) The next state is I2cState.Start, where SCL is held low while SDA is driven
	///    low and then high to generate a start condition
	///    
	/// 3) The next state is I2cState.Address.  Here we generate the seven bit address code,
	///    followed by the read/write bit for the current direction and the acknowledge bit.
	///    The direction is flipped after every address.
	/// 
	/// 4) We then move to I2cState.BetweenDataIdle, wait a short delay, and then move to
	///    I2cState.Data, which sends the next byte of the data buffer followed by its
	///    acknowledge bit.  After that we move to step 5 (I2cState.Stop).
	/// 
	/// 5) We send a I2cState.Stop condition, and return to I2cState.Idle with a delay
	///    We generate the Stop by pulling SCL high, and using SCL+SDA low to high
	///    
	/// 6) We repeat from step one, in that the GenerateI2c function is called repeatedly with the
	///    generated C# method GenerateSimulatedData that calls us.  You can use the bitNumber
	///    variable to see where you are in the state generation loop.
	///    
	/// </remarks>
	public class I2cGenerator
	{
		#region Internals
		/// <summary>
		/// A b(i)t field for the bits which SDA and SCL will
		/// use (we pick any two bits in the stream); other bits in the mask aren't
		/// changed.  Used in simulation data generation.
		/// </summary>
		int mask;

		/// <summary>
		/// Single-bit masks built from the pin numbers in settings. Reset sets them.
		/// </summary>
		int sdaMask;
		int sclMask;

		int [] i2cData;
		int i2cDataIndex;

		/// <summary>
		/// Time of one sample in seconds = 1/samples per second.
		/// In Setup, we're told the desired samples per second, and this is
		/// then 1/that sample rate.
		/// </summary>
		double sampleTimeS;
		/// <summary>
		/// Time of one I2C bit in seconds.
		/// </summary>
		double bitTimeS;
		/// <summary>
		/// Time between packets in bits
		/// </summary>
		double betweenByteTimeS; 
		/// <summary>
		/// Time elapsed since the last state machine restart in GenerateI2c
		/// </summary>
		double elapsedTimeS;
		/// <summary>
		/// Settings passed to us at construction time
		/// </summary>
		I2cAnalyzerSettings settings;

		/// <summary>
		/// SDA (Serial Data Pin) and SCL (Serial Clock Pin) values, which 
		/// we'll send.  SDA is clocked into a physical device by the 
		/// high-low-high twiddle of SCL.
		/// </summary>
		Binary sda = Binary.High;
		/// <summary>
		/// Reset overwrites both lines with low.
		/// </summary>
		Binary scl = Binary.High;

		/// <summary>
		/// I2c state machine; what do we do next when asked to generate a value?
		/// </summary>
		I2cState state;
		/// <summary>
		/// Starts as Read, the enum's first member. It is flipped after every address, and Reset
		/// does not touch it.
		/// </summary>
		I2cDirection direction;
		/// <summary>
		/// i2c Address
		/// </summary>
		int address = 0x21;

		/// <summary>
		/// Idle time between i2C transactions; the state machine returns to this
		/// time between I2C nonidle states.
		/// </summary>
		double idleTimeS;
		/// <summary>
		/// Positional count in the state machine that we use to work out
		/// where we are up to with data being sent and where we need to move to
		/// next.
		/// </summary>
		int bitNumber;

		/// <summary>
		/// Allow us more control of the mixture of bits we send.
		/// Other states are possible (yet another SDA state for instance),
		/// so this enum gives us a way to control things more easily.
		/// </summary>
		enum I2cState
		{
			Idle,
			Start,
			Stop,
			Address,
			Data,
			BetweenDataIdle
		}
		#endregion

		/// <summary>
		/// Create an I2C simulation data generator
		/// </summary>
		public I2cGenerator()
		{
			// Empty, but here if you need it
		}

		/// <summary>
		/// Set up the I2C simulator generator
		/// </summary>
		/// <param name="_settings">The I2C settings you've created for the simulator
		/// and passed to the analyzer</param>
		/// <param name="_samplesPerS">The number of samples per second of simulated 
		/// data to generate</param>
		public void Setup(I2cAnalyzerSettings _settings, int _samplesPerS)
		{
			settings = _settings;

			// This is one sample's duration. At 1,000,000 samples/s it is 1 µs, so a 2.5 µs bit
			// spans about three samples. A rate of 0 gives infinity rather than an exception.
			sampleTimeS = 1.0 / _samplesPerS;

			// Reset reads the pins and display base from settings, so settings must be assigned
			// first.
			Reset();
		}

		/// <summary>
		/// Set up the IIC simulator generator, but this time with no sample rate set.
		/// </summary>
		/// <param name="_settings">The I2C setting you've created for the simulator and passsed
		/// to the analyser.</param>
		public void Setup(I2cAnalyzerSettings _settings)
		{
			// sampleTimeS is left as it was, so it depends on an earlier call of the other
			// overload.
			settings = _settings;

			Reset();
		}

		/// <summary>
		/// Reset the IIC generator to the idle state.
		/// </summary>
		void Reset()
		{
			// Pin numbers are bit positions in the output byte. The defaults 0 and 1 give masks
			// 0x01 and 0x02.
			sdaMask = 1 << settings.sda;
			sclMask = 1 << settings.scl;

			// Keeps every bit except the two pins, so other channels in existingData pass through
			// unchanged. With the default pins the mask is 0xfc.
			mask = 0xff;
			mask &= ~(sdaMask);
			mask &= ~(sclMask);

			// Simple way to set SCK to something roughly sensible for the samples/second value
			bitTimeS = (1.0 / 400000);

			// 400 kHz gives a 2.5 µs bit, a 12.5 µs idle gap and a 5 µs gap between address and
			// data.
			idleTimeS = bitTimeS * 5;
			betweenByteTimeS = bitTimeS * 2;

			// Restarts the state machine. Elapsed time and bit count must be zero so the first
			// phase gets its full length.
			state = I2cState.Idle;
			elapsedTimeS = 0;
			bitNumber = 0;
			sda = Binary.Low;
			scl = Binary.Low;

			// Work out the data we want to send based on what the Analyzer wants to see
			switch (settings.displayBase)
			{
				// Payload length follows the base: 64, 100 or 256 counting values, or one value
				// per character for ASCII. A base not listed here leaves i2cData as it was.
				case DisplayBase.Octal:
					i2cData = new int[64];  // 64 values
					for (int i = 0; i < 64; i++)
						i2cData[i] = i;
					break;
				case DisplayBase.Decimal:
					i2cData = new int[100];
					for (int i = 0; i < 100; i++)
						i2cData[i] = i;
					break;
				case DisplayBase.Hexadecimal:
					i2cData = new int[256];
					for (int i = 0; i < 256; i++)
						i2cData[i] = i;
					break;
				case DisplayBase.ASCII:
					// Each character's code becomes one payload value. Data sends only its low
					// eight bits.
					string asciiText = "Primum non nocere. ";
					int length = asciiText.Length;
					i2cData = new int[length];
					for (int i = 0; i < length; i++)
						i2cData[i] = asciiText[i];
					break;
			}

			// The payload always restarts from its first value.
			i2cDataIndex = 0;
		}

		/// <summary>
		/// This function is called for you as simulation data is needed.  
		/// </summary>
		/// <param name="existingData">The data we should add to the simulation results data
		/// to fake the presence of an I2C line.</param>
		/// <remarks>
		/// The easiest approach with this code is to take the existing simulation data,
		/// mask off the SDA and SCL bits and then add the simulation data to it
		/// </remarks>
		public void GenerateSimulatedData(ref byte existingData)
		{
			// First, mask off the SDA and SCL bits of the simulation data.
			existingData = (byte)(existingData & mask);
			// Then, add an I2C value to it.
			existingData = (byte)(existingData | GenerateI2c());
		}

		#region I2C Functions

		/// <summary>
		/// Idle for some time.  
		/// </summary>
		/// <param name="delayS">The time to idle in seconds, passed in by the user depending on the
		/// phase of the i2c simulation test they're in.</param>
		bool Idle(double delayS)
		{
			// Each call stands for one sample.
			elapsedTimeS += sampleTimeS;

			if (elapsedTimeS >= delayS)
			{
				// Subtracting the delay instead of zeroing carries the overshoot into the next
				// state, so rounding to whole samples does not accumulate. With 1 µs samples and a
				// 12.5 µs delay, this is true on the 13th call with 0.5 µs carried.
				elapsedTimeS -= delayS;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Generate an I2C Start bit.
		/// </summary>
		/// <returns>true if the start bit has been generated, false if not.</returns>
		/// <remarks>
		/// Generate a start condition
		/// </remarks>
		bool Start()
		{
			elapsedTimeS += sampleTimeS;
			
			// SCL stays low for the whole phase. SDA is low for the first bit time and high for
			// the second.
			scl = Binary.Low;

			// Pull the SDA line low whilst SCL remains low, after the idle time
			if (elapsedTimeS < bitTimeS)
				sda = Binary.Low;
			// then drive the SDA line high.
			else if (elapsedTimeS < 2 * bitTimeS)
				sda = Binary.High;
			// this cycle is finished.
			else
			{
				// The phase lasts two bit times in total, and the overshoot carries into Address.
				elapsedTimeS -= 2 * bitTimeS;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Generate an I2C bus address
		/// </summary>
		/// <param name="_address">The address to send - we're only using 7 bits here.</param>
		/// <returns>true if the address has finshed, false if not.</returns>
		bool Address(int _address, I2cDirection direction, I2cAcknowledge acknowlage)
		{
			// Address bits go most significant first, index 6 down to 0. bitNumber only advances
			// once a whole bit has been sent, and each call is one sample. With 0x21 the order is
			// 0,1,0,0,0,0,1.
			if (bitNumber < 7)
			{
				if (Bit(6 - bitNumber, _address))
					bitNumber += 1;
			}
			// if we're here, we only have 2 bits to set, which is the read/write bit of the address
			// followed by the acknowlage.
			else if (bitNumber == 7)
			{
				// work out if the send bit is a zero or one?
				Binary value;
				// Read is driven low and Write high. The packing in GenerateI2c turns low into a
				// set output bit.
				if (direction == I2cDirection.Read)
					value = Binary.Low;
				else
					value = Binary.High;

				// now send the read/write bit
				if (Bit(value))
					bitNumber += 1;
			}
			else if (bitNumber == 8)
			{
				// The acknowledge comes from the caller. NoAck is driven low and Ack high.
				Binary value;
				// work out if the send bit is a zero or one?
				if (acknowlage == I2cAcknowledge.NoAck)
					value = Binary.Low;
				else
					value = Binary.High;

				if (Bit(value))
				{
					// Cleared here so the Data phase starts from its first bit.
					bitNumber = 0;
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Create an I2C data bit.
		/// </summary>
		/// <param name="data">The data to send - we're sending eight bits</param>
		/// <param name="acknowlage">The 'acknowlage' to send after the bits.
		/// See the description of the state machine to understand when this bit is effective.</param>
		/// <returns>True when the result has been generated, false if not</returns>
		bool Data(int data, I2cAcknowledge acknowlage)
		{
			// Eight bits go most significant first, index 7 down to 0. Only the low eight bits of
			// data are sent.
			if (bitNumber < 8)
			{
				if (Bit(7 - bitNumber, data))
					bitNumber += 1;
			}
			// if we're here, we only have the acknowlage bit to set.
			else if (bitNumber == 8)
			{
				Binary value;
				// work out if the send bit is a zero or one?
				if (acknowlage == I2cAcknowledge.NoAck)
					value = Binary.Low;
				else
					value = Binary.High;

				if (Bit(value))
				{
					// Cleared so the next Address starts at bit 0.
					bitNumber = 0;
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Work out how many bits to send to generate an I2C stop condition.
		/// </summary>
		/// <returns>True when the I2C has been generated, false if not</returns>
		bool Stop()
		{
			// once the transaction is done, reset the I2c Clock, and send
			// a delay between the end of the clock and the end of the data so it's visibly
			// different on the screen.
			elapsedTimeS += sampleTimeS;

			// wait a bit before starting the stop condition.
			if (elapsedTimeS < bitTimeS / 10)
				scl = Binary.High;
			// have created the bit, so data can be set high.
			else if (elapsedTimeS < bitTimeS / 2)
			{
				scl = Binary.High;
				sda = Binary.High;
			}
			// now pull the clock low
			else if (elapsedTimeS < bitTimeS)
			{
				scl = Binary.Low;
				sda = Binary.High;
			}
			// pull sda low while the clock is low.
			else if (elapsedTimeS < bitTimeS * 1.5)
			{
				scl = Binary.Low;
				sda = Binary.Low;
			}
			else
			{
				// Stop lasts 1.5 bit times. SCL is high for the first tenth, then both lines are
				// high up to half a bit, then SCL is low with SDA high, then both are low. The
				// overshoot carries into Idle.
				elapsedTimeS -= bitTimeS * 1.5;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Work out how many SCL edges / samples to send for an I2C bit and then do it.
		/// </summary>
		/// <param name="val">The value we want sent while SCL is toggled.</param>
		/// <returns>True when the bit has been generated, false if not</returns>
		bool Bit(Binary val)
		{
			elapsedTimeS += sampleTimeS;

			// Within one bit time, SCL is high with SDA unchanged for the first tenth. SDA then
			// takes val while SCL stays high until half a bit, and SCL is low for the rest. With a
			// 2.5 µs bit, the changes fall at 0.25 µs and 1.25 µs.
			if (elapsedTimeS < bitTimeS / 10)
				scl = Binary.High;
			// have created the bit, so data can be set.
			else if (elapsedTimeS < bitTimeS / 2)
			{
				scl = Binary.High;
				sda = val;
			}
			// now pull the clock low
			else if (elapsedTimeS < bitTimeS)
			{
				scl = Binary.Low;
				sda = val;
			}
			// low twiddling of the clock - this bit is done.
			else
			{
				// Carrying the overshoot keeps consecutive bits aligned to bitTimeS.
				elapsedTimeS -= bitTimeS;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Send a bit given the value and its postition in the enclosing bit string - can we send it?
		/// </summary>
		/// <remarks>
		/// This function is used when generating bits to order, such as sending the most
		/// significant bit of an eight bit value first
		/// </remarks>
		/// <param name="index"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		bool Bit(int index, int value)
		{
			// A set bit is driven low, and GenerateI2c packs low as a set bit, so data bits appear
			// uninverted in the output byte.
			Binary val;
			
			// if the value & bit we're on is set, drive the line low (which sets the output bit), else high
			if ((value & (0x01 << index)) != 0)
				val = Binary.Low;
			else
				val = Binary.High;

			return Bit(val);
		}
		#endregion

		/// <summary>
		/// Function that gets called to work out the next I2C line data that we wish to
		/// generate.  Called repeatedly to fill the results buffer with simulation data.
		/// </summary>
		/// <returns>The I2C SDA and SCL data we need to send as an 8 bit packed
		/// value through our SimulationDataGenerator</returns>
		byte GenerateI2c()
		{
			// Data advances the index past the last value, so it is wrapped here before the next
			// read.
			if (i2cDataIndex >= i2cData.Length)
				i2cDataIndex = 0;

			// This code comes out of the state machine design in the class notes.
			// Each state works out how many samples to send until the state machine
			// is ready to move to the next one.
			switch (state)
			{
				case I2cState.Idle:
						if (Idle(idleTimeS))
							state = I2cState.Start;
					break;
				case I2cState.Start:
					if (Start())
					{
						state = I2cState.Address;
					}
					break;
				case I2cState.Address:
					// send bytes in 8 bit chunks only
					if (Address(address,direction, I2cAcknowledge.Ack))
					{
						state = I2cState.BetweenDataIdle;
						// Flipped once per completed address, so successive transactions alternate
						// Read, Write, Read.
						if (direction == I2cDirection.Write)
							direction = I2cDirection.Read;
						else
							direction = I2cDirection.Write;
					}
					break;
				case I2cState.BetweenDataIdle:
					if (Idle(betweenByteTimeS))
						state = I2cState.Data;
					break;

				case I2cState.Data:
					// The index advances only after all eight bits and the acknowledge, so each
					// transaction carries exactly one payload value.
					if (Data(i2cData[i2cDataIndex], I2cAcknowledge.Ack))
					{
						state = I2cState.Stop;
						i2cDataIndex += 1;
					}
					break;

				case I2cState.Stop:
					if (Stop())
					{
						state = I2cState.Idle;
					}
					break;
			}

			// We need to return a packed 8 bit value, with our SCL and SDA
			// values put at the bit positions we're using.  
			int val = 0;

			// A pin's bit is set when its line is low. With the default pins, both lines low gives
			// 0x03 and both high gives 0x00.
			if (sda == Binary.Low)
				val |= sdaMask;

			if (scl == Binary.Low)
				val |= sclMask;

			return ((byte)val);  // we're done.
		}


		/// <summary>
		/// Toggle a Binary value between high and low
		/// </summary>
		Binary Toggle(Binary bit)
		{
			if (bit == Binary.Low)
				return Binary.High;
			else
				return Binary.Low;
		}

		/// <summary>
		/// Work out if a number is odd or even.  
		/// </summary>
		/// <param name="num"></param>
		/// <returns></returns>
		bool IsOdd(int num)
		{
			if ((num & 0x01) != 0)
				return true;
			else
				return false;
		}

		/// <summary>
		/// Work out if a number is even.
		/// </summary>
		/// <param name="num"></param>
		/// <returns></returns>
		bool IsEven(int num)
		{
			if ((num & 0x01) == 0)
				return true;
			else
				return false;
		}
	}
}

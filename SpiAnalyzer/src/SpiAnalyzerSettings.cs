using System;
using System.Runtime.Serialization;

namespace Logic
{
	[Serializable, KnownType(typeof(DisplayBase)), KnownType(typeof(Binary)), KnownType(typeof(ShiftOrder)), KnownType(typeof(EdgeSide))]//required for settings serialization
	public class SpiAnalyzerSettings : ISerializable
	{
		//these are the member that will be visible in the options panel of the analyzer
		public int mosi;//this analyzer will remember which channel to use based on this number
		public int miso;
		public int clock;
		public int enable;
		public Binary enableActiveState;
		public ShiftOrder shiftOrder;
		public int bitsPerTransfer;
		public Binary clockBaseValue;
		public EdgeSide clockSampleEdge;

		public DisplayBase displayBase;


		/// <summary>
		/// The default channels 0 to 3 are all different, one per bus wire.
		/// </summary>
		public SpiAnalyzerSettings()
		{
			//set default values
			mosi = 0;
			miso = 1;
			clock = 2;
			enable = 3;
			displayBase = DisplayBase.Hexadecimal;

			//great for a chip-select, or clock-ready pin
			enableActiveState = Binary.Low;
			//this is usally correct
			shiftOrder = ShiftOrder.MsbFirst;
			//this is also correct most of the time
			//8 bit transfers
			bitsPerTransfer = 8;
			//Normally 0 (mode 0,1).  1 when in mode 2,3.
			clockBaseValue = Binary.High;
			//Normally we sample off the rising edge of the clock for mode 0,2, normally falling for 1,3
			clockSampleEdge = EdgeSide.Leading;
		}

		#region ISerializable Members

		/// <summary>
		/// Used when saved options are restored; every key read here must match a key written in
		/// GetObjectData, because GetValue throws when a name is missing.
		/// </summary>
		public SpiAnalyzerSettings( SerializationInfo info, StreamingContext context )
		{
			this.mosi = (int)info.GetValue( "mosi", typeof( int ) );
			this.miso = (int)info.GetValue( "miso", typeof( int ) );
			this.clock = (int)info.GetValue( "clock", typeof( int ) );
			this.enable = (int)info.GetValue( "enable", typeof( int ) );
			// Enum values are saved along with their type, so renaming an enum type breaks
			// restoring earlier saves.
			this.displayBase = (DisplayBase)info.GetValue( "displayBase", typeof( DisplayBase ) );

			this.enableActiveState = (Binary)info.GetValue( "enableActiveState", typeof( Binary ) );
			this.shiftOrder = (ShiftOrder)info.GetValue( "shiftOrder", typeof( ShiftOrder ) );
			this.bitsPerTransfer = (int)info.GetValue( "bitsPerTransfer", typeof( int ) );
			this.clockBaseValue = (Binary)info.GetValue( "clockBaseValue", typeof( Binary ) );
			this.clockSampleEdge = (EdgeSide)info.GetValue( "clockSampleEdge", typeof( EdgeSide ) );
			
		}
		/// <summary>
		/// These key names are the saved format, so renaming one, or adding a field without
		/// handling older saves, makes restoring fail.
		/// </summary>
		public void GetObjectData( SerializationInfo info, StreamingContext context )
		{
			info.AddValue( "mosi", this.mosi );
			info.AddValue( "miso", this.miso );
			info.AddValue( "clock", this.clock );
			info.AddValue( "enable", this.enable );
			info.AddValue( "displayBase", this.displayBase );

			info.AddValue( "enableActiveState", this.enableActiveState );
			info.AddValue( "shiftOrder", this.shiftOrder );
			info.AddValue( "bitsPerTransfer", this.bitsPerTransfer );
			info.AddValue( "clockBaseValue", this.clockBaseValue );
			info.AddValue( "clockSampleEdge", this.clockSampleEdge );
		}
		#endregion
	}
}

using System;
using System.Runtime.Serialization;

namespace Logic
{
	[Serializable]	// needed to save this class into the application framework DataSettings
	public class I2cAnalyzerSettings: ISerializable
	{
		#region Public Fields

		public int sda;
		public int scl;
		public DisplayBase displayBase;
		public AddressDisplayMode addressDisplayMode;

		// if you need to add settings for your analyzer, you must do this:
		// 0) Declare the setting variables - done above
		// 1) adjust the constructor to initialize the default values
		// 2) adjust the constructor that takes SerializationInfo so you can load your settings.
		// 3) adjust GetObjectData so that your settings are saved.
		// 4) Add a control of some type that lets the user modify the settings
		// 5) You're adjusting the variables declared in 0) with the UI
		#endregion

		#region Construction and Destruction

		public I2cAnalyzerSettings()
		{
			// Pin numbers are bit positions. The generator shifts 1 by them to build its masks.
			sda = 0; //"SDA Pin"
			scl = 1; // SCL Pin"
			displayBase = DisplayBase.Hexadecimal;
			// The new analyzer interface allows us to specify how the write/read and acknlowage bits
			// are displayed in the analyzer position on screen.  Some analyzers (like those for
			// serial lines) have a display mode, some don't.
			addressDisplayMode = AddressDisplayMode.Address8d;		// new setting
		}

		// During load, we reinstate the settings from the file to the object structure
		// Normally, you wouldn't need to touch this code, but I kept it here so you
		// could see what's there, and how it applies to the items you declared above.
		public I2cAnalyzerSettings(SerializationInfo info, StreamingContext context)
		{
			// These keys must match the names written in GetObjectData. A missing key makes
			// GetValue throw, which fails the load.
			sda = (int)info.GetValue("sda", typeof(int));
			scl = (int)info.GetValue("scl", typeof(int));
			displayBase = (DisplayBase)info.GetValue("displayBase", typeof(DisplayBase));

			// new settings for new analyzers.  We added this in a new version of the
			// analyzer, so we need to make sure we could convert old saved settings (in this 
			// case, take the default value.)
			try
			{
				// Settings saved without this key still load. Any failure here falls back to
				// Address8d, the same as the constructor default.
				addressDisplayMode = (AddressDisplayMode)info.GetValue("addressDisplayMode", typeof(AddressDisplayMode));
			}
			catch
			{
				addressDisplayMode = AddressDisplayMode.Address8d;
			}
		}

		// During save, we place the settings from the object structure into the file
		// Normally, you wouldn't need to touch this code, but I kept it here so you
		// could see what's there, and how it applies to the items you declared above.
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("sda", sda);
			info.AddValue("scl", scl);
			info.AddValue("displayBase", displayBase);
			// Written on every save, so the fallback above only applies to files saved without the
			// key.
			info.AddValue("addressDisplayMode", addressDisplayMode);
		}
		#endregion

		/// <summary>
		/// Address display mode
		/// Read/write and acknowlage values can be shown in their enclosing display, or in a 8 bit mode
		/// for alignment.
		/// </summary>
		public enum AddressDisplayMode
		{
			Address7,	//as 7 bit address
			Address8,	// as an eight bit address
			Address8d	// as above, but display read/write/acknowlage
		}
	}
}

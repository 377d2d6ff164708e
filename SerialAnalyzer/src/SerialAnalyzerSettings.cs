/*
 * Holds the user-chosen serial decoding options (bit order, word size, bit rate, parity, stop
 * bits, idle level, inversion, autobaud and display base) and saves and restores them through
 * .NET's ISerializable pattern. GetObjectData writes each field under a string key, and the
 * deserialization constructor reads the same keys back.
 */
using System;
using System.Runtime.Serialization;

namespace Logic
{
    [Serializable]
	public class SerialAnalyzerSettings : ISerializable
	{
        public int serial;
        public ShiftOrder shiftOrder;
        public int bitsPerTransfer;
        public int bitRate;
        public Boolean useAutobaud;
        public Parity parity;
        public Double stopBits;
        public Binary idleState;
        public Boolean inverted;
        public DisplayBase displayBase;

        /// <summary>
        /// displayBase is not assigned here, so a new instance keeps the enum's zero value until
        /// something sets it.
        /// </summary>
        public SerialAnalyzerSettings()
		{
            // default configurations, for e.g. when the user adds a new analyzer...
			serial = 0;
            shiftOrder = ShiftOrder.LsbFirst;
			bitsPerTransfer = 8;
            bitRate = 9600;
			parity = Parity.None;
			stopBits = 1.000;
			idleState = Binary.High;
			useAutobaud = false;
			inverted = false;
		}
        /// <summary>
        /// Every key except the last two must be present, or GetValue throws and deserialization
        /// fails.
        /// </summary>
        public SerialAnalyzerSettings(SerializationInfo info, StreamingContext context)
        {
            serial = (int)info.GetValue("serial", typeof(int));
            shiftOrder = (ShiftOrder)info.GetValue("shiftOrder", typeof(ShiftOrder));
            bitsPerTransfer = (int)info.GetValue("bitsPerTransfer", typeof(int));
            bitRate = (int)info.GetValue("bitRate", typeof(int));
            parity = (Parity)info.GetValue("parity", typeof(Parity));
            stopBits = (Double)info.GetValue("stopBits", typeof(Double));
            idleState = (Binary)info.GetValue("idleState", typeof(Binary));
            displayBase = (DisplayBase)info.GetValue("displayBase", typeof(DisplayBase));
            // If the "useAutobaud" entry is missing or unreadable, the exception is swallowed and
            // the flag falls back to false instead of aborting the load.
            try {
                this.useAutobaud = (bool)info.GetValue("useAutobaud", typeof(bool));
            } catch {
                this.useAutobaud = false;
            }
            try {
                this.inverted = (bool)info.GetValue("inverted", typeof(bool));
            } catch {
                this.inverted = false;
            }
        }



        /// <summary>
        /// Each key written here must match the string the deserialization constructor reads;
        /// renaming one on only one side breaks loading.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("serial", serial);
            info.AddValue("shiftOrder", shiftOrder);
            info.AddValue("bitsPerTransfer", bitsPerTransfer);
            info.AddValue("bitRate", bitRate);
            info.AddValue("parity", parity);
            info.AddValue("stopBits", stopBits);
            info.AddValue("idleState", idleState);
            info.AddValue("displayBase", displayBase);
            info.AddValue("useAutobaud", useAutobaud);
            info.AddValue("inverted", inverted);
        }
	}
}

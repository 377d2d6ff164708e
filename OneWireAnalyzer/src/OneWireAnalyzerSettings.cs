using System;
using System.Runtime.Serialization;

namespace Logic
{
    /// <summary>
    /// Saved through ISerializable, so the key names in GetObjectData must match those the
    /// deserializing constructor reads back.
    /// </summary>
    [Serializable]
    public class OneWireAnalyzerSettings : ISerializable
    {
        public int oneWire;
        public DisplayBase displayBase;

        public OneWireAnalyzerSettings()
        {
            oneWire = 0;
            displayBase = DisplayBase.Hexadecimal;
        }

        public OneWireAnalyzerSettings(SerializationInfo info, StreamingContext context)
        {
            oneWire = (int)info.GetValue("oneWire", typeof(int));
            displayBase = (DisplayBase)info.GetValue("displayBase", typeof(DisplayBase));
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("oneWire", oneWire);
            info.AddValue("displayBase", displayBase);
        }
    }
}

using System;
using System.Runtime.Serialization;

namespace Logic
{
    // Settings class that is serialized. If you need GUI to edit settings, you also need once
    // instance of settings class per one GUI settings window instance.
    [Serializable, KnownType(typeof(DisplayBase))]
    public class UNIOAnalyzerSettings : ISerializable
    {
        public int scio;
        public DisplayBase displayBase;

        public UNIOAnalyzerSettings()
        {
            // Defaults when nothing is loaded: channel 0, hex display.
            this.scio = 0;
            this.displayBase = DisplayBase.Hexadecimal;
        }

        // Deserialize
        public UNIOAnalyzerSettings(SerializationInfo info, StreamingContext context)
        {
            // Key names and types must match those written in GetObjectData; a missing key makes
            // GetValue throw, so renaming one breaks loading of saved settings.
            this.scio = (int)info.GetValue("scio", typeof(int));
            this.displayBase = (DisplayBase)info.GetValue("displayBase", typeof(DisplayBase));
        }

        // Serialize
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("scio", this.scio);
            info.AddValue("displayBase", this.displayBase);
        }
    }
}

/*
 * Reads an optional text file in the user's application data folder and turns each of three flags
 * on when its phrase appears anywhere in that text. A missing file leaves all three flags false.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows.Forms;

namespace Logic
{
    class Cheats
    {
        bool loadDefaultCypressEeprom;
        bool loadDefaultCypressFirmware;
        bool performValidityCheck;

        public bool LoadDefaultCypressEeprom { get { return loadDefaultCypressEeprom; } }
        public bool LoadDefaultCypressFirmware { get { return loadDefaultCypressFirmware; } }
        public bool PerformValidityCheck { get { return performValidityCheck; } }

        public Cheats()
        {
            string filePath = Application.UserAppDataPath + "\\LogicCheats.txt";
            if (!File.Exists(filePath))
                return;
            string text = File.ReadAllText(filePath);

            if (text.Contains("Load default cypress part with firmware."))
                loadDefaultCypressFirmware = true;
            if (text.Contains("Load default cypress Eeprom."))
                loadDefaultCypressEeprom = true;
            if (text.Contains("Perform validity check on sampled data."))
                performValidityCheck = true;

            // These checks must run after the ones above. A line starting with // still contains
            // the plain phrase, so it first sets the flag, and this check then clears it. The flag
            // stays off even if an uncommented copy of the phrase is also in the file.
            if (text.Contains("//Load default cypress part with firmware."))
                loadDefaultCypressFirmware = false;
            if (text.Contains("//Load default cypress Eeprom."))
                loadDefaultCypressEeprom = false;
            if (text.Contains("//Perform validity check on sampled data."))
                performValidityCheck = false;


        }

    }
}

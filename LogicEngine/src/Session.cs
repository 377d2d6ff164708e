/*
 * Keeps an application's settings and trigger in one binary file, loading it when a session is
 * built and writing it back on request. The constructor adds a fixed file name to the given path
 * and loads that file. If the file is missing, empty or unreadable, it builds fresh defaults and
 * writes them straight back. Save and Load stream LogicSettings first and the trigger second, so
 * both must keep that order. LogicSettings controls its own serialized form through named keys,
 * checks capture values through its property setters, and fills in defaults for keys absent from
 * stored data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Drawing;

namespace Logic
{
    public class Session
    {
        public SimpleTrigger trigger;
        public LogicSettings logicSettings;
        private string filePath;

        public Session(string path)
        {
            // The path is joined with no separator added, so it must already end in one; a
            // directory path ending in a slash yields session.logicsession inside that directory.
            filePath = path + "session.logicsession";
            // The constructor can throw, because writing the defaults goes through SaveNormal,
            // which asks Save to rethrow any failure.
            LoadNormal();
        }

        /// <summary>
        /// Returns true on success; on any failure the stream is closed and the method either
        /// returns false or rethrows the exception, as allowException chooses.
        /// </summary>
        public bool Save(string filePath, bool allowException)
        {
            Stream s = null;
            try {
                s = File.Open(filePath, FileMode.OpenOrCreate);
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter f = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                // Settings go first and the trigger second; Load reads them back in this same
                // order, so changing the order on one side breaks reading of every file written by
                // the other.
                f.Serialize(s, logicSettings);
                f.Serialize(s, trigger);
                s.Close();
            }
            catch (Exception e)
            {
                if (s != null)
                    s.Close();
                if (allowException == false)
                    return false;
                else
                    throw e;
            }
            return true; //SUCCESS
        }

        public void Save()
        {
            SaveNormal();
        }

        /// <summary>
        /// Replaces logicSettings and trigger from the file; a false result, or an exception when
        /// allowException is true, means the file could not be opened, was empty or did not
        /// deserialize.
        /// </summary>
        public bool Load(string filePath, bool allowException)
        {
            Stream s = null;
            try {
                s = File.Open(filePath, FileMode.Open);
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                // The binder is given the three types this stream holds: the settings, the trigger
                // and the list of analyzer names stored inside the settings.
                bFormatter.Binder = new AllowedTypesBinder(typeof(LogicSettings), typeof(SimpleTrigger), typeof(List<string>));
                // An empty file is reported as a failure instead of being passed to the formatter.
                if (s.Length > 0) {
                    // If the settings deserialize but the trigger fails, logicSettings has already
                    // been replaced while trigger keeps its old value, and the method still
                    // reports failure.
                    logicSettings = (LogicSettings)bFormatter.Deserialize(s);
                    trigger = (SimpleTrigger)bFormatter.Deserialize(s);
                } else { //nothing in file
                    if (s != null)
                        s.Close();
                    if (allowException == false)
                        return false;
                    else
                        throw new Exception("File must not be empty: " + filePath);
                }

                s.Close();
            }
            catch (Exception e) {
                if (s != null)
                    s.Close();
                if (allowException == false)
                    return false;
                else
                    throw e;
            }
            return true; //success
        }

        public string GetSessionFile()
        {
            return filePath;
        }

        private void SaveNormal()
        {
            // Passing true makes a write failure reach the caller instead of being reported as
            // false.
            Save(filePath, true);
        }

        private void LoadNormal()
        {
            // A first run has no file, so defaults are built and saved at once, and later sessions
            // find a file.
            if (File.Exists(filePath) == false)
            {
                SetDefaults();
                SaveNormal();
                return;
            }
            // Passing false turns every read failure into a return value, so a damaged or empty
            // file is overwritten with defaults instead of stopping the session.
            bool Success = Load(filePath, false);
            if (Success == false)
            {
                SetDefaults();
                SaveNormal();
            }
        }

        private void SetDefaults()
        {
            logicSettings = new LogicSettings();
            trigger = new SimpleTrigger();
        }

    }

    /// <summary>
    /// Serialization goes through GetObjectData and the matching constructor, so every key written
    /// there must be read back here under the same name.
    /// </summary>
    [Serializable]
    public class LogicSettings : System.Runtime.Serialization.ISerializable
    {
        private int sampleRateHz;
        private int samplesToCollectPostTrigger;
        private int samplesToCollectPreTrigger;
        public string[] signalNames;
        public System.Collections.Generic.List<string> analyzerNames;
        public int windowWidth;
        public int windowTop;
        public int windowLeft;
        public bool useGlass;
        public bool dontShowScreenshotRegionMessageBox;
        public bool checkForUpdates;
        public bool promptToChangeAnalyzerNames;
        public bool copyScreenshotsToClipboard;

        public bool showMetaDataWidth;
        public bool showMetaDataPeriod;
        public bool showMetaDataDuty;
        public bool showMetaDataFreq;
        public bool showMetaDataByte;
        public bool showMetaDataTimingMarkers;

        public int SampleRateHz
        {
            get
            {
                return sampleRateHz;
            }
            set
            {
                // The rate must divide 48000000 exactly, and the divider, which is the quotient
                // minus one, must lie in 1..254. For example, 1000000 gives 48 - 1 = 47 and is
                // accepted, 24000000 gives 1 and is accepted, and 48000000 gives 0 and is
                // rejected. A value of 0 fails with a divide-by-zero exception before any check.
                if ((48000000 % value) == 0)
                {
                    int divider = (48000000 / value) - 1;

                    if (divider < 1 || divider > 254)
                        throw new Exception("invalid SampleRateHz was provided");

                    sampleRateHz = value;
                }
                else
                    throw new Exception("invalid SampleRateHz was provided");
            }
        }

        public int SamplesToCollectPostTrigger
        {
            get
            {
                return samplesToCollectPostTrigger;
            }
            set
            {
                // At least one sample must follow the trigger, while the pre-trigger count below
                // may be zero.
                if (value > 0)
                    samplesToCollectPostTrigger = value;
                else
                    throw new Exception("samplesToCollectTotal can not be zero or negative");
            }
        }

        public int SamplesToCollectPreTrigger
        {
            get
            {
                return samplesToCollectPreTrigger;
            }
            set
            {
                if (value >= 0)
                    samplesToCollectPreTrigger = value;
                else
                    throw new Exception("samplesToCollectPreTrigger can not be negative");
            }
        }

        public LogicSettings()
        {
            //we can use the setter functions to do error checking for us
            SampleRateHz = 1000000;
            SamplesToCollectPostTrigger = 1000000;
            SamplesToCollectPreTrigger = 100000;
            signalNames = new string[8];
            for (int i = 0; i < 8; i++)
            {
                int signalnumber = i + 1;
                signalNames[i] = "Input " + signalnumber;
            }
            analyzerNames = new System.Collections.Generic.List<string>();

            // The default window is 800 wide and 454 high, centered on the primary screen. A
            // 1920x1080 screen at the origin gives left (1920 - 800) / 2 = 560 and top (1080 -
            // 454) / 2 = 313.
            this.windowWidth = 800;

            //center the window
            System.Drawing.Rectangle r = Screen.PrimaryScreen.Bounds;
            int windowheight = 454;
            this.windowLeft = ((r.Width - windowWidth) / 2) + r.Left;
            this.windowTop = ((r.Height - windowheight) / 2) + r.Top;

            this.useGlass = GlassHelper.GlassAvailible();
            this.dontShowScreenshotRegionMessageBox = false;
            this.checkForUpdates = true;
            this.promptToChangeAnalyzerNames = true;
            this.copyScreenshotsToClipboard = false;

            this.showMetaDataWidth = true;
            this.showMetaDataPeriod = true;
            this.showMetaDataDuty = false;
            this.showMetaDataFreq = true;
            this.showMetaDataByte = false;
            this.showMetaDataTimingMarkers = true;
        }

        public LogicSettings(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            // The first four keys have no fallback, so a missing key or a rate rejected by the
            // setter throws out of the constructor; Load then returns false and LoadNormal
            // replaces everything with defaults.
            SampleRateHz = (int)info.GetValue("sampleRateHz", typeof(int));
            // The post-trigger count is stored under the key samplesToCollectTotal, matching
            // GetObjectData.
            SamplesToCollectPostTrigger = (int)info.GetValue("samplesToCollectTotal", typeof(int));
            SamplesToCollectPreTrigger = (int)info.GetValue("samplesToCollectPreTrigger", typeof(int));
            signalNames = (string[])info.GetValue("signalNames", typeof(string[]));

            //these "try {}" throw away any exceptions, this just makes this
            //setting optional. saved settings will persist when added

            try
            {
                // The three window values share one try, so if any one is missing, all three fall
                // back to the centered default.
                windowWidth = (int)info.GetValue("windowWidth", typeof(int));
                windowLeft = (int)info.GetValue("windowLeft", typeof(int));
                windowTop = (int)info.GetValue("windowTop", typeof(int));
            }
            catch
            {
                windowWidth = 800;
                //center the window
                System.Drawing.Rectangle r = Screen.PrimaryScreen.Bounds;
                int windowheight = 454;
                windowLeft = ((r.Width - windowWidth) / 2) + r.Left;
                windowTop = ((r.Height - windowheight) / 2) + r.Top;
            }

            try { useGlass = (bool)info.GetValue("useGlass", typeof(bool)); }
            catch { useGlass = false; }

            // The stored key name reads showScreenshotRegionMessageBox while the field is
            // dontShowScreenshotRegionMessageBox; both sides use the same key, so the stored value
            // is the field's value unchanged.
            try { dontShowScreenshotRegionMessageBox = (bool)info.GetValue("showScreenshotRegionMessageBox", typeof(bool)); }
            catch { dontShowScreenshotRegionMessageBox = false; }

            try { analyzerNames = (System.Collections.Generic.List<string>)info.GetValue("analyzerNames", typeof(System.Collections.Generic.List<string>)); }
            catch { analyzerNames = new System.Collections.Generic.List<string>(); }

            try { checkForUpdates = (bool)info.GetValue("checkForUpdates", typeof(bool)); }
            catch { checkForUpdates = true; }

            try { promptToChangeAnalyzerNames = (bool)info.GetValue("promptToChangeAnalyzerNames", typeof(bool)); }
            catch { promptToChangeAnalyzerNames = true; }

            // The six display flags are all-or-nothing: one missing key resets every one of them
            // to its default, including any already read.
            try 
            {
                showMetaDataWidth = (bool)info.GetValue("showMetaDataWidth", typeof(bool));
                showMetaDataPeriod = (bool)info.GetValue("showMetaDataPeriod", typeof(bool));
                showMetaDataDuty = (bool)info.GetValue("showMetaDataDuty", typeof(bool));
                showMetaDataFreq = (bool)info.GetValue("showMetaDataFreq", typeof(bool));
                showMetaDataByte = (bool)info.GetValue("showMetaDataByte", typeof(bool));
                showMetaDataTimingMarkers = (bool)info.GetValue("showMetaDataTimingMarkers", typeof(bool));
            }
            catch 
            {
                showMetaDataWidth = true;
                showMetaDataPeriod = true;
                showMetaDataDuty = false;
                showMetaDataFreq = true;
                showMetaDataByte = false;
                showMetaDataTimingMarkers = true;
            }

            try { copyScreenshotsToClipboard = (bool)info.GetValue("copyScreenshotsToClipboard", typeof(bool)); }
            catch { copyScreenshotsToClipboard = false; }
        }

        public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            // Private backing fields are written directly here, while the constructor reads them
            // back through the validating setters.
            info.AddValue("sampleRateHz", sampleRateHz);
            // This key name must match the one read in the constructor; renaming it on only one
            // side makes every saved file fail to load.
            info.AddValue("samplesToCollectTotal", samplesToCollectPostTrigger);
            info.AddValue("samplesToCollectPreTrigger", samplesToCollectPreTrigger);
            info.AddValue("signalNames", signalNames);
            info.AddValue("windowWidth", windowWidth);
            info.AddValue("windowLeft", windowLeft);
            info.AddValue("windowTop", windowTop);
            info.AddValue("useGlass", useGlass);
            info.AddValue("showScreenshotRegionMessageBox", dontShowScreenshotRegionMessageBox);
            info.AddValue("analyzerNames", analyzerNames);
            info.AddValue("checkForUpdates", checkForUpdates);
            info.AddValue("promptToChangeAnalyzerNames", promptToChangeAnalyzerNames);
            info.AddValue("copyScreenshotsToClipboard", copyScreenshotsToClipboard);

            info.AddValue("showMetaDataWidth", showMetaDataWidth);
            info.AddValue("showMetaDataPeriod", showMetaDataPeriod);
            info.AddValue("showMetaDataDuty", showMetaDataDuty);
            info.AddValue("showMetaDataFreq", showMetaDataFreq);
            info.AddValue("showMetaDataByte", showMetaDataByte);
            info.AddValue("showMetaDataTimingMarkers", showMetaDataTimingMarkers);
        }

    }
}

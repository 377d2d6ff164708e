using AcquisitionEngine;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows;
using System.Windows.Media;

namespace Logic
{
    /// <summary>
    /// Decodes one 1-Wire channel (standard speed) from the widths of its low pulses, and can drive
    /// that channel with simulated traffic. The channel bit set is the released (high) line.
    /// </summary>
    public class OneWireAnalyzer : IAnalyzer
    {
        // A low longer than any presence pulse (up to 240 µs) is a reset (480 µs or more).
        private const double resetMinS = 360e-6;
        // A presence pulse starts 15 to 60 µs after the reset ends.
        private const double presenceWaitMaxS = 60e-6;
        // The master samples a slot 15 µs after its falling edge: a shorter low reads as 1.
        private const double bitOneMaxS = 15e-6;
        private const double slotS = 60e-6;

        bool analyzerNumberSet = false;
        int analyzerNumber;
        Color[] signalColors;

        public event OnAnalyzerProgressDelegate OnAnalyzerProgress;
        public event OnAnalyzerCompleteDelegate OnAnalyzerComplete;

        public String Name { get { return "1-Wire"; } }
        public String ToolTip { get { return "Use this analyzer to decode 1-Wire information in your data."; } }
        public string SettingsFileInUse { get { return settingsFilePath; } }

        //COMMON DATA
        String settingsFilePath;
        OneWireAnalyzerSettings settings;
        AcquisitionResults results;
        Thread analyzerThread;
        List<OneWireFrame> frameList;

        //SIMULATED DATA
        int oneWireMask;
        int mask;
        double[] simSegments;
        int simSegmentIndex;
        double currentWait = 0;
        double timePerSample = 1;

        /// <summary>
        /// One header line, then one line per frame in capture order, its time in seconds from the
        /// trigger.
        /// </summary>
        public String GetCsvData()
        {
            List<String> lines = new List<string>();
            lines.Add("Time [s],Event" + Environment.NewLine);
            foreach (OneWireFrame frame in frameList)
            {
                double time = ((double)frame.displayStartingSample / results.TotalSamples * results.TotalTimeS) - results.PreTriggerTimeS;
                lines.Add(String.Format("\"{0:0.0000000}\"", time) + "," + GetFormattedValue(frame) + Environment.NewLine);
            }
            return String.Join("", lines.ToArray());
        }

        public void Setup(String path, int _analyzerNumber, Color[] _signalColors)
        {
            signalColors = _signalColors;
            analyzerNumber = _analyzerNumber;
            analyzerNumberSet = true;
            settingsFilePath = path + "onewire_analyzer" + analyzerNumber + ".settings";
            Load();
        }

        private void Save()
        {
            Stream stream = File.Open(settingsFilePath, FileMode.Create);
            BinaryFormatter bformatter = new BinaryFormatter();
            bformatter.Serialize(stream, settings);
            stream.Close();

            UpdateSimulationData();
        }

        /// <summary>
        /// A missing or unreadable file is replaced by the defaults.
        /// </summary>
        private void Load()
        {
            if (!File.Exists(settingsFilePath))
            {
                settings = new OneWireAnalyzerSettings();
                Save();
                return;
            }

            Stream stream = File.Open(settingsFilePath, FileMode.Open);
            BinaryFormatter bformatter = new BinaryFormatter();
            bformatter.Binder = new AllowedTypesBinder(typeof(OneWireAnalyzerSettings), typeof(DisplayBase));
            try
            {
                settings = (OneWireAnalyzerSettings)bformatter.Deserialize(stream);
            }
            catch
            {
                stream.Close();
                settings = new OneWireAnalyzerSettings();
                Save();
                return;
            }
            stream.Close();

            UpdateSimulationData();
        }

        /// <summary>
        /// Unless the window is confirmed, the settings it edited are reloaded from disk.
        /// </summary>
        public bool EditSettings(Window owner, bool useGlass, String[] signalNames, int[] signalIndexesAlreadyInUse, bool inSimulationMode)
        {
            if (!analyzerNumberSet) throw new Exception();
            OneWireAnalyzerEditWindow settingsWindow = new OneWireAnalyzerEditWindow(owner, useGlass, settings, signalNames, signalIndexesAlreadyInUse, inSimulationMode);

            if (settingsWindow.CantContinue)
            {
                Load();
                return false;
            }

            settingsWindow.ShowDialog();
            if (settingsWindow.WasSuccessful)
            {
                Save();
                return true;
            }
            Load();
            return false;
        }

        public int[] GetSignalIndexesInUse()
        {
            if (!analyzerNumberSet) throw new Exception();
            return new int[1] { settings.oneWire };
        }

        public String[] GetSuggestedSignalNames()
        {
            if (!analyzerNumberSet) throw new Exception();
            return new String[1] { "1-Wire" };
        }

        public String[] GetProtocolLabels()
        {
            if (!analyzerNumberSet) throw new Exception();
            return new String[1] { "1-Wire" };
        }

        /// <summary>
        /// One sample per µs gives the simulated 6 µs pulse of a 1 bit six samples.
        /// </summary>
        public int GetMinimumSimulationRate()
        {
            return 1000000;
        }

        /// <summary>
        /// Called from another thread than the settings window. The simulation restarts in the idle
        /// before a reset, so each capture begins with a whole transaction.
        /// </summary>
        public void SetupForSimualtedData(int samplesPerS)
        {
            timePerSample = 1 / (double)samplesPerS;
            simSegmentIndex = simSegments.Length - 1;
            currentWait = 0;
        }

        public void GenerateSimulatedData(ref Byte existingData)
        {
            // Only this channel's bit is replaced; other channels' bits in the byte survive.
            existingData &= (Byte)mask;
            currentWait += timePerSample;
            // The overshoot carries into the next segment, so rounding to whole samples does not
            // pile up.
            while (currentWait >= simSegments[simSegmentIndex])
            {
                currentWait -= simSegments[simSegmentIndex];
                simSegmentIndex = (simSegmentIndex + 1) % simSegments.Length;
            }
            // Even segments pull the line low, odd ones release it.
            if ((simSegmentIndex & 1) != 0)
                existingData |= (Byte)oneWireMask;
        }

        /// <summary>
        /// Builds the simulated transaction as durations in seconds, alternately low and high: a
        /// reset, the presence pulse, Skip ROM (0xCC), Read Scratchpad (0xBE) and the nine bytes a
        /// temperature sensor returns after power-up, each bit in a 70 µs slot, LSB first.
        /// </summary>
        private void UpdateSimulationData()
        {
            oneWireMask = 1 << settings.oneWire;
            mask = 0xFF & ~oneWireMask;

            int[] bytes = { 0xCC, 0xBE, 0x50, 0x05, 0x4B, 0x46, 0x7F, 0xFF, 0x0C, 0x10, 0x1C };
            List<double> segments = new List<double> { 480e-6, 30e-6, 120e-6, 330e-6 };
            foreach (int b in bytes)
            {
                for (int bit = 0; bit < 8; bit++)
                {
                    bool one = ((b >> bit) & 1) != 0;
                    segments.Add(one ? 6e-6 : 60e-6);
                    segments.Add(one ? 64e-6 : 10e-6);
                }
            }
            // The last slot's high runs on into 1 ms of idle before the next reset.
            segments[segments.Count - 1] += 1e-3;
            simSegments = segments.ToArray();
        }

        /// <summary>
        /// Runs the decode on a background thread; it throws while the previous one still runs.
        /// </summary>
        public void StartAnalysis(AcquisitionResults _results)
        {
            if (!analyzerNumberSet) throw new Exception();

            if (analyzerThread != null && analyzerThread.IsAlive)
                throw new Exception("thread is still alive");
            results = _results;

            analyzerThread = new Thread(new ThreadStart(AnalyzerThread));
            analyzerThread.IsBackground = true;
            analyzerThread.Priority = ThreadPriority.AboveNormal;
            analyzerThread.Start();
        }

        private void AnalyzerThread()
        {
            frameList = new List<OneWireFrame>();
            DecodeOneWire();
            if (OnAnalyzerComplete != null)
                OnAnalyzerComplete();
        }

        /// <summary>
        /// Each low pulse is classed by its width when the line rises again: a reset, the presence
        /// pulse that follows a reset, or one bit. Eight bits make a byte, LSB first; a reset drops
        /// a byte's partial bits. A capture that starts low ignores that first low.
        /// </summary>
        private void DecodeOneWire()
        {
            int mask = 1 << settings.oneWire;
            int length = results.TotalSamples;
            double sampleDuration = 1 / (double)results.SampleRateHz;
            int slotSamples = (int)(slotS * results.SampleRateHz);

            bool wasHigh = length > 0 && (results.data[0] & mask) != 0;
            int fallSample = -1;
            int resetEndSample = -1;
            int byteStartSample = 0;
            int bitCount = 0;
            int value = 0;

            for (int index = 0; index < length; index++)
            {
                if (index % 100000 == 0)
                    if (OnAnalyzerProgress != null)
                        OnAnalyzerProgress((double)index / length);

                bool high = (results.data[index] & mask) != 0;
                if (wasHigh && !high)
                    fallSample = index;
                else if (!wasHigh && high && fallSample >= 0)
                {
                    double lowS = (index - fallSample) * sampleDuration;
                    if (lowS >= resetMinS)
                    {
                        frameList.Add(new OneWireFrame(fallSample, index, 0, OneWireFrameType.Reset));
                        resetEndSample = index;
                        bitCount = 0;
                    }
                    else if (resetEndSample >= 0 && (fallSample - resetEndSample) * sampleDuration <= presenceWaitMaxS)
                    {
                        frameList.Add(new OneWireFrame(fallSample, index, 0, OneWireFrameType.Presence));
                        resetEndSample = -1;
                    }
                    else
                    {
                        resetEndSample = -1;
                        if (bitCount == 0)
                        {
                            byteStartSample = fallSample;
                            value = 0;
                        }
                        if (lowS < bitOneMaxS)
                            value |= 1 << bitCount;
                        if (++bitCount == 8)
                        {
                            frameList.Add(new OneWireFrame(byteStartSample, Math.Max(index, fallSample + slotSamples), value, OneWireFrameType.Byte));
                            bitCount = 0;
                        }
                    }
                }
                wasHigh = high;
            }
        }

        public void RenderBottom(DrawingContext[] dcs, GraphParamaters graphParamaters)
        {
        }

        /// <summary>
        /// Draws a labelled bubble over each visible frame on the 1-Wire channel's context.
        /// </summary>
        public void RenderTop(DrawingContext[] dcs, GraphParamaters info)
        {
            if (!analyzerNumberSet) throw new Exception();
            if (results == null || frameList == null) throw new Exception();
            if (dcs.Length != 8) throw new Exception();

            DrawingContext dc = dcs[settings.oneWire];
            Pen pen = new Pen(new SolidColorBrush(signalColors[settings.oneWire]), 1);
            SolidColorBrush fill = new SolidColorBrush(Color.FromArgb(200, 0, 0, 0));
            LinearGradientBrush tabBrush = new LinearGradientBrush(Color.FromRgb(150, 150, 150), Colors.Black, 90);

            // Indexed up to a count taken once, since a new analysis may be filling the list.
            List<OneWireFrame> frames = frameList;
            int count = frames.Count;
            for (int i = 0; i < count; i++)
            {
                OneWireFrame frame = frames[i];
                double startS = frame.displayStartingSample / info.SamplesPerS;
                double endS = frame.displayEndingSample / info.SamplesPerS;
                if (endS <= info.GraphStartingTimeS)
                    continue;
                if (startS > info.GraphEndingTimeS)
                    break;
                double width = (endS - startS) * info.PxPerS;
                // Frames narrower than 25 px get no bubble.
                if (width < 25)
                    continue;

                // Whole pixels plus 0.5 put the 1 px outline on pixel centres.
                double left = (int)((startS - info.GraphStartingTimeS) * info.PxPerS) + 0.5;
                double top = -2.5;
                dc.DrawRoundedRectangle(fill, pen, new Rect(left, top, (int)width, 16), 6, 6);
                // The upper half gets the grey-to-black gradient, inside the outline.
                dc.PushClip(new RectangleGeometry(new Rect(left, top, (int)width, 8)));
                dc.DrawRoundedRectangle(tabBrush, null, new Rect(left + 0.5, top + 0.5, (int)width - 1, 15), 5.5, 5.5);
                dc.Pop();

                FormattedText text = new FormattedText(GetFormattedValue(frame), CultureInfo.GetCultureInfo("en-us"), FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, Brushes.White);
                dc.DrawText(text, new Point(left + width / 2 - text.Width / 2, top));
            }
        }

        /// <summary>
        /// A byte in the chosen display base (hex gives "0x0A", signed reads it as -128 to 127),
        /// or the name of a reset or presence pulse.
        /// </summary>
        private String GetFormattedValue(OneWireFrame frame)
        {
            if (frame.type == OneWireFrameType.Reset) return "Reset";
            if (frame.type == OneWireFrameType.Presence) return "Presence";
            switch (settings.displayBase)
            {
                case DisplayBase.Octal: return "o" + Convert.ToString(frame.data, 8);
                case DisplayBase.Signed: return ((sbyte)frame.data).ToString();
                case DisplayBase.Unsigned: return frame.data.ToString();
            }
            return "0x" + String.Format("{0:X2}", frame.data);
        }
    }
}

/*
 * Decodes one asynchronous serial channel from captured 8-bit samples, draws the decoded frames
 * over that channel's graph, exports them as CSV text and can generate a matching simulated
 * signal. Setup builds the per-instance settings path and loads or creates the settings, and each
 * Save also rebuilds the simulator's masks, timings and value sequence, so the generator follows
 * what was last saved. StartAnalysis runs DecodeSerial on a background thread; it may first
 * estimate the bit rate, then walks the samples through an idle, start, data, parity and stop
 * state machine that fills frameList. RenderTop and GetCsvData read frameList and results
 * afterwards, so they need an analysis to have run. SetupForSimualtedData resets the generator,
 * and then each GenerateSimulatedData call advances it by one sample period.
 */
using AcquisitionEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows;
using System.Windows.Media;

namespace Logic
{
    /// <summary>
    /// Decodes one asynchronous serial channel from 8-bit samples and can also drive that channel
    /// with simulated frames. Throughout this file Binary.High stands for the channel bit being set
    /// and Binary.Low for it being clear, before any inversion. The decoder, the simulator and the
    /// parity code all rely on that mapping.
    /// </summary>
    public class SerialAnalyzer : IAnalyzer
    {
        /// <summary>
        /// Set only by Setup; most public methods throw while it is false, so Setup has to be
        /// called before them.
        /// </summary>
        bool analyzerNumberSet = false;
        int analyzerNumber;
        Color[] signalColors;


        /// <summary>
        /// Progress is raised from the analysis thread with the fraction of samples done, from 0 up
        /// to below 1; completion is raised on the same thread once decoding ends.
        /// </summary>
        public event OnAnalyzerProgressDelegate OnAnalyzerProgress;
        public event OnAnalyzerCompleteDelegate OnAnalyzerComplete;

        public String Name { get { return "Asynchronous Serial"; } }
        public String ToolTip { get { return "Use this analyzer to decode Asynchronous Serial information in your data."; } }
        public string SettingsFileInUse { get { return settingsFilePath; } }

        /// <summary>
        /// Builds one header line and one line per decoded frame, each ending in a newline, then
        /// joins them with no separator. It reads frameList and results, which only exist after
        /// StartAnalysis, so it needs an analysis first.
        /// </summary>
        public String GetCsvData()
        {
            List<String> lines = new List<string>();
            lines.Add("Time [s],Serial Data,Parity Error,Framing Error" + Environment.NewLine);
            double time;
            String timeText, dataText, parityText, framingText;
            foreach (SerialFrame frame in frameList )
            {
                // Converts the frame's sample position to seconds relative to the trigger.
                // Example: sample 500000 of 1000000 in a 1 s capture with 0.1 s pre-trigger gives
                // 0.5 - 0.1 = 0.4 s.
                time = ((double)frame.displayStartingSample / results.TotalSamples * results.TotalTimeS) - results.PreTriggerTimeS;
                // The time is quoted and printed with seven decimals, so 0.4 becomes "0.4000000"
                // with its quotes.
                timeText = String.Format("\"{0:0.0000000}\"", time);
                dataText = "," + GetFormattedValue(frame.serialData);
                // Empty error columns still get their comma, so every row has the same four
                // columns as the header.
                parityText = ",";
                if (frame.parityError) parityText = ",Parity Error";
                framingText = ",";
                if (frame.framingError) framingText = ",Framing Error";
                lines.Add(timeText + dataText + parityText + framingText + Environment.NewLine);
            }

            return String.Join("", lines.ToArray());
        }


        //COMMON DATA
        String settingsFilePath;
        /// <summary>
        /// Shared by the decoder, the simulator and the renderer; Load and EditSettings can replace
        /// this object with one read from disk.
        /// </summary>
        SerialAnalyzerSettings settings;
        /// <summary>
        /// Set by StartAnalysis and read by the decoding thread, by GetCsvData and by RenderTop.
        /// </summary>
        AcquisitionResults results;
        GraphParamaters info;
        /// <summary>
        /// Kept so StartAnalysis can refuse to start while a previous decode is still running.
        /// </summary>
        Thread analyzerThread;

        //RENDER DATA
        List<SerialFrame> frameList;

        //RENDERING DATA
        double graphTopY, graphBottomY, graphMidY;

        //SIMULATED DATA
        int samplesPerSForSimulation = 8000000;
        /// <summary>
        /// Channel bit of the serial line, built by UpdateSimulationData from settings.serial.
        /// </summary>
        int serialMask;
        /// <summary>
        /// Line level the generator currently outputs, before inversion is applied.
        /// </summary>
        Binary serial = Binary.Low;
        /// <summary>
        /// Values the generator sends in turn, one per frame, chosen by display base in
        /// UpdateSimulationData; serialDataIndex selects the current one.
        /// </summary>
        int[] serialData;
        int serialDataIndex = 0;
        /// <summary>
        /// Idle time before each simulated frame, set to ten bit times; time fields here are in
        /// seconds.
        /// </summary>
        Double intraByteWait = 1;
        Double bitTime = (double)1 / 9600;
        /// <summary>
        /// Placeholder of one second until SetupForSimualtedData sets it to the real sample period.
        /// </summary>
        Double timePerSample = 1;

        SerialState serialState = SerialState.Initial;
        /// <summary>
        /// Shared by the generator's serialState field and the decoder's local state, with the same
        /// meaning: Initial waits for idle, Inactive waits for a start, then the data, parity and
        /// stop phases of one frame.
        /// </summary>
        enum SerialState
        {
            Initial,
            Inactive,
            DataBits,
            ParityBit,
            StopBit
        }


        /// <summary>
        /// Count of data bits the generator has already put on the line in the current frame.
        /// </summary>
        int bitNumber;
        Double stopBitTime = 1;
        /// <summary>
        /// Time accumulated in the current bit or wait, and the time at which it ends; the end time
        /// carries over any overshoot from the previous bit.
        /// </summary>
        Double currentWait = 0;
        Double targetWait = 0;



        /// <summary>
        /// Every channel bit except the serial one; GenerateSimulatedData uses it to keep the other
        /// channels' bits while it rewrites this one.
        /// </summary>
        int mask;

        public SerialAnalyzer()
        {
        }

        /// <summary>
        /// Stores the colors and instance number, marks the instance ready and loads or creates its
        /// settings file. The path is joined directly with the file name, so it must already end
        /// with a directory separator.
        /// </summary>
        public void Setup(String path, int _analyzerNumber, Color[] _signalColors)
        {
            signalColors = _signalColors;
            analyzerNumber = _analyzerNumber;
            analyzerNumberSet = true;
            settingsFilePath = path + "serial_analyzer" + analyzerNumber + ".settings";
            Load();
        }

        /// <summary>
        /// FileMode.Create overwrites any previous file. The simulator data is rebuilt afterwards
        /// so its masks, timings and values follow the settings just stored.
        /// </summary>
        private void Save()
        {
            Stream stream = File.Open(settingsFilePath, FileMode.Create);
            BinaryFormatter bformatter = new BinaryFormatter();
            bformatter.Serialize(stream, settings);
            stream.Close();

            UpdateSimulationData();
        }

        /// <summary>
        /// A missing file gives default settings that are written straight away, so later loads
        /// find a file.
        /// </summary>
        private void Load()
        {
            if (!File.Exists(settingsFilePath))
            {
                settings = new SerialAnalyzerSettings();
                Save();
                return;
            }

            Stream stream = File.Open(settingsFilePath, FileMode.Open);
            BinaryFormatter bformatter = new BinaryFormatter();
            // The binder limits deserialization to the settings class and the enums it uses; any
            // other type fails and lands in the catch below.
            bformatter.Binder = new AllowedTypesBinder(typeof(SerialAnalyzerSettings), typeof(ShiftOrder), typeof(Parity), typeof(Binary), typeof(DisplayBase));
            try
            {
                settings = (SerialAnalyzerSettings)bformatter.Deserialize(stream);
            }
            catch
            {
                // An unreadable or rejected file is replaced by defaults, and Save overwrites it
                // on disk.
                stream.Close();
                settings = new SerialAnalyzerSettings();
                Save();
                return;
            }

            stream.Close();

            // Reached only after a successful read; the default paths get the same update through
            // Save.
            UpdateSimulationData();
        }

        /// <summary>
        /// Shows the modal settings window over the shared settings object. Only an accepted dialog
        /// writes the settings to disk; every other outcome rereads the saved file, so settings
        /// returns to the last saved state.
        /// </summary>
        public bool EditSettings(Window owner, bool useGlass, String[] signalNames, int[] signalIndexesAlreadyInUse, bool inSimulationMode)
        {


            if (!analyzerNumberSet) throw new Exception();
            SerialAnalyzerEditWindow settingsWindow = new SerialAnalyzerEditWindow(owner, useGlass, settings, signalNames, signalIndexesAlreadyInUse, inSimulationMode);

            // When the window reports it cannot go on, it is never shown and the call returns
            // false after reloading.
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


        //GET SIGNAL INDEXES IN USE
        //returns an int array of all of the signal indexes we are currently using
        public int[] GetSignalIndexesInUse()
        {
            if (!analyzerNumberSet) throw new Exception();
            // The analyzer uses exactly one channel, the one chosen in settings.
            return new int[1] { settings.serial };
        }
        public String[] GetSuggestedSignalNames() //there may be more indexes in use than suggestion.  This function can return null if there are no suggestions
        {
            if (!analyzerNumberSet) throw new Exception();

            return new String[] {"Async Serial" };
        }
        public String[] GetProtocolLabels()
        {
            if (!analyzerNumberSet) throw new Exception();

            return new String[1] { "Async Serial" };
        }

        /// <summary>
        /// Asks for eight samples per bit. Example: at 9600 bit/s the simulation rate must be at
        /// least 76800 Hz.
        /// </summary>
        public int GetMinimumSimulationRate()
        {
            return settings.bitRate * 8;
        }

        /// <summary>
        /// Must run before simulated samples are generated: it sets the time step each
        /// GenerateSimulatedData call adds and restarts the generator at Initial, so the line
        /// begins idle.
        /// </summary>
        public void SetupForSimualtedData(int samplesPerS)
        {
            samplesPerSForSimulation = samplesPerS;
            timePerSample = 1 / (double)samplesPerSForSimulation;
            serialState = SerialState.Initial;
        }

        public void GenerateSimulatedData(ref Byte existingData)
        {
            // Clears only the serial channel bit, then sets it from the generator; the other seven
            // bits pass through unchanged.
            existingData &= (Byte)mask;
            existingData |= GenerateSerialByte();
        }


        /// <summary>
        /// Derives the generator's masks and timings from settings and rebuilds its value sequence;
        /// Save and Load both call it, so it runs whenever settings are read or written.
        /// </summary>
        private void UpdateSimulationData()
        {
            // Example: channel 3 gives serialMask 0x08 and mask 0xF7.
            serialMask = 1 << settings.serial;

            mask = 0xFF;
            mask &= ~serialMask;

            // Ten bit times of idle between frames. Example: at 9600 bit/s that is about 1.04 ms.
            intraByteWait = (double)10 / settings.bitRate;
            stopBitTime = settings.stopBits / settings.bitRate;
            currentWait = 0;

            // Picks values that suit the display base: 0 to 63 for octal, 0 to 99 for decimal, 0
            // to 255 for hex and the characters of a fixed text for ASCII.
            switch (settings.displayBase)
            {
                case DisplayBase.Octal:
                    serialData = new int[64];
                    for (int i = 0; i < 64; i++)
                        serialData[i] = i;
                    break;

                case DisplayBase.Decimal:
                    serialData = new int[100];
                    for (int i = 0; i < 100; i++)
                        serialData[i] = i;
                    break;

                case DisplayBase.Hexadecimal:
                    serialData = new int[256];
                    for (int i = 0; i < 256; i++)
                        serialData[i] = i;
                    break;
                case DisplayBase.ASCII:
                    String ascii = "Abundans cautela non nocet. ";
                    int length = ascii.Length;
                    serialData = new int[length];
                    for (int i = 0; i < length; i++)
                        serialData[i] = ascii[i];
                    break;

            }//switch settings display type
            // Restarts the sequence at its first value whenever the settings change.
            serialDataIndex = 0;

        }
        private Binary Toggle(Binary bit)
        {
            if (bit == Binary.High) return Binary.Low;
            return Binary.High;
        }
        private bool IsOdd(int num)
        {
            if ((num & 1) != 0) return true;
            return false;
        }
        private bool IsEven(int num)
        {
            if ((num & 1) == 0) return true;
            return false;
        }

        /// <summary>
        /// Advances the simulated line by one sample period through the same frame phases the
        /// decoder expects, then maps the level to the channel bit. Each call adds timePerSample to
        /// the running wait and changes state once the wait reaches its target.
        /// </summary>
        private Byte GenerateSerialByte()    //returns the simulated serial line as a byte with only the serial bit possibly set
        {
            // Wraps to the first value once the last frame of the sequence has been sent, so the
            // sequence repeats without end.
            if (serialDataIndex >= serialData.Length)
                serialDataIndex = 0;

            switch (serialState)
            {
                // Puts the line at its idle level and resets the bit timing; the next call starts
                // counting the gap before the first frame.
                case SerialState.Initial:
                    {
                        serial = settings.idleState;
                        serialState = SerialState.Inactive;
                        bitNumber = 0;
                        currentWait = 0;
                        bitTime = (double)1 / settings.bitRate;
                        break;
                    }
                case SerialState.Inactive:
                    {
                        currentWait += timePerSample;
                        // Once the idle gap has passed, the line goes to the opposite of idle,
                        // which is the start bit, and stays there for one bit time.
                        if (currentWait >= intraByteWait)
                        {
                            serial = Toggle(settings.idleState);
                            currentWait = 0;
                            targetWait = bitTime;
                            bitNumber = 0;
                            serialState = SerialState.DataBits;
                        }
                        break;
                    }
                // Each time a bit time ends the next data bit goes out. When bitNumber equals
                // bitsPerTransfer, all data bits have had their full time and the frame moves on
                // to parity or stop.
                case SerialState.DataBits:
                    {
                        currentWait += timePerSample;
                        if (currentWait >= targetWait)
                        {
                            if (bitNumber == settings.bitsPerTransfer)
                            {
                                if (settings.parity == Parity.None)
                                {
                                    serial = settings.idleState;
                                    serialState = SerialState.StopBit;
                                    // The amount by which the last bit overran its target is taken
                                    // off the next target, so rounding to whole samples does not
                                    // build up across the frame.
                                    targetWait = stopBitTime - (currentWait - targetWait);
                                    currentWait = 0;
                                }
                                else
                                {
                                    // Parity is computed from the value still selected by
                                    // serialDataIndex, which only advances after the stop bit.
                                    serial = GetParityBit(serialData[serialDataIndex]);
                                    serialState = SerialState.ParityBit;
                                    targetWait = bitTime - (currentWait - targetWait);
                                    currentWait = 0;
                                }
                            }
                            else
                            {
                                // Example: at 9600 bit/s and 1 MHz the bit time is about 104.17
                                // us; the wait crosses it at 105 us, so the next target becomes
                                // about 103.33 us.
                                targetWait = bitTime - (currentWait - targetWait);
                                currentWait = 0;
                                serial = GetBitState(bitNumber);
                                bitNumber++;
                            }
                        }
                        break;
                    }
                case SerialState.ParityBit:
                    {
                        currentWait += timePerSample;
                        if (currentWait >= targetWait)
                        {
                            serial = settings.idleState;
                            serialState = SerialState.StopBit;
                            targetWait = stopBitTime - (currentWait - targetWait);
                            currentWait = 0;
                        }
                        break;
                    }
                case SerialState.StopBit:
                    {
                        currentWait += timePerSample;
                        if (currentWait >= targetWait)
                        {
                            // The frame is done: the line stays idle, the next value is selected
                            // and a new idle gap begins.
                            serialState = SerialState.Inactive;
                            currentWait = 0;
                            serialDataIndex++;
                        }
                        break;
                    }
            }//switch state

            // Only the serial channel bit can be set in the returned byte.
            int result = 0;
            // Binary.High sets the channel bit. Inversion swaps that.
            if (!settings.inverted)
            {
                if (serial == Binary.High)
                    result |= serialMask;
            }
            else
            {
                if (serial == Binary.Low)
                    result |= serialMask;
            }
            return (Byte)result;
        }//generate serial


        /// <summary>
        /// Returns the line level for one data bit of the current value. A set data bit gives
        /// Binary.High, that is, the channel bit set.
        /// </summary>
        private Binary GetBitState(int bitNumber)
        {
            // Reads the value currently being sent, so bitNumber counts within that value.
            int currentData = serialData[serialDataIndex];
            int dataMask = 0;

            switch (settings.shiftOrder)
            {
                case ShiftOrder.LsbFirst: //LSB first
                    {
                        dataMask = 1 << bitNumber;
                        break;
                    }
                case ShiftOrder.MsbFirst: //MSB
                    {
                        // Shift binds more loosely than subtraction, so this is 1 shifted by
                        // bitsPerTransfer - 1 - bitNumber. Example: 8 bits and bitNumber 0 give
                        // 0x80, so the top bit goes out first.
                        dataMask = 1 << settings.bitsPerTransfer - 1 - bitNumber;
                        break;
                    }
            }//switch bit direction

            if ((currentData & dataMask) != 0)
                return Binary.High;
            return Binary.Low;
        }

        /// <summary>
        /// Returns the parity level for the low bitsPerTransfer bits of data. It gives Binary.Low
        /// (channel bit clear) when the count of set bits already matches the chosen parity. With 8
        /// bits, even parity and 0x07, three bits are set, so it gives Binary.High and the set
        /// parity bit makes four.
        /// </summary>
        private Binary GetParityBit(int data)
        {
            // Builds a mask of the low bitsPerTransfer bits. Example: 7 bits give 0x7F, so any bit
            // above the transfer width is left out of the count.
            int length = settings.bitsPerTransfer;
            int mask = 0;
            for (int i = 0; i < length; i++)
                mask |= (1 << i);

            data &= mask;

            int bitsSet = CountBits(data);

            Parity pVal;
            // pVal names the parity the data bits already have on their own; when it equals the
            // configured parity no extra set bit is needed.
            if (IsEven(bitsSet))
                pVal = Parity.Even;
            else
                pVal = Parity.Odd;

            if (settings.parity == pVal)
                return Binary.Low;
            return Binary.High;
        }

        /// <summary>
        /// Counts set bits across all 32 bit positions of the value; callers pass values already
        /// masked to the transfer width.
        /// </summary>
        private int CountBits(int val)
        {
            int mask = 1;
            int bitsCounted = 0;

            for (int i = 0; i < 32; i++)
            {
                if ((mask & val) != 0)
                    bitsCounted++;
                mask <<= 1;
            }

            return bitsCounted;
        }

        public void StartAnalysis(AcquisitionResults _results)
        {
            if (!analyzerNumberSet) throw new Exception();

            // Starting over a live decoding thread throws, so a new analysis has to wait for the
            // previous one to complete.
            if (analyzerThread != null)
            {
                if (analyzerThread.IsAlive)
                    throw new Exception("thread is still alive");
            }
            results = _results;

            // Decoding runs on a background thread, so it does not keep the process alive and the
            // caller returns at once.
            analyzerThread = new Thread(new ThreadStart(AnalyzerThread));
            analyzerThread.IsBackground = true;
            analyzerThread.Priority = ThreadPriority.AboveNormal;
            analyzerThread.Start();
        }

        private void AnalyzerThread()
        {
            // A new list replaces the previous frames before decoding, so results from the
            // previous analysis are not kept.
            frameList = new List<SerialFrame>();
            DecodeSerial();
            if (OnAnalyzerComplete != null)
                OnAnalyzerComplete();
        }

        /// <summary>
        /// Expects dat already corrected for inversion. With idleState High, the line idles with
        /// the channel bit set.
        /// </summary>
        private bool IsSerialInIdleState(int dat)
        {
            // Works on a value already corrected for inversion, as the summary above states; only
            // the serial channel bit is tested.
            int mask = 1 << settings.serial;
            if (settings.idleState == Binary.High)
            {
                if ((dat & mask) != 0)
                    return true;
                return false;
            }

            if ((dat & mask) == 0)
                return true;
            return false;
        }

        /// <summary>
        /// Estimates the bit rate from the shortest run of non-idle samples that ends back at idle.
        /// It first skips to the first idle sample so a capture that starts mid-frame does not
        /// count a partial run.
        /// </summary>
        private int RunAutoBaud()
        {
            int LENGTH = results.TotalSamples;
            int shortestDurationSamples = LENGTH;
            int index = 0;
            int dat = 0;
            int mask = 1 << settings.serial;

            // Inversion is undone before the idle test, in the same way DecodeSerial does it.
            for (; index < LENGTH; index++)
            {
                dat = results.data[index];
                if (settings.inverted)
                    dat = dat ^ mask;
                if (IsSerialInIdleState(dat))
                    break;
            }//look for an idle bit

            // A capture that never goes idle has no run to measure, so the configured rate stays.
            if (index == LENGTH)
                return settings.bitRate;

            dat = results.data[index];
            if (settings.inverted)
                dat = dat ^ mask;

            bool isOneNow;
            // Tracks the previous level so that only a change from non-idle to idle closes a run.
            bool lastWasOne = isOneNow = IsSerialInIdleState(dat);
            int zeroes = 0;

            for (; index < LENGTH; index++)
            {
                dat = results.data[index];
                if (settings.inverted)
                    dat = dat ^ mask;

                isOneNow = IsSerialInIdleState(dat);
                // zeroes counts the non-idle samples of the current run; a run still open when the
                // capture ends is never measured.
                if (!isOneNow)
                    zeroes++;

                // Every closed run has at least one sample, so the shortest length is never zero.
                // If no run closes, the start value of the full capture length is used instead.
                if (isOneNow && !lastWasOne)
                {
                    if( zeroes < shortestDurationSamples )
                        shortestDurationSamples = zeroes;
                    zeroes = 0;
                }
                lastWasOne = isOneNow;

            }//for each sample

            // Example: a shortest run of 104 samples at 1 MHz is 104 us, giving 9615.38, which
            // rounds to 9615 bit/s.
            double shortestDurationS = (double)shortestDurationSamples / results.SampleRateHz;
            double estDataRate = 1 / shortestDurationS;
            estDataRate = Math.Round(estDataRate);
            return (int)estDataRate;

        }//run auto baud

        void DecodeSerial()
        {
            int mask = 1 << settings.serial;
            // The estimated rate overwrites the setting and is saved, which also rebuilds the
            // simulator data; both happen on the analysis thread.
            if (settings.useAutobaud)
            {
                settings.bitRate = RunAutoBaud();
                Save();
            }

            // A local state, separate from the generator's serialState field, so decoding and
            // simulating do not disturb each other.
            SerialState state = SerialState.Initial;

            int length = results.TotalSamples;


            // Per-frame data: the value being assembled, first and last sample of the frame, the
            // parity sample index and the count of data bits read. They are reset when a frame
            // starts or closes.
            int valueToReport = 0x00;
            int timeFrameStart = 0;
            int timeFrameEnd = 0;
            int timeParity = 0;

            int bitsModded = 0;

            // Sample indexes where data bits were read; copied into each frame for the tick marks
            // and then cleared.
            List<int> dataValidSamples = new List<int>();

            // All timing here is in seconds; each sample adds sampleDuration to the running bit
            // time.
            double sampleDuration = (double)1 / results.SampleRateHz;
            double shouldBeBitDuration = (double)1 / settings.bitRate;
            double currentBitDuration = 0;
            double targetBitDuration = 0;

            bool parityMismatch = false;
            bool framingError = false;

            int dat;
            for (int index = 0; index < length; index++)
            {
                dat = results.data[index];

                // Flipping the channel bit undoes inversion, so every later test can treat a set
                // bit as Binary.High.
                if (settings.inverted)
                    dat = dat ^ mask;

                // Progress is reported once per 100000 samples, including at sample 0.
                if (index % 100000 == 0)
                    if (OnAnalyzerProgress != null)
                        OnAnalyzerProgress((double)index / length);

                Binary measuredParityBit, dataParityBit;
                switch (state)
                {
                    case SerialState.Initial:
                        {
                            // After each frame, and at the start, decoding waits for an idle
                            // sample so that it starts on a clean frame edge.
                            if (IsSerialInIdleState(dat))
                                state = SerialState.Inactive;
                            break;
                        }
                    case SerialState.Inactive:
                        {
                            // The first non-idle sample is taken as the start bit's leading edge
                            // and marks the start of the frame.
                            if (!IsSerialInIdleState(dat))
                            {
                                state = SerialState.DataBits;
                                bitsModded = 0;
                                valueToReport = 0x00;
                                currentBitDuration = 0;
                                // One and a half bit times from the start edge is the middle of
                                // the first data bit. Example: at 9600 bit/s that is about 156.25
                                // us.
                                targetBitDuration = shouldBeBitDuration * 1.5;
                                timeFrameStart = index;
                            }
                            break;
                        }
                    case SerialState.DataBits:
                        {
                            currentBitDuration += sampleDuration;
                            if (currentBitDuration >= targetBitDuration)
                            {
                                // The decision sample is recorded whether the bit reads 0 or 1, so
                                // each frame holds exactly bitsPerTransfer indexes.
                                dataValidSamples.Add(index);
                                if ((dat & mask) != 0)
                                {
                                    switch (settings.shiftOrder)
                                    {
                                        case ShiftOrder.LsbFirst: //LSB first
                                            {
                                                valueToReport |= 1 << bitsModded;
                                                break;
                                            }
                                        case ShiftOrder.MsbFirst: //MSB
                                            {
                                                // Mirrors GetBitState: with MSB first, the first bit
                                                // read goes to bit bitsPerTransfer - 1.
                                                valueToReport |= 1 << (settings.bitsPerTransfer - 1 - bitsModded);
                                                break;
                                            }
                                    }//switch bit direction
                                }
                                bitsModded++;
                                // Once all data bits are read, the next sample point is one bit
                                // time later, in the parity bit if parity is on and otherwise in
                                // the first stop bit.
                                if (bitsModded == settings.bitsPerTransfer)
                                {
                                    if (settings.parity == Parity.None)
                                    {
                                        targetBitDuration = shouldBeBitDuration - (currentBitDuration - targetBitDuration);
                                        currentBitDuration = 0;
                                        state = SerialState.StopBit;
                                    }
                                    else
                                    {

                                        targetBitDuration = shouldBeBitDuration - (currentBitDuration - targetBitDuration);
                                        currentBitDuration = 0;
                                        state = SerialState.ParityBit;
                                    }
                                }
                                else
                                {
                                    // The overrun past the target is removed from the next one, so
                                    // sample points stay near bit centers instead of drifting by
                                    // whole samples. Example: target 156.25 us reached at 157 us
                                    // makes the next target about 103.42 us at 9600 bit/s and 1
                                    // MHz.
                                    targetBitDuration = shouldBeBitDuration - (currentBitDuration - targetBitDuration);
                                    currentBitDuration = 0;
                                }
                            }
                            break;
                        }

                    case SerialState.ParityBit:
                        {
                            currentBitDuration += sampleDuration;
                            if (currentBitDuration >= targetBitDuration)
                            {
                                // Remembered for the parity marker; with parity off it keeps its
                                // previous value and its marker is never drawn.
                                timeParity = index;
                                measuredParityBit = Binary.Low;
                                if ((dat & mask) != 0)
                                    measuredParityBit = Binary.High;

                                // The measured level is compared with the level GetParityBit would
                                // send for the decoded value; any difference flags the frame.
                                dataParityBit = GetParityBit(valueToReport);
                                if (measuredParityBit != dataParityBit)
                                    parityMismatch = true;

                                targetBitDuration = shouldBeBitDuration - (currentBitDuration - targetBitDuration);
                                currentBitDuration = 0;
                                state = SerialState.StopBit;
                            }
                            break;
                        }
                    case SerialState.StopBit:
                        {
                            currentBitDuration += sampleDuration;
                            if (currentBitDuration >= targetBitDuration)
                            {
                                // The first check lands mid first stop bit. The frame closes
                                // stopBits - 1 bit times later, so two stop bits close one bit
                                // time after it. The closing sample is checked as well, so a
                                // single stop bit is sampled too.
                                if ( currentBitDuration >= targetBitDuration + (shouldBeBitDuration*(settings.stopBits-1)) )
                                {
                                    // A stop sample that is not idle flags a framing error; the
                                    // frame is still recorded with its value.
                                    if (!IsSerialInIdleState(dat))
                                        framingError = true;
                                    timeFrameEnd = index;
                                    // The frame keeps its start and end samples, value, data
                                    // sample indexes, parity sample and both error flags; the
                                    // accumulators are then cleared for the next frame.
                                    frameList.Add(new SerialFrame(timeFrameStart, timeFrameEnd, valueToReport, dataValidSamples.ToArray(), timeParity, parityMismatch, framingError));
                                    valueToReport = 0;
                                    dataValidSamples.Clear();
                                    parityMismatch = false;
                                    framingError = false;
                                    // Returning to Initial means a new start bit is only accepted
                                    // after an idle sample has been seen.
                                    state = SerialState.Initial;
                                } 
                                else
                                {
                                    // Intermediate checks in the stop period flag an error when
                                    // the line is not idle at that point; the frame closes on a
                                    // later sample.
                                    if (!IsSerialInIdleState(dat))
                                        framingError = true;
                                }
                            }
                            break;
                        }
                }//switch current state
            }//for each sample

        }


        public void RenderBottom(DrawingContext[] dcs, GraphParamaters graphParamaters)
        {
        }

        /// <summary>
        /// Draws the decoded frames that overlap the visible time range onto the serial channel's
        /// context. It needs Setup, a finished analysis and exactly eight contexts, and draws
        /// nothing when no frame is in view.
        /// </summary>
        public void RenderTop(DrawingContext[] dcs, GraphParamaters graphParamaters)
        {
            if (!analyzerNumberSet) throw new Exception();

            if (results == null || frameList == null) throw new Exception();
            if (dcs.Length != 8) throw new Exception();

            info = graphParamaters;


            graphTopY = 5;
            graphBottomY = info.GraphHeightPx - 5;
            // Centers the marker row and adds 0.5 so one-pixel edges fall on pixel centers.
            // Example: a height of 100 px gives bottom 95 and mid 50.5.
            graphMidY = (int)((graphBottomY - graphTopY) / 2 + graphTopY) + 0.5; //should come out an x.5

            int startingFrame = 0;
            int endingFrame = 0;
            if (!GetStartingFrameIfItExists(ref startingFrame))
                return;
            endingFrame = GetEndingFrame(startingFrame);

            // Bubbles are drawn before the tick marks, so the markers sit on top of them.
            RenderData(dcs, startingFrame, endingFrame);
            RenderSampleTickMarks(dcs[settings.serial], startingFrame, endingFrame);
        } //Lets draw onto the DrawingContext


        /// <summary>
        /// For each visible frame, draws a rounded bubble spanning the frame, a gradient tab over
        /// its top half and the formatted value centered inside.
        /// </summary>
        private void RenderData(DrawingContext[] dcs, int startingFrame, int endingFrame)
        { //data begins top left at zero.  Positive x goes right, posative y goes down

            // The range checks here guard the indexes from GetStartingFrameIfItExists and
            // GetEndingFrame.
            if (startingFrame < 0)
                throw new Exception("startingFrame is " + startingFrame);

            if (startingFrame > endingFrame)
                throw new Exception("startingFrame is " + startingFrame + " and endingFrame is " + endingFrame);

            if (frameList == null) throw new Exception("frameList is null");
            if (endingFrame >= frameList.Count) throw new Exception("endingFrame is " + endingFrame + " and frameList.Count is " + frameList.Count);

            for (int i = startingFrame; i <= endingFrame; i++)
            {
                var frame = frameList[i];
                var timeStartS = frame.displayStartingSample / info.SamplesPerS;
                var timeEndS = frame.displayEndingSample / info.SamplesPerS;
                var durationS = timeEndS - timeStartS;
                // Frame width in pixels at the current zoom; frames narrower than 25 px get no
                // bubble, so nothing is drawn for densely packed frames.
                var width = durationS * info.PxPerS;
                if (width < 25.0f)
                    continue;

                // Left edge relative to the start of the visible range, so frames that begin
                // before it get a negative offset.
                double left = (timeStartS - info.GraphStartingTimeS) * info.PxPerS;
                // Whole-pixel width; since the frame is at least 25 px wide, it always exceeds the
                // 12 px minimum GetRoundedRectangle needs for a radius of 6.
                double bubbleWidth = (int)width;

                double height = 16;
                double radius = 6;
                // A top of -2.5 places the bubble near the top of the graph with its stroke on
                // half-pixel positions.
                double top = -2.5;

                double bubbleLeft = left + width / 2;
                // bubbleLeft is the bubble's left edge, placed so the bubble is centered on the
                // frame. Truncating and adding 0.5 puts the stroke on pixel centers.
                bubbleLeft -= bubbleWidth / 2;
                bubbleLeft = (int)bubbleLeft + 0.5;

                // Outline and fill of the whole bubble, stroked once with the channel's color.
                PolyBezierSegment roundedRectangle = GetRoundedRectangle(bubbleLeft, top, bubbleWidth, height, radius);
                roundedRectangle.IsStroked = true;

                var ggp = new PathFigure();
                // Starting at the segment's last point makes the figure a closed loop, since the
                // segment ends where its first curve begins.
                ggp.StartPoint = roundedRectangle.Points[roundedRectangle.Points.Count - 1];
                ggp.Segments.Add(roundedRectangle);

                var g = new PathGeometry();
                g.Figures.Add(ggp);
                g.Freeze();

                // Semi-transparent black fill, alpha 200 of 255, so the trace stays faintly
                // visible behind the bubble.
                SolidColorBrush sc = new SolidColorBrush(new Color() { R = 0, G = 0, B = 0, A = 200 });
                dcs[settings.serial].DrawGeometry(sc, new Pen(new SolidColorBrush(signalColors[settings.serial]), 1), g);

                // The tab is inset by half a pixel and spans the top half of the bubble, so it
                // does not cover the bubble's stroke.
                PolyBezierSegment roundedTab = GetRoundedTab(bubbleLeft + 0.5, top + 0.5, bubbleWidth - 1, height / 2 - 0.5, radius - 0.5);
                roundedTab.IsStroked = false;

                ggp = new PathFigure();
                ggp.StartPoint = roundedTab.Points[roundedTab.Points.Count - 1];
                ggp.Segments.Add(roundedTab);

                g = new PathGeometry();
                g.Figures.Add(ggp);
                g.Freeze();

                Color gradient1 = new Color();
                Color gradient2 = new Color();
                gradient1.R = 0;
                gradient1.G = 0;
                gradient1.B = 0;
                gradient1.A = 255;
                gradient2.R = 150;
                gradient2.G = 150;
                gradient2.B = 150;
                gradient2.A = 255;



                if (settings.serial < 0) throw new Exception("settings.serial is " + settings.serial);
                if (settings.serial >= dcs.Length) throw new Exception("settings.serial is " + settings.serial + " and dcs.Length is " + dcs.Length);

                // A vertical gradient from grey to black gives the tab its shading.
                LinearGradientBrush lGradientBrush = new LinearGradientBrush(gradient2, gradient1, 90);
                dcs[settings.serial].DrawGeometry(lGradientBrush, null, g);

                // The frame width is passed along so error text is only added when it fits inside
                // the bubble.
                var text = GetFormattedText(frame.serialData, frame.parityError, frame.framingError, width);
                dcs[settings.serial].DrawText(text, new Point(left + (width / 2) - text.Width / 2, top + 0));




            }//draw each frame

        }

        /// <summary>
        /// Formats a decoded value in the configured base; the same text is used in the graph and
        /// in the CSV export.
        /// </summary>
        String GetFormattedValue(int value)
        {
            String textToUse = "";
            switch (settings.displayBase)
            {
                case DisplayBase.Octal:
                    // Octal values get an "o" prefix, so 8 becomes "o10".
                    textToUse = "o" + ConvertToOctal(value);
                    break;
                case DisplayBase.Decimal:
                    textToUse = value.ToString();
                    break;
                case DisplayBase.Hexadecimal:
                    // Two or more hex digits in upper case after a lower case 0x prefix, so 10
                    // becomes "0x0A".
                    textToUse = "0x" + String.Format("{0:x2}", value).ToUpper();
                    break;
                case DisplayBase.ASCII:
                    // Codes 32 to 127 show as a quoted character; all others show as bracketed
                    // lower case hex, so 10 becomes "[0x0a]".
                    if (value < 128 && value > 31)
                        textToUse = String.Format("'{0}'", (char)value);
                    else
                        textToUse = "[0x" + String.Format("{0:x2}", value) + "]";
                    
                    break;
            }
            return textToUse;
        }

        FormattedText GetFormattedText(int value, bool parityError, bool framingError, double pxWidth)
        {

            String val = GetFormattedValue(value);
            // Error text is built only when a flag is set; when the longer text is not narrower
            // than pxWidth, the plain value is used instead.
            if (parityError || framingError)
            {
                String text = val;
                if (parityError && !framingError)
                    text += " (Parity Error)";
                else if (!parityError && framingError != false)
                    text += " (Framinig Error)";
                else
                    text += " (Framing & Parity Errors)";
                FormattedText ft = new FormattedText(text, System.Globalization.CultureInfo.GetCultureInfo("en-us"), System.Windows.FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, Brushes.White);
                if (ft.Width < pxWidth)
                    return ft;
            }

            // Fallback with only the value, in the same font, size and color as the error text.
            return new FormattedText(val, System.Globalization.CultureInfo.GetCultureInfo("en-us"), System.Windows.FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, Brushes.White);
        }
        /// <summary>
        /// Writes a non-negative or negated value in base 8 without leading zeros, with a minus
        /// sign in front for negative input.
        /// </summary>
        private String ConvertToOctal(int val)
        {
            bool negative = false;
            if (val < 0)
            {
                negative = true;
                val = -val;
            }
            // Eleven groups of three bits cover 33 bits, enough for any 32-bit value; index 0
            // holds the lowest digit.
            int[] octal = new int[11];
            for (int i = 0; i < 11; i++)
            {
                octal[i] = val & 7;	//3 bits
                val >>= 3;			//discard bits
            }

            String str = "";
            bool leadingZeroEliminationComplete = false;

            if (negative)
                str += "-";

            // Digits are written from the highest group down, skipping zeros until the first
            // non-zero digit. Example: 64 gives groups 0, 0, 1 and then zeros, and the result is
            // "100".
            for (int i = 10; i >= 0; i--)
            {
                if (!leadingZeroEliminationComplete)
                {
                    if (octal[i] != 0)
                    {
                        str += octal[i];
                        leadingZeroEliminationComplete = true;
                    }
                }
                else
                    str += octal[i];

            }
            // A zero value skips every digit, so "0" is returned explicitly.
            if (str == "") str = "0";
            return str;
        }
        /// <summary>
        /// Builds a closed rounded rectangle as one PolyBezierSegment. The points come in threes,
        /// each triple being two control points and an end point; the four corners bend through
        /// points half a radius from the corner, and the straight sides are curves whose control
        /// points lie on the line. The segment ends at (left, top + radius), which callers use as
        /// the figure's start point.
        /// </summary>
        private PolyBezierSegment GetRoundedRectangle(double left, double top, double width, double height, double radius)
        {
            // The straight sides would have negative length if the rectangle were narrower or
            // lower than two radii, so such sizes throw.
            if (width < radius * 2) throw new Exception();
            if (height < radius * 2) throw new Exception();

            PolyBezierSegment roundedRectangle = new PolyBezierSegment();
            double radiusOver2 = radius / 2;

            //upper left hand corner penetration
            roundedRectangle.Points.Add(new Point(left, top + radiusOver2));
            roundedRectangle.Points.Add(new Point(left + radiusOver2, top));

            //upper left hand corner arc
            roundedRectangle.Points.Add(new Point(left + radius, top));
            roundedRectangle.Points.Add(new Point(left + radius, top));

            //upper right hand corner
            roundedRectangle.Points.Add(new Point(left + width - radius, top));
            roundedRectangle.Points.Add(new Point(left + width - radius, top));

            //upper right hand corner penetration
            roundedRectangle.Points.Add(new Point(left + width - radiusOver2, top));
            roundedRectangle.Points.Add(new Point(left + width, top + radiusOver2));

            //right side is a single line
            roundedRectangle.Points.Add(new Point(left + width, top + radius));
            roundedRectangle.Points.Add(new Point(left + width, top + radius));
            roundedRectangle.Points.Add(new Point(left + width, top + height - radius));
            roundedRectangle.Points.Add(new Point(left + width, top + height - radius));

            //bottom right corner penetration
            roundedRectangle.Points.Add(new Point(left + width, top + height - radiusOver2));
            roundedRectangle.Points.Add(new Point(left + width - radiusOver2, top + height));

            //bottom right corner turn
            roundedRectangle.Points.Add(new Point(left + width - radius, top + height));
            roundedRectangle.Points.Add(new Point(left + width - radius, top + height));

            //bottom left hand corner penetration
            roundedRectangle.Points.Add(new Point(left + radius, top + height));
            roundedRectangle.Points.Add(new Point(left + radius, top + height));

            //bottom left hand corner penetration
            roundedRectangle.Points.Add(new Point(left + radiusOver2, top + height));
            roundedRectangle.Points.Add(new Point(left, top + height - radiusOver2));
            //finish off looping around
            roundedRectangle.Points.Add(new Point(left, top + height - radius));
            roundedRectangle.Points.Add(new Point(left, top + height - radius));
            roundedRectangle.Points.Add(new Point(left, top + radius));
            roundedRectangle.Points.Add(new Point(left, top + radius));

            return roundedRectangle;
        }

        /// <summary>
        /// Same construction as GetRoundedRectangle with rounded top corners only; the bottom edge
        /// is square and the shape ends at (left, top + radius), where callers start the figure.
        /// </summary>
        private PolyBezierSegment GetRoundedTab(double left, double top, double width, double height, double radius)
        {
            // Only the top corners are rounded, so the height needs just one radius. Example:
            // RenderData passes a height of 7.5 with a radius of 5.5.
            if (width < radius * 2) throw new Exception();
            if (height < radius) throw new Exception();


            PolyBezierSegment roundedRectangle = new PolyBezierSegment();
            double radiusOver2 = radius / 2;

            //upper left hand corner penetration
            roundedRectangle.Points.Add(new Point(left, top + radiusOver2));
            roundedRectangle.Points.Add(new Point(left + radiusOver2, top));

            //upper left hand corner arc
            roundedRectangle.Points.Add(new Point(left + radius, top));
            roundedRectangle.Points.Add(new Point(left + radius, top));

            //upper right hand corner
            roundedRectangle.Points.Add(new Point(left + width - radius, top));
            roundedRectangle.Points.Add(new Point(left + width - radius, top));

            //upper right hand corner penetration
            roundedRectangle.Points.Add(new Point(left + width - radiusOver2, top));
            roundedRectangle.Points.Add(new Point(left + width, top + radiusOver2));

            //right side is a single line
            roundedRectangle.Points.Add(new Point(left + width, top + radius));
            roundedRectangle.Points.Add(new Point(left + width, top + radius));

            // From here the right side runs down to the bottom, straight across and back up the
            // left side, with no corner curves.
            roundedRectangle.Points.Add(new Point(left + width, top + height));
            roundedRectangle.Points.Add(new Point(left + width, top + height));
            roundedRectangle.Points.Add(new Point(left + width, top + height));
            roundedRectangle.Points.Add(new Point(left, top + height));
            roundedRectangle.Points.Add(new Point(left, top + height));
            roundedRectangle.Points.Add(new Point(left, top + height));

            roundedRectangle.Points.Add(new Point(left, top + radius));
            roundedRectangle.Points.Add(new Point(left, top + radius));

            return roundedRectangle;
        }

        /// <summary>
        /// Collects the pixel x of every data sample and of each frame's parity sample for the
        /// visible frames, decides which markers have room and draws diamonds for data bits and
        /// squares for parity bits.
        /// </summary>
        private void RenderSampleTickMarks(DrawingContext dc, int startingFrame, int endingFrame)
        {
            List<int> allData = new List<int>();
            List<int> allParity = new List<int>();

            // Every frame has exactly bitsPerTransfer data samples and one parity entry, which the
            // length check below relies on.
            for (int i = startingFrame; i <= endingFrame; i++)
            {
                foreach (int sample in frameList[i].dataValidSamples)
                    allData.Add((int)info.GetPxFromSample(sample));
                allParity.Add((int)info.GetPxFromSample(frameList[i].paritySample));
            }

            int[] pxData = allData.ToArray();
            int dLength = pxData.Length;
            // There must be at least one data sample among the visible frames.
            if (dLength == 0)
                throw new Exception();
            {
                int[] pxParity = allParity.ToArray();
                int pLength = pxParity.Length;

                if ((pLength * settings.bitsPerTransfer) != dLength) throw new Exception();

                bool[] renderDataPx = new bool[dLength];
                bool[] renderParityPx = new bool[pLength];

                // The flag starts off, which applies the stricter 15 px spacing until some
                // interior marker passes with room on both sides.
                bool precident = false;
                bool newPrecident = false;

                int i;
                for (i = 0; i < dLength; i++)
                {
                    // The cutoffs are 15 px, and 12 px once the flag is set; gaps are measured
                    // between neighbouring markers in frame order.
                    renderDataPx[i] = ShouldWeRenderThisPixel(i, ref pxData, dLength, 15, 12, ref newPrecident); //25 px wide thing, falls to 15
                    if (newPrecident != precident)
                    {
                        // When the flag first turns on, the loop restarts at index 0 so earlier
                        // markers are judged again with the 12 px cutoff. The flag never goes back
                        // off, so at most one restart happens.
                        i = -1;
                        precident = newPrecident;
                    }
                }

                // A parity marker is shown only when the last data bit of the same frame is shown.
                // Example: with 8 bits, frame 0 follows data marker 7.
                for (i = 0; i < pLength; i++)
                    renderParityPx[i] = renderDataPx[(i + 1) * settings.bitsPerTransfer - 1];

                // Squares are only drawn when parity is on, although parity pixels are always
                // collected.
                if (settings.parity != Parity.None)
                    RenderSquares(dc, pxParity, renderParityPx);

                RenderDiamonds(dc, pxData, renderDataPx);

            }
        }

        /// <summary>
        /// Returns whether marker i has room on its sides: the ends check their single neighbour,
        /// interior markers check both. A gap over distCutoff always passes; a gap over
        /// distCutoffLowered passes only when precident is already set. Only a marker in the
        /// interior can set precident.
        /// </summary>
        private bool ShouldWeRenderThisPixel(int i, ref int[] pixelArray, int length, int distCutoff, int distCutoffLowered, ref bool precident)
        {
            // A single marker has no neighbour to crowd it, so it is always drawn.
            if (length == 1)
                return true;
            if (length == 2)
            {
                if (pixelArray[1] - pixelArray[0] > distCutoff)
                    return true;
                if (pixelArray[1] - pixelArray[0] > distCutoffLowered)
                {
                    if (precident)
                        return true;
                }
                return false;
            }

            if (i == 0)
            {
                if (pixelArray[1] - pixelArray[0] > distCutoff)
                    return true;
                if (pixelArray[1] - pixelArray[0] > distCutoffLowered)
                {
                    if (precident)
                        return true;
                }
                return false;
            }

            if (i == length - 1)
            {
                if (pixelArray[i] - pixelArray[i - 1] > distCutoff)
                    return true;
                if (pixelArray[i] - pixelArray[i - 1] > distCutoffLowered)
                {
                    if (precident)
                        return true;
                }
                return false;
            }

            // Gaps to the previous and next marker. Example: gaps of 20 and 18 px pass and set the
            // flag; gaps of 13 and 14 px pass only after the flag is set.
            int front = pixelArray[i] - pixelArray[i - 1];
            int back = pixelArray[i + 1] - pixelArray[i];
            if (front > distCutoff && back > distCutoff)
            {
                precident = true;
                return true;
            }
            if (front > distCutoffLowered && back > distCutoffLowered)
            {
                if (precident)
                    return true;
            }
            return false;

        }

        /// <summary>
        /// Draws a filled white diamond 3 px out from each chosen x on the middle row; all of them
        /// are merged into one frozen geometry and drawn in a single call.
        /// </summary>
        private void RenderDiamonds(DrawingContext dc, int[] pxs, bool[] renderPxs)
        {
            int nl = pxs.Length;
            List<PathFigure> allFigs = new List<PathFigure>();
            for (int i = 0; i < nl; i++)
            {
                if (renderPxs[i])
                {
                    Point[] diamond = new Point[5];
                    double stdT = 3;

                    // Points run left, bottom, right, top and back to left, which closes the
                    // outline; the extra 0.5 matches the half-pixel mid row.
                    diamond[0] = new Point(pxs[i] - stdT, graphMidY + 0.5);
                    diamond[1] = new Point(pxs[i], graphMidY + stdT + 0.5);
                    diamond[2] = new Point(pxs[i] + stdT, graphMidY + 0.5);
                    diamond[3] = new Point(pxs[i], graphMidY - stdT + 0.5);
                    diamond[4] = diamond[0];

                    PathFigure ggp = new PathFigure();
                    ggp.StartPoint = diamond[0];
                    ggp.Segments.Add(new PolyLineSegment(diamond, false));
                    allFigs.Add(ggp);
                }
            }

            // The geometry is frozen before drawing, which lets WPF treat it as read-only.
            PathGeometry g = new PathGeometry();
            foreach (PathFigure ggp in allFigs)
                g.Figures.Add(ggp);

            g.Freeze();

            // Filled only, with no pen, so the shapes have no outline.
            dc.DrawGeometry(Brushes.White, null, g);
        }
        /// <summary>
        /// Same method as RenderDiamonds, but with 6 by 6 px squares that mark parity sample
        /// points.
        /// </summary>
        private void RenderSquares(DrawingContext dc, int[] pxs, bool[] renderPxs)
        {
            int nl = pxs.Length;
            List<PathFigure> allFigs = new List<PathFigure>();
            for (int i = 0; i < nl; i++)
            {

                if (renderPxs[i])
                {
                    Point[] square = new Point[5];
                    double stdT = 3;

                    square[0] = new Point(pxs[i] - stdT, graphMidY + stdT + 0.5);
                    square[1] = new Point(pxs[i] + stdT, graphMidY + stdT + 0.5);
                    square[2] = new Point(pxs[i] + stdT, graphMidY - stdT + 0.5);
                    square[3] = new Point(pxs[i] - stdT, graphMidY - stdT + 0.5);
                    square[4] = square[0];

                    PathFigure ggp = new PathFigure();
                    ggp.StartPoint = square[0];
                    ggp.Segments.Add(new PolyLineSegment(square, false));
                    allFigs.Add(ggp);
                }
            }

            PathGeometry g = new PathGeometry();
            foreach (PathFigure ggp in allFigs)
                g.Figures.Add(ggp);

            g.Freeze();

            dc.DrawGeometry(Brushes.White, null, g);
        }

        /// <summary>
        /// Finds the first frame that ends after the visible start time. Returns false when there
        /// are no frames, when every frame ends before the view or when that first frame starts
        /// after the view ends.
        /// </summary>
        private bool GetStartingFrameIfItExists(ref int startingFrame)
        {
            int i;
            int count = frameList.Count;
            if (count == 0) return false;

            // Frames are in time order as the decoder added them, so the first match is the
            // earliest visible frame.
            for (i = 0; i < count; i++)
            {
                double timeAtEndOfThisFrameS = frameList[i].displayEndingSample / info.SamplesPerS;
                if (timeAtEndOfThisFrameS > info.GraphStartingTimeS)
                    break;
            }

            if (i == count)
                return false;

            double timeAtTheStartOfThisFrameS = frameList[i].displayStartingSample / info.SamplesPerS;
            if (timeAtTheStartOfThisFrameS > info.GraphEndingTimeS)
                return false;

            startingFrame = i;
            return true;
        }
        /// <summary>
        /// Walks forward from startingFrame until a frame starts after the visible end; the index
        /// before it is the last frame to draw.
        /// </summary>
        private int GetEndingFrame(int startingFrame)
        {
            int i;
            int count = frameList.Count;

            for (i = startingFrame; i < count; i++)
            {
                double timeAtTheStartOfThisFrameS = frameList[i].displayStartingSample / info.SamplesPerS;
                if (timeAtTheStartOfThisFrameS > info.GraphEndingTimeS)
                    break;
            }

            // The starting frame begins within the view, so the loop moves past it and the result
            // is never below startingFrame.
            return i - 1;
        }


    }
}

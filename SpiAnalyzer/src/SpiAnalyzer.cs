/*
 * Decodes SPI traffic from logic samples in which each channel is one bit, then draws and exports
 * the decoded words for a host that drives it through IAnalyzer. Setup must run first: it builds
 * the per-analyzer settings path and loads or creates the settings, and EditSettings, the signal
 * queries, StartAnalysis and RenderTop all throw until it has. StartAnalysis stores the capture
 * and runs DecodeSpi on a background thread, which fills frameList with one SpiFrame per word;
 * RenderTop and GetCsvData then read that list. A separate simulation path turns the same settings
 * into channel masks and a data table, and produces one sample byte per GenerateSimulatedData call
 * using the inverted level packing that the decoder reads back.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.IO;
using System.Windows;
using AcquisitionEngine;
using System.Windows.Media;
using System.Threading;
using System.Windows.Media.Animation;
using System.Globalization;
using System.Runtime.InteropServices;
 
namespace Logic
{
    /// <summary>
    /// Your analyzer must derive from the interface IAnalyzer.
    /// </summary>
    public class SpiAnalyzer : IAnalyzer
    {
        /// <summary>
        /// Set only by Setup; the public methods that check it throw until it is true, because the
        /// settings and the settings path exist only after Setup.
        /// </summary>
        bool analyzerNumberSet = false;
        int analyzerNumber = 0;
        /// <summary>
        /// Capture handed to StartAnalysis; the decode thread, RenderTop and GetCsvData all read
        /// it.
        /// </summary>
        AcquisitionResults results = null;
        /// <summary>
        /// Graph parameters cached by RenderTop so the drawing helpers it calls can convert samples
        /// and times to pixels.
        /// </summary>
        GraphParamaters info = null;
        SpiAnalyzerSettings settings = null;
        Thread analyzerThread = null;
        /// <summary>
        /// Replaced with a new list by AnalyzerThread at the start of each decode and filled in
        /// sample order; the visible-frame searches in RenderTop depend on that order.
        /// </summary>
        List<SpiFrame> frameList = null;
        enum ArrowDirection { Up = 0, Down = 1 }
        /// <summary>
        /// Recomputed in RenderClockTickMarks just before RenderArrows reads it.
        /// </summary>
        ArrowDirection arrowDirection = ArrowDirection.Up;
        Color[] signalColors;
        /// <summary>
        /// Built by Setup and used by both Save and Load, so Setup must run before either.
        /// </summary>
        string filePath;

        public string Name { get { return "SPI"; } }
        public string ToolTip { get { return "Use this analyzer to decode SPI information in your data."; } }
        public string SettingsFileInUse { get { return filePath; } }
        public event OnAnalyzerProgressDelegate OnAnalyzerProgress;
        public event OnAnalyzerCompleteDelegate OnAnalyzerComplete;

        #region CSV data
        /// <summary>
        /// Writes a header and then one row per decoded frame. The time is the frame's sample
        /// position as a fraction of the capture, scaled to the capture length and shifted so the
        /// trigger is zero: sample 500 of 1000 in a 0.01 s capture with 0.002 s before the trigger
        /// gives 0.003 s. Both value columns use the current display base. frameList must already
        /// have been created by a decode.
        /// </summary>
        public string GetCsvData()
        {
            List<string> strs = new List<string>();
            strs.Add("Time [s],MOSI,MISO" + Environment.NewLine);

            foreach (SpiFrame sf in frameList)
            {
                double timeSFromStart = ((double)sf.displayStartingSample / (double)results.TotalSamples * results.TotalTimeS) - results.PreTriggerTimeS;
                // The value is quoted so that a culture whose decimal separator is a comma cannot
                // split it into two CSV fields.
                string timeSfield = String.Format("\"{0:0.0000000}\"", timeSFromStart);
                string mosi = "," + GetFormattedValue(sf.mosi);
                string miso = "," + GetFormattedValue(sf.miso);
                strs.Add(timeSfield + mosi + miso + Environment.NewLine);
            }
            // Each row already ends with a newline, so the rows are joined with no separator.
            return String.Join("", strs.ToArray());
        }
        #endregion CSV data

        #region Settings
        /// <summary>
        /// The path is concatenated directly, so it must already end with a directory separator;
        /// analyzer number 2 reads and writes path + "spi_analyzer2.settings". Load then either
        /// reads that file or creates it with defaults.
        /// </summary>
        public void Setup(string path, int _analyzerNumber, Color[] _signalColors)
        {
            signalColors = _signalColors;
            analyzerNumber = _analyzerNumber;
            analyzerNumberSet = true;
            filePath = path + "spi_analyzer" + analyzerNumber + ".settings";
            Load();
        }

        /// <summary>
        /// Overwrites the settings file and then rebuilds the simulation masks and data, so
        /// generated data always follows the settings that were last saved.
        /// </summary>
        void Save()
        {
            Stream stream = File.Open(filePath, FileMode.Create);
            DataContractSerializer serializer = new DataContractSerializer(typeof(SpiAnalyzerSettings));
            serializer.WriteObject(stream, settings);
            stream.Close();
            UpdateSimulationData();
        }

        /// <summary>
        /// Every exit leaves settings non-null and the simulation state rebuilt: a missing file or
        /// an unreadable or null result is replaced by default settings, and Save both writes them
        /// and calls UpdateSimulationData.
        /// </summary>
        void Load()
        {
            if (File.Exists(filePath) == false)
            {
                settings = new SpiAnalyzerSettings();
                Save();
                return;
            }
            Stream stream = File.Open(filePath, FileMode.Open);
            DataContractSerializer serializer = new DataContractSerializer(typeof(SpiAnalyzerSettings));

            try
            {
                settings = (SpiAnalyzerSettings)serializer.ReadObject(stream);
                if (settings == null)
                    throw new Exception();
            }
            catch
            {
                // The read handle is closed before Save reopens the same path with
                // FileMode.Create; File.Open shares nothing by default, so a handle still open
                // would make that second open fail.
                stream.Close();
                settings = new SpiAnalyzerSettings();
                Save();
                return;
            }

            stream.Close();
            UpdateSimulationData();
        }

        /// <summary>
        /// Returns true only when the dialog succeeds and the settings are saved. On every other
        /// path Load re-reads the file, so the in-memory settings match what was last saved before
        /// the caller asks for signal indexes or labels.
        /// </summary>
        public bool EditSettings(Window owner, bool useGlass, string[] signalNames, int[] signalIndexesInUseForDrawing, bool inSimulationMode)
        {
            if (analyzerNumberSet == false)
                throw new Exception();
            SpiAnalyzerEditWindow editWindow = new SpiAnalyzerEditWindow(owner, useGlass, settings, signalNames, signalIndexesInUseForDrawing, inSimulationMode);
            if (editWindow.CantContinue) // can't perform any additional checks because this happens in a meaningless moment during initialization.  we can get this back after other information becomes available.
            {
                Load();
                return false;
            }

            editWindow.ShowDialog();
            if (editWindow.WasSuccessful)
            {
                Save();
                return true;
            }
            else
            {
                Load();
                return false;
            }
        }

        /// <summary>
        /// Returns channels in the order MOSI, MISO, CLK, Enable and leaves out MISO or Enable when
        /// its index is 8, the value the decoder treats as not connected. The two name methods
        /// below use the same order, so their entries line up by position: mosi 0, miso 8, clock 2
        /// and enable 3 give [0, 2, 3].
        /// </summary>
        public int[] GetSignalIndexesInUse()
        {
            if (analyzerNumberSet == false)
                throw new Exception();

            List<int> indices = new List<int>();
            indices.Add(settings.mosi);
            if (settings.miso != 8)
                indices.Add(settings.miso);
            indices.Add(settings.clock);
            if (settings.enable != 8)
                indices.Add(settings.enable);

            return indices.ToArray();
        }

        /// <summary>
        /// Entries follow the same order and the same omissions as GetSignalIndexesInUse.
        /// </summary>
        public string[] GetSuggestedSignalNames()
        {
            if (analyzerNumberSet == false)
                throw new Exception();

            List<string> names = new List<string>();
            names.Add("SPI MOSI");
            if (settings.miso != 8)
                names.Add("SPI MISO");
            names.Add("SPI CLK");
            if (settings.enable != 8)
                names.Add("SPI Enable");

            return names.ToArray();
        }

        /// <summary>
        /// Labels use the same order and omissions as GetSignalIndexesInUse, without the prefix.
        /// </summary>
        public string[] GetProtocolLabels()
        {
            if (analyzerNumberSet == false)
                throw new Exception();

            List<string> names = new List<string>();
            names.Add("MOSI");
            if (settings.miso != 8)
                names.Add("MISO");
            names.Add("CLK");
            if (settings.enable != 8)
                names.Add("Enable");

            return names.ToArray();
        }
        #endregion Settings

        #region Simulation Data Source
        /// <summary>
        /// Both waits are counted in samples, one GenerateSpiByte call each: the idle time before
        /// enable asserts, and the time between clock transitions. A full simulated clock period is
        /// therefore 200 samples.
        /// </summary>
        const int intraByteWait = 100;
        const int intraClockWait = 100;

        /// <summary>
        /// Number of words sent under one enable assertion before enable is released.
        /// </summary>
        const int bytesPerEnable = 3;

        /// <summary>
        /// Keeps the bits of every channel this analyzer does not drive, so GenerateSimulatedData
        /// leaves other channels' simulated data untouched.
        /// </summary>
        int mask;
        int mosiMask;
        int misoMask;
        int clkMask;
        int ssMask;

        /// <summary>
        /// The word values cycled through by the simulator; UpdateSimulationData chooses them from
        /// the display base.
        /// </summary>
        int[] spiData;
        int spiDataIndex; // which index we should get the data from.
        /// <summary>
        /// Samples spent so far in the current idle or half-clock wait.
        /// </summary>
        int spiWait;
        /// <summary>
        /// Words sent under the current enable assertion; it resets at bytesPerEnable.
        /// </summary>
        int currentByte; // which integer we are currently working with
 
        // these states are the state of the entity that is generating the data.  they don't depend on the settings in the spi analyzer
        enum SpiState { Initial, Inactive, Active } // these are specific to the data generation entity and its state
        /// <summary>
        /// Initial lasts a single sample and is entered again only through SetupForSimualtedData.
        /// </summary>
        SpiState spiState = SpiState.Initial;
        Binary mosi = Binary.High;
        Binary miso = Binary.High; // THIS IS FOR SIMULATION DATA ONLY //
        Binary clk = Binary.High;
        Binary ss = Binary.High;
        int bitNumber = 0; // which bit are we currently on, from [0 to bitsPerTransfer-1]
        int clockTransitionCount = 0; // how many transitions has the clock made during this transfer so far

        public int GetMinimumSimulationRate()
        {
            return 200000;
        }

        /// <summary>
        /// Resetting to Initial makes the next generated sample set every line back to its idle
        /// level.
        /// </summary>
        public void SetupForSimualtedData(int samplesPerS)
        {
            spiState = SpiState.Initial;
        }

        /// <summary>
        /// Each call advances the simulator by exactly one sample. It clears this analyzer's
        /// channel bits in the incoming byte and ORs in the new levels.
        /// </summary>
        public void GenerateSimulatedData(ref byte existingData)
        {

            existingData = (byte)(existingData & mask);
            existingData |= GenerateSpiByte();

            return;
        }

        /// <summary>
        /// Any value other than Low becomes Low, and Low becomes High.
        /// </summary>
        Binary Toggle(Binary bit)
        {
            if (bit == Binary.Low)
                return Binary.High;
            else
                return Binary.Low;
        }

        /// <summary>
        /// Tests the lowest bit; in two's complement this also works for negative numbers, so -3 is
        /// odd.
        /// </summary>
        bool IsOdd(int num)
        {
            if ((num & 0x00000001) != 0)
                return true;
            else
                return false;
        }

        bool IsEven(int num)
        {
            if ((num & 0x00000001) == 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Rebuilds the channel masks from the settings, picks the data table for the display base
        /// and restarts at its first word. Example: mosi 0, miso 1, clock 2, enable 3 give masks
        /// 0x01, 0x02, 0x04 and 0x08, so mask becomes 0xF0.
        /// </summary>
        void UpdateSimulationData()
        {
            mosiMask = 1 << settings.mosi;
            // An unused MISO (index 8) gets a zero mask, so its level never sets a bit and mask
            // keeps every other bit.
            if (settings.miso != 8)
                misoMask = 1 << settings.miso;
            else
                misoMask = 0;
            clkMask = 1 << settings.clock;
            ssMask = 1 << settings.enable;

            mask = 0xff;
            mask &= ~mosiMask;
            mask &= ~misoMask;
            mask &= ~clkMask;
            mask &= ~ssMask;

            // Each table holds the values 0 to n-1 for the range shown: 64 entries for octal, 100
            // for decimal and 256 for hexadecimal.
            switch (settings.displayBase)
            {
                case DisplayBase.Octal:
                    {
                        spiData = new int[64];
                        for (int i = 0; i < 64; i++)
                            spiData[i] = i;
                        break;
                    }
                case DisplayBase.Decimal:
                    {
                        spiData = new int[100];
                        for (int i = 0; i < 100; i++)
                            spiData[i] = i;
                        break;
                    }
                case DisplayBase.Hexadecimal:
                    {
                        spiData = new int[256];
                        for (int i = 0; i < 256; i++)
                            spiData[i] = i;
                        break;
                    }
                case DisplayBase.ASCII:
                    {
                        // In ASCII mode the character codes of this fixed text are the data, so
                        // every word is a printable character and is drawn in quotes.
                        string str = "In virtute sunt multi ascensus. ";
                        int len = str.Length;
                        spiData = new int[len];
                        for (int i = 0; i < len; i++)
                            spiData[i] = (int)str[i];
                        break;
                    }
            }
            // Restarting at the first entry keeps the index valid when the new table is shorter
            // than the old one.
            spiDataIndex = 0;
        }

        /// <summary>
        /// Runs a three-state generator, one sample per call. Initial sets the idle levels.
        /// Inactive waits intraByteWait samples and then asserts enable. Active toggles the clock
        /// every intraClockWait samples and changes the data lines on the edge opposite the
        /// sampling edge. The return value packs the four line levels into one byte.
        /// </summary>
        byte GenerateSpiByte()
        {
            // Wrapping here, before any bit is read, keeps spiData[spiDataIndex] in range after
            // the word index is advanced at the end of a word.
            if (spiDataIndex >= spiData.Length)
                spiDataIndex = 0;

            switch (spiState)
            {
                case SpiState.Initial: // setup the system expected wait period and transition to the wait period
                    {
                        mosi = Binary.High;
                        miso = Binary.High;
                        ss = Toggle(settings.enableActiveState); // this will be toggled when the system goes into the active state.
                        clk = settings.clockBaseValue;
                        spiWait = 0;
                        // The next call begins counting the idle wait.
                        spiState = SpiState.Inactive;
                        bitNumber = 0;
                        clockTransitionCount = 0;
                        break;
                    }

                case SpiState.Inactive:
                    {
                        spiWait++;
                        // After 100 idle samples the enable line is driven to its active level.
                        // Between the words of one group enable is already active, so this only
                        // repeats that level.
                        if (spiWait == intraByteWait)
                        {
                            ss = settings.enableActiveState;
                            spiWait = 0;
                            spiState = SpiState.Active;

                            if (settings.clockSampleEdge == EdgeSide.Leading) // in which case, we want to show the wave going out *during* this clock period
                            {
                                Binary val = GetBitState(bitNumber);
                                mosi = val;
                                miso = val;
                                // Bit 0 has already been placed on the data lines, so the next
                                // data change sends bit 1.
                                bitNumber = 1;
                            }
                        }
                        break;
                    }

                case SpiState.Active:
                    {
                        spiWait++;
                        if (spiWait == intraClockWait)
                        {
                            // Data changes on every transition that is not a sampling edge. With 8
                            // bits and a leading sample edge, bit 0 is placed at assertion,
                            // transitions 1, 3 ... 13 place bits 1 to 7, and transition 15 ends
                            // the word. With a trailing edge, transitions 0, 2 ... 14 place bits 0
                            // to 7 and transition 16 ends the word.
                            if ((settings.clockSampleEdge == EdgeSide.Leading && IsOdd(clockTransitionCount)) ||
                                (settings.clockSampleEdge == EdgeSide.Trailing && IsEven(clockTransitionCount))) // in which case, want to *end* the existing clock period and start sending the next types of data over it.
                            {
                                // for leading sample edge, should move to the next bit, unless byte transfer is over, in which case go back to initial
                                if (bitNumber == settings.bitsPerTransfer)
                                {
                                    // End of word: the clock returns to idle and the next datum is
                                    // chosen. Each word goes back through Inactive, which places
                                    // the first bit before a leading sample edge.
                                    spiWait = 0;
                                    bitNumber = 0;
                                    clockTransitionCount = 0;
                                    clk = settings.clockBaseValue;
                                    spiDataIndex++;
                                    currentByte++;
                                    spiState = SpiState.Inactive;
                                    // After three words enable returns to its inactive level and
                                    // both data lines go High, so the next group starts with a
                                    // full idle wait.
                                    if (currentByte == bytesPerEnable)
                                    {
                                        currentByte = 0;
                                        ss = Toggle(settings.enableActiveState);
                                        mosi = Binary.High;
                                        miso = Binary.High;
                                    }
                                    // Leaving here skips the toggle below, so the clock stays at
                                    // its base value through the idle wait.
                                    break;
                                }
                                else
                                {
                                    Binary val = GetBitState(bitNumber);
                                    mosi = val;
                                    miso = val;
                                    bitNumber++;
                                }

                            }
                            // Every intraClockWait samples the clock changes level, whether or not
                            // data changed on this transition.
                            clk = Toggle(clk);
                            spiWait = 0;
                            clockTransitionCount++;
                        }
                        break;
                    }
            }

            // Pack the four line levels into one sample, setting a channel's bit when its level is
            // Low. With enable at 8, ssMask is bit 8, which the cast to byte drops, so clearing
            // it from mask changed nothing either.
            int dat = 0;
            if (mosi == Binary.Low)
                dat |= mosiMask;
            if (miso == Binary.Low)
                dat |= misoMask;
            if (clk == Binary.Low)
                dat |= clkMask;
            if (ss == Binary.Low)
                dat |= ssMask;

            // The cast keeps only the low eight bits, one per channel.
            return (byte)dat;
        }

        /// <summary>
        /// Selects which bit of the current word is sent on the given step. With 8 bits, MSB first,
        /// step 0 reads mask 0x80 and step 7 reads 0x01; LSB first reverses that order.
        /// </summary>
        Binary GetBitState(int bitNumber)
        {
            // The current word is chosen by spiDataIndex, which GenerateSpiByte has already
            // wrapped into range.
            int currentDatum = spiData[spiDataIndex];
            int mask = 0;
            if (settings.shiftOrder == ShiftOrder.LsbFirst)
                mask = 0x1 << bitNumber;
            else
                mask = 0x1 << (settings.bitsPerTransfer - 1 - bitNumber);

            // Levels are stored inverted in the sample byte: Binary.Low sets a channel's bit and
            // High clears it, as the packing in GenerateSpiByte shows. A 1 data bit therefore maps
            // to Low, which sets the sample bit, and DecodeSpi reads a set bit back as 1.
            if ((currentDatum & mask) != 0)
                return Binary.Low;
            else
                return Binary.High;
        }
        #endregion Simulation Data Source

        #region Analyzer Source
        /// <summary>
        /// Refuses to start while an earlier decode thread is still running. results is stored
        /// before the thread starts because the thread reads it at once. The thread is a background
        /// thread, so it does not keep the process alive, and OnAnalyzerComplete is raised on that
        /// thread.
        /// </summary>
        public void StartAnalysis(AcquisitionResults _results)
        {
            if (analyzerNumberSet == false)
                throw new Exception();
            if (analyzerThread != null && analyzerThread.IsAlive)
                throw new Exception("thread is still alive");
            results = _results;
            analyzerThread = new Thread(new ThreadStart(AnalyzerThread));
            analyzerThread.IsBackground = true;
            analyzerThread.Priority = ThreadPriority.AboveNormal;
            analyzerThread.Start();
        }

        public void RenderBottom(DrawingContext[] dcs, GraphParamaters graphParamaters)
        {
 
        }

        /// <summary>
        /// Vertical layout computed in RenderTop and read by RenderArrows and RenderFrame.
        /// </summary>
        double graphTopY;
        double graphBottomY;
        double graphMidY;
        /// <summary>
        /// Validates state, caches the graph parameters and computes the vertical layout. It then
        /// finds the range of frames that overlap the visible time window, draws sampling-edge
        /// arrows on the clock channel and value boxes on the data channels. dcs holds one drawing
        /// context per channel, indexed by channel number.
        /// </summary>
        public void RenderTop(DrawingContext[] dcs, GraphParamaters graphParamaters)
        {
            if (analyzerNumberSet == false)
                throw new Exception();
            if (results == null || frameList == null)
                throw new Exception();
            // The settings' channel numbers are used directly as indexes into dcs, so exactly
            // eight contexts, for channels 0 to 7, are required.
            if (dcs.Length != 8)
                throw new Exception();

            info = graphParamaters;

            graphTopY = 5;
            graphBottomY = info.GraphHeightPx - 5;
            // With a 100 px graph: bottom is 95, the midpoint (95 - 5) / 2 + 5 = 50, and the
            // result is 50.5. The half pixel places one-pixel shapes on pixel centres, so WPF
            // draws them crisply.
            graphMidY = (int)(((graphBottomY - graphTopY) / 2) + graphTopY) + 0.5;

            int startingFrame = 0;
            int endingFrame = 0;

            // Nothing is drawn when no decoded frame overlaps the visible window.
            if (GetStartingFrameIfItExists(ref startingFrame) == false)
                return;
            endingFrame = GetEndingFrame(startingFrame);

            // Each frame carries one clock edge per bit, so the tick list built from the visible
            // frames is normally not empty.
            RenderClockTickMarks(dcs[settings.clock], startingFrame, endingFrame);
            RenderData(dcs, startingFrame, endingFrame);

        }

        /// <summary>
        /// For each visible frame wide enough to read, draws a translucent rounded box outlined in
        /// the channel's colour, a grey-to-black tab over its upper half, and the value centred in
        /// it. The MOSI and MISO channels each receive the same geometry, and MISO is skipped when
        /// it is unused.
        /// </summary>
        void RenderData(DrawingContext[] dcs, int startingFrame, int endingFrame)
        {
            for (int i = startingFrame; i <= endingFrame; i++)
            {
                SpiFrame sf = frameList[i];

                // Times are measured from sample zero, the same time base as GraphStartingTimeS;
                // no trigger offset is applied here.
                double startingTimeS = (double)sf.displayStartingSample / info.SamplesPerS;
                double endingTimeS = (double)sf.displayEndingSample / info.SamplesPerS;
                double lenS = endingTimeS - startingTimeS;
                double widthPx = lenS * info.PxPerS;

                // The 25 px minimum also keeps the box wider than the 12 px (twice the radius)
                // that GetRoundedRectangle requires, so that helper never throws from this caller.
                if (widthPx < 25) // because we can't really see it, especially in ascii
                    continue;
                double beginPx = (startingTimeS - info.GraphStartingTimeS) * info.PxPerS; // the beginning pixel of the drawing

                double height = 16;
                double radius = 6;

                double top = -2.5;

                // Centres a whole-pixel box inside the fractional span: a width of 30.6 px shifts
                // left by 0.3. Snapping the result to a .5 position keeps the one-pixel outline
                // sharp.
                double left = beginPx + (widthPx / 2.0) - ((int)widthPx / 2.0);            // matches the center of the clocks, even if we are one pixel off it.
                left = (int)left + 0.5;
                // A height of 16 passes the helper's check that height is at least twice the
                // radius.
                PolyBezierSegment roundRect = GetRoundedRectangle(left, top, (int)widthPx, height, radius);
                roundRect.IsStroked = true;


                PathFigure roundPathFigure = new PathFigure();
                // The last point of the segment is also the start of the first curve, so the
                // outline closes on itself.
                roundPathFigure.StartPoint = roundRect.Points[roundRect.Points.Count - 1];
                roundPathFigure.Segments.Add(roundRect);
                PathGeometry roundPathGeometry = new PathGeometry();
                roundPathGeometry.Figures.Add(roundPathFigure);
                roundPathGeometry.Freeze();


                // An alpha of 200 out of 255 lets the waveform show faintly through the box.
                SolidColorBrush rectBrush = new SolidColorBrush(new Color() { R = 0x00, G = 0x00, B = 0x00, A = 200 });
                dcs[settings.mosi].DrawGeometry(rectBrush, new Pen(new SolidColorBrush(signalColors[settings.mosi]), 1), roundPathGeometry);
                if (settings.miso < 8)
                    dcs[settings.miso].DrawGeometry(rectBrush, new Pen(new SolidColorBrush(signalColors[settings.miso]), 1), roundPathGeometry);



                // The tab sits half a pixel inside the outline and spans half the box height. That
                // gives a height of 7.5 and a radius of 5.5, which satisfies the tab's
                // height-at-least-radius check; the tab is filled only.
                PolyBezierSegment roundTab = GetRoundedTab(left + 0.5, top + 0.5, (int)widthPx - 1, (height / 2.0) - 0.5, radius - 0.5);
                roundTab.IsStroked = false;
                roundPathFigure = new PathFigure();
                roundPathFigure.StartPoint = roundTab.Points[roundTab.Points.Count - 1];
                roundPathFigure.Segments.Add(roundTab);
                roundPathGeometry = new PathGeometry();
                roundPathGeometry.Figures.Add(roundPathFigure);
                roundPathGeometry.Freeze();


                Color start = new Color();
                start.R = 0x00;
                start.G = 0x00;
                start.B = 0x00;
                start.A = 0xff;
                Color end = new Color();
                end.R = 0x96;
                end.G = 0x96;
                end.B = 0x96;
                end.A = 0xff;
                // At an angle of 90 degrees the gradient runs from top to bottom, grey at the top
                // edge to black at the bottom.
                LinearGradientBrush tabBrush = new LinearGradientBrush(end, start, 90);
                dcs[settings.mosi].DrawGeometry(tabBrush, null, roundPathGeometry);
                if (settings.miso < 8)
                    dcs[settings.miso].DrawGeometry(tabBrush, null, roundPathGeometry);


                FormattedText valueText = GetFormattedText(sf.mosi);
                // The text is centred on the frame's unsnapped span and its top aligns with the
                // box top.
                dcs[settings.mosi].DrawText(valueText, new Point(beginPx + (widthPx / 2.0) - (valueText.Width / 2.0), top));
                if (settings.miso < 8)
                {
                    valueText = GetFormattedText(sf.miso);
                    dcs[settings.miso].DrawText(valueText, new Point(beginPx + (widthPx / 2.0) - (valueText.Width / 2.0), top));
                }
            }
        }

        /// <summary>
        /// Formats a value in the current display base: 8 in octal is "o10", 10 in hexadecimal is
        /// "0x0A", 65 in ASCII is "'A'" and 10 in ASCII is "[0x0A]". Any base not listed gives an
        /// empty string.
        /// </summary>
        string GetFormattedValue(int value)
        {
            string val = "";

            switch (settings.displayBase)
            {
                case DisplayBase.Octal: val = "o" + ConvertToOctal(value); break;
                case DisplayBase.Decimal: val = value.ToString(); break;
                case DisplayBase.Hexadecimal: val = "0x" + String.Format("{0:x2}", value).ToUpper(); break;
                case DisplayBase.ASCII:
                    {
                        // Only values 32 through 127 are shown as characters; everything else
                        // falls back to bracketed hex.
                        if (value < 128 && value > 31)
                            val = String.Format("'{0}'", (char)value);
                        else
                            val = "[0x" + String.Format("{0:x2}", value).ToUpper() + "]";
                        break;
                    }
            }

            return val;
        }

        FormattedText GetFormattedText(int value)
        {
            string str = GetFormattedValue(value);
            // The fixed culture, font, size and white brush make the label independent of the
            // user's locale and theme.
            FormattedText formattedText = new FormattedText(str, CultureInfo.GetCultureInfo("en-us"), FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, Brushes.White);

            return formattedText;
        }

        /// <summary>
        /// Splits the value into 11 three-bit groups, least significant first; 33 bits covers a
        /// whole int. It then prints the groups from the most significant, skipping leading zeros.
        /// 100 gives groups 4, 4, 1 and the text "144"; 0 leaves the text empty and so returns "0".
        /// </summary>
        string ConvertToOctal(int val)
        {
            bool isNeg = false;
            if (val < 0) { isNeg = true; val = -val; }
            int oneDigit;
            int[] storeArray = new int[11];
            for (oneDigit = 0; oneDigit < 11; ++oneDigit)
            {
                storeArray[oneDigit] = val & 7;
                val >>= 3;
            }
            string ret = "";
            bool haveHadNonZeroVal = false;
            if (isNeg) ret += "-";
            for (int index = 10; index >= 0; index--)
            {
                if (!haveHadNonZeroVal)
                {
                    if (storeArray[index] == 0) continue;
                    ret += storeArray[index].ToString();
                    haveHadNonZeroVal = true;
                }
                else ret += storeArray[index].ToString();
            }
            if (ret == "") ret = "0";
            return ret;
        }

        /// <summary>
        /// Builds 24 points, which the segment reads as eight cubic curves of three points each.
        /// Four rounded corners alternate with four sides whose control points lie on the side
        /// itself, so the sides draw straight. The final point equals the corner's start, closing
        /// the shape. A box narrower or shorter than twice the radius throws.
        /// </summary>
        PolyBezierSegment GetRoundedRectangle(double left, double top, double width, double height, double radius)
        {
            if (width < radius * 2)
                throw new Exception();

            if (height < radius * 2)
                throw new Exception();

            PolyBezierSegment pbs = new PolyBezierSegment();

            // Control points halfway into the corner's radius give a softer curve than a quarter
            // circle.
            double rounding = radius / 2.0;

            // top left corner
            pbs.Points.Add(new Point(left, top + rounding));
            pbs.Points.Add(new Point(left + rounding, top));
            pbs.Points.Add(new Point(left + radius, top));

            // top line
            pbs.Points.Add(new Point(left + radius, top));
            pbs.Points.Add(new Point(left + width - radius, top));

            // top right corner
            pbs.Points.Add(new Point(left + width - radius, top));
            pbs.Points.Add(new Point(left + width - rounding, top));
            pbs.Points.Add(new Point(left + width, top + rounding));

            // right line
            pbs.Points.Add(new Point(left + width, top + radius));
            pbs.Points.Add(new Point(left + width, top + radius));
            pbs.Points.Add(new Point(left + width, top + height - radius));
            
            // right lower corner
            pbs.Points.Add(new Point(left + width, top + height - radius));
            pbs.Points.Add(new Point(left + width, top + height - rounding));
            pbs.Points.Add(new Point(left + width - rounding, top + height));

            // lower line
            pbs.Points.Add(new Point(left + width - radius, top + height));
            pbs.Points.Add(new Point(left + width - radius, top + height));
            pbs.Points.Add(new Point(left + radius, top + height));

            // lower left corner
            pbs.Points.Add(new Point(left + radius, top + height));
            pbs.Points.Add(new Point(left + rounding, top + height));
            pbs.Points.Add(new Point(left, top + height - rounding));
            
            // left line
            pbs.Points.Add(new Point(left, top + height - radius));
            pbs.Points.Add(new Point(left, top + height - radius));
            pbs.Points.Add(new Point(left, top + radius));
            pbs.Points.Add(new Point(left, top + radius));

            return pbs;
        }

        /// <summary>
        /// Builds 18 points that form six cubic curves: two rounded top corners and four straight
        /// sides, so the bottom edge is square. It throws if the tab is narrower than twice the
        /// radius or shorter than one radius.
        /// </summary>
        PolyBezierSegment GetRoundedTab(double left, double top, double width, double height, double radius)
        {
            if (width < radius * 2)
                throw new Exception();

            if (height < radius)
                throw new Exception();

            PolyBezierSegment pbs = new PolyBezierSegment();

            double rounding = radius / 2.0;

            // top left corner
            pbs.Points.Add(new Point(left, top + rounding));
            pbs.Points.Add(new Point(left + rounding, top));
            pbs.Points.Add(new Point(left + radius, top));

            // top line
            pbs.Points.Add(new Point(left + radius, top));
            pbs.Points.Add(new Point(left + width - radius, top));

            // top right corner
            pbs.Points.Add(new Point(left + width - radius, top));
            pbs.Points.Add(new Point(left + width - rounding, top));
            pbs.Points.Add(new Point(left + width, top + rounding));

            // right line
            pbs.Points.Add(new Point(left + width, top + radius));
            pbs.Points.Add(new Point(left + width, top + radius));
            pbs.Points.Add(new Point(left + width, top + height));

            // right lower corner
            pbs.Points.Add(new Point(left + width, top + height));
            pbs.Points.Add(new Point(left + width, top + height));

            // lower line
            pbs.Points.Add(new Point(left, top + height));

            // lower left corner
            pbs.Points.Add(new Point(left, top + height));
            pbs.Points.Add(new Point(left, top + height));

            // left line
            pbs.Points.Add(new Point(left, top + radius));
            pbs.Points.Add(new Point(left, top + radius));

            return pbs;
        }

        /// <summary>
        /// Collects the pixel position of every sampling edge in the visible frames, in time order.
        /// It then decides which edges have room for an arrow, sets the arrow direction from the
        /// clock's idle level and sampling edge, and draws the arrows. An empty edge list throws.
        /// </summary>
        void RenderClockTickMarks(DrawingContext dc, int startingFrame, int endingFrame)
        {
            List<int> pxs = new List<int>();

            for (int i = startingFrame; i <= endingFrame; i++)
                foreach (int clockEdgeSample in frameList[i].clockEdgeSamples)
                {
                    pxs.Add((int)info.GetPxFromSample(clockEdgeSample));
                }

            int[] pixelsLocal = pxs.ToArray();
            int pixelsLocalLen = pixelsLocal.Length;

            if (pixelsLocalLen == 0)
                throw new Exception();

            {
                bool[] renderThisPixel = new bool[pixelsLocalLen];

                // figure out which data ticks we are going to draw
                {
                    bool previousTickDrawn = false;
                    bool currentTickDrawn = false;

                    for (int i = 0; i < pixelsLocalLen; i++)
                    {
                        renderThisPixel[i] = ShouldWeRenderThisPixel(i, ref pixelsLocal, pixelsLocalLen, 15, 12, ref currentTickDrawn);
                        
                        // When the precedence flag changes, i becomes -1 so the loop restarts at 0
                        // and every earlier decision is made again with the new flag. The flag can
                        // only become true, so this restart happens at most once.
                        if (currentTickDrawn != previousTickDrawn) // restart algorithm now that we know we have a new precident
                        {
                            i = -1;
                            previousTickDrawn = currentTickDrawn;
                        }
                    }


                    // draw the arrows only
                    if (settings.clockBaseValue == Binary.Low)
                    {
                        if (settings.clockSampleEdge == EdgeSide.Leading)
                            arrowDirection = ArrowDirection.Down;
                        else
                            arrowDirection = ArrowDirection.Up;
                    }
                    else
                    {
                        if (settings.clockSampleEdge == EdgeSide.Leading)
                            arrowDirection = ArrowDirection.Up;
                        else
                            arrowDirection = ArrowDirection.Down;
                    }

                    RenderArrows(dc, pixelsLocal, renderThisPixel);
                }

            }
        }

        /// <summary>
        /// Draws a tick when the gap to its neighbours exceeds distCutoff (15 px). A gap above
        /// distCutoffLowered (12 px) draws only when precident is set, and a smaller gap skips the
        /// tick. Only the interior case sets precident. Ticks at 0, 20 and 40 px all draw and set
        /// the flag; ticks at 0, 13 and 26 px draw only if some interior tick elsewhere had both
        /// gaps above 15.
        /// </summary>
        bool ShouldWeRenderThisPixel(int i, ref int[] pixelArray, int length, int distCutoff, int distCutoffLowered, ref bool precident)
        {
            if (length == 1)
                return true;

            // With two ticks, both indexes are judged by the single gap between them, so both draw
            // or neither does.
            if (length == 2)
            {
                if ((pixelArray[1] - pixelArray[0]) > distCutoff)
                    return true;
                else if ((pixelArray[1] - pixelArray[0]) > distCutoffLowered)
                {
                    if (precident) // previous one was drawn, and this one is close enough that we really need to skip it
                        return true;
                    else
                        return false;
                }
                else
                    return false;
            }

            // so not the first pixel, not the last pixel, and not a 1x1 or 2x1 array

            if (i == 0)
            {
                if ((pixelArray[1] - pixelArray[0]) > distCutoff)
                    return true;
                else if ((pixelArray[1] - pixelArray[0]) > distCutoffLowered)
                {
                    if (precident) // previous one was drawn, and this one is close enough that we really need to skip it
                        return true;
                    else
                        return false;
                }
                else
                    return false;

            }
            else if (i == length - 1)
            {
                // if the previous one was really far away, it probably was drawn.  draw this one
                // else if the previous one was moderately close, and the frist one was drawn, skip this one
                // else (the previous one wasn't anywhere close) draw this one
                if ((pixelArray[i] - pixelArray[i - 1]) > distCutoff)
                    return true;
                else if ((pixelArray[i] - pixelArray[i - 1]) > distCutoffLowered)
                {
                    if (precident) // previous one was drawn, and this one is close enough that we really need to skip it
                        return true;
                    else
                        return false;
                }
                else
                    return false;
            }
            else
            {
                int diffMinus = pixelArray[i] - pixelArray[i - 1];
                int diffPlus = pixelArray[i + 1] - pixelArray[i];

                // if this one and the previous one and the subsequent ones are both really far away, they are probably drawn.  draw this one
                // else if this one, the previous one, and the subsequent ones are all moderately away from one another, and the previous one was drawn, skip this one
                // else don't draw it
                if ((diffMinus > distCutoff) && (diffPlus > distCutoff))
                {
                    precident = true;
                    return true;
                }
                else if ((diffMinus > distCutoffLowered) && (diffPlus > distCutoffLowered))
                {
                    if (precident) // previous one was drawn, and this one is close enough that we really need to skip it
                        return true;
                    else
                        return false;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// Linear scan for the first frame that ends after the window starts. It fails when no such
        /// frame exists, or when that frame begins after the window ends, which means no frame is
        /// visible.
        /// </summary>
        bool GetStartingFrameIfItExists(ref int startingFrame)
        {
            int i;
            int frameCount = frameList.Count;
            if (frameCount == 0)
                return false;
            for (i = 0; i < frameCount; i++)
            {
                double frameEndingTimeS = (double)frameList[i].displayEndingSample / info.SamplesPerS;
                if (frameEndingTimeS > info.GraphStartingTimeS)
                    break;
            }
            if (i == frameCount)
                return false;
            double frameStartingTimeS = (double)frameList[i].displayStartingSample / info.SamplesPerS;
            if (frameStartingTimeS > info.GraphEndingTimeS)
                return false;


            startingFrame = i;
            return true;
        }

        /// <summary>
        /// Scans forward to the first frame that starts after the window ends and returns the index
        /// just before it. The starting frame is already known to start inside the window, so the
        /// result is never below startingFrame.
        /// </summary>
        int GetEndingFrame(int startingFrame)
        {
            int i;
            int frameCount = frameList.Count;
            if (startingFrame >= frameCount)
                throw new Exception();

            for (i = startingFrame; i < frameCount; i++)
            {
                double frameStartingTimeS = (double)frameList[i].displayStartingSample / info.SamplesPerS;
                if (frameStartingTimeS > info.GraphEndingTimeS)
                    break;
            }

            return i - 1;
        }

        /// <summary>
        /// Adds one filled triangle per flagged tick to a single frozen geometry and draws it with
        /// one white fill call. Each triangle is 10 px wide, centred half a pixel right of the
        /// tick, with its tip 5 px above or below the midline.
        /// </summary>
        void RenderArrows(DrawingContext dc, int[] pxs, bool[] renderPxs)
        {
            int len = pxs.Length;
            List<PathFigure> pathFigList = new List<PathFigure>();

            for (int i = 0; i < len; i++)
            {
                if (renderPxs[i])
                {
                    Point[] points = new Point[4];

                    if (arrowDirection == ArrowDirection.Down)
                    {
                        points[0] = new Point(pxs[i] - 4.5, graphMidY);
                        points[1] = new Point(pxs[i] + 0.5, graphMidY + 5);
                        points[2] = new Point(pxs[i] + 5.5, graphMidY);
                        points[3] = points[0];
                    }
                    else
                    {
                        points[0] = new Point(pxs[i] - 4.5, graphMidY);
                        points[1] = new Point(pxs[i] + 0.5, graphMidY - 5);
                        points[2] = new Point(pxs[i] + 5.5, graphMidY);
                        points[3] = points[0];
                    }

                    PathFigure pathFig = new PathFigure();
                    pathFig.StartPoint = points[0];
                    // The closing fourth point makes the triangle a closed shape; false turns off
                    // stroking, so the triangle is filled only.
                    pathFig.Segments.Add(new PolyLineSegment(points, false));
                    pathFigList.Add(pathFig);
                }
            }

            PathGeometry pathGeo = new PathGeometry();
            foreach (PathFigure pathFig in pathFigList)
                pathGeo.Figures.Add(pathFig);
            pathGeo.Freeze();

            dc.DrawGeometry(Brushes.White, null, pathGeo);
        }

        /// <summary>
        /// Appends a rectangle outline covering the frame's pixel span, 35 px tall, to
        /// polyLineSegments. If the frame is wider than 20 px it also appends its MOSI value as
        /// text geometry, centred and placed just below graphTopY. currentUndrawnPxX is set to the
        /// first pixel after the frame.
        /// </summary>
        void RenderFrame(int frameIndex, ref int currentUndrawnPxX, List<PolyLineSegment> polyLineSegments, List<Geometry> textGeometryList)
        {
            SpiFrame currentFrame = frameList[frameIndex];
            double currentStartingTimeS = (double)currentFrame.displayStartingSample / info.SamplesPerS;
            double currentEndingTimeS = (double)currentFrame.displayEndingSample / info.SamplesPerS;
            double currentDurationS = currentEndingTimeS - currentStartingTimeS;
            double currentWidthPx = currentDurationS * info.PxPerS;
            int currentStartingPxX = (int)((currentStartingTimeS - info.GraphStartingTimeS) * info.PxPerS);
            int currentEndingPxX = (int)((currentEndingTimeS - info.GraphStartingTimeS) * info.PxPerS);

            Point[] boundPoints = new Point[5];
            boundPoints[0] = new Point(currentStartingPxX, 0);
            boundPoints[1] = new Point(currentStartingPxX, 35);
            boundPoints[2] = new Point(currentEndingPxX, 35);
            boundPoints[3] = new Point(currentEndingPxX, 0);
            boundPoints[4] = boundPoints[0];
            polyLineSegments.Add(new PolyLineSegment(boundPoints, true));

            currentUndrawnPxX = currentEndingPxX + 1;



            if (currentWidthPx > 20) // because we can't really see it
            {
                // This label is always hexadecimal and uses MOSI only, whatever the display base.
                string dats = "0x" + String.Format("{0:x2}", currentFrame.mosi);
                FormattedText formattedText = new FormattedText(dats, CultureInfo.GetCultureInfo("en-us"), FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, Brushes.White);
                double textWidth = formattedText.Width;
                double centerPx = (((double)currentEndingPxX - (double)currentStartingPxX) / 2) + currentStartingPxX;
                double desiredPxX = centerPx - (textWidth / 2.0);
                double desiredPxY = graphTopY + 2;
                Point textStart = new Point(desiredPxX, desiredPxY);
                textGeometryList.Add(formattedText.BuildGeometry(textStart));
            }





        }  
        #endregion Drawing

        #region Decoding
        /// <summary>
        /// A fresh list per run means earlier results are discarded. The completion event is raised
        /// on this worker thread.
        /// </summary>
        void AnalyzerThread()
        {
            frameList = new List<SpiFrame>();
            DecodeSpi();
            if (OnAnalyzerComplete != null)
                OnAnalyzerComplete();
        }

        bool IsEnableActive(int dat)
        {
            int enableMask = 1 << settings.enable;
            // An active level of Binary.High means the channel bit is clear, following the same
            // inverted packing the simulator uses.
            if (settings.enableActiveState == Binary.High)
            {
                // Example: enable on channel 3 with active state High reads 0x08 as inactive and
                // 0x00 as active.
                if ((dat & enableMask) == 0) // inverted
                    return true;
                else
                    return false;
            }
            else
            {
                if ((dat & enableMask) != 0) // inverted
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Decodes in one pass over the samples. Initial waits until enable is seen inactive, so a
        /// word already under way at sample 0 is skipped. Inactive waits for enable to assert and
        /// clears the accumulators. Active counts clock transitions, samples MOSI and MISO on the
        /// sampling edges and emits an SpiFrame after every bitsPerTransfer bits. When enable drops
        /// in the middle of a word, those bits are discarded at the next assertion.
        /// </summary>
        void DecodeSpi()
        {
            int mosiMask = 1 << settings.mosi;
            int misoMask = 1 << settings.miso;
            int clockMask = 1 << settings.clock;

            SpiState spiState = SpiState.Initial;
            int maxSamples = results.TotalSamples;
            int startingSample = 0;
            int endingSample = 0;
            int storeMosi = 0;
            int storeMiso = 0;
            int bitNumber = 0;
            List<int> edgeSamples = new List<int>();

            int currentDatum = 0;
            int previousClock = 0;
            int transitions = 0;
            
            // jump into the "Active" part if we don't have enable connected
            if (settings.enable == 8)
            {
                // With no enable line there is no assertion to read the idle clock level from, so
                // it comes from clockBaseValue in the inverted packing (Low sets the bit), and
                // transitions count across the whole capture.
                spiState = SpiState.Active;
                if (settings.clockBaseValue == Binary.Low)
                    previousClock = clockMask;
                else
                    previousClock = 0;
                transitions = 0;
                storeMosi = 0;
                storeMiso = 0;
                edgeSamples.Clear();
            }

            for (int i = 0; i < maxSamples; i++)
            {
                currentDatum = results.data[i];
                // Reports progress as a fraction from 0 to 1 once every 100000 samples.
                if ((i % 100000) == 0)
                    if (OnAnalyzerProgress != null)
                        OnAnalyzerProgress((double)i / maxSamples);

                switch (spiState)
                {
                    case SpiState.Initial: // default state
                        {
                            if (IsEnableActive(currentDatum) == false)
                                spiState = SpiState.Inactive;
                            break;
                        }

                    case SpiState.Inactive: // already done with the entire transfer
                        {
                            if (IsEnableActive(currentDatum) == true)
                            {
                                spiState = SpiState.Active;
                                // The idle clock level comes from the first asserted sample, so
                                // the first change after it counts as transition 0.
                                previousClock = currentDatum & clockMask;
                                bitNumber = 0;
                                transitions = 0;
                                storeMosi = 0;
                                storeMiso = 0;
                                edgeSamples.Clear();
                            }
                            break;
                        }

                    case SpiState.Active: // in the active transfer state, waiting for clock edges to happen
                        {
                            // With no enable line the decoder never leaves Active and words run
                            // back to back for the whole capture.
                            if (settings.enable != 8 && IsEnableActive(currentDatum) == false)
                                spiState = SpiState.Inactive;
                            else
                            {
                                // search for a clock edge
                                int clock = currentDatum & clockMask;
                                // The XOR of the two masked values is non-zero exactly when the
                                // clock bit changed.
                                if ((clock ^ previousClock) != 0)
                                {
                                    bool meetsCondition = false;
                                    // With 8 bits and a leading sample edge, transitions 0, 2 ...
                                    // 14 are sampled; with a trailing edge, transitions 1, 3 ...
                                    // 15 are sampled.
                                    if (settings.clockSampleEdge == EdgeSide.Leading && ((transitions & 0x01) == 0))// even means from SS
                                        meetsCondition = true;
                                    else if (settings.clockSampleEdge == EdgeSide.Trailing && ((transitions & 0x01) != 0)) // odd
                                        meetsCondition = true;

                                    if (meetsCondition)
                                    {
                                        if (bitNumber == 0)
                                            startingSample = i;

                                        // MSB first stores the first sampled bit in the top bit:
                                        // line levels 1,0,1,0,0,0,0,1 produce 0xA1.
                                        int adjustedBit = bitNumber;
                                        if (settings.shiftOrder == ShiftOrder.MsbFirst)
                                            adjustedBit = (settings.bitsPerTransfer - 1) - bitNumber;

                                        if ((currentDatum & mosiMask) != 0)
                                            storeMosi |= (1 << adjustedBit);
                                        if ((currentDatum & misoMask) != 0)
                                            storeMiso |= (1 << adjustedBit);

                                        edgeSamples.Add(i);
                                        bitNumber++;

                                        if (bitNumber == settings.bitsPerTransfer)
                                        {
                                            // A frame spans from the first to the last sampling
                                            // edge of its word. ToArray copies the edges before
                                            // the list is cleared for the next word.
                                            endingSample = i;
                                            frameList.Add(new SpiFrame(startingSample, endingSample, storeMosi, storeMiso, edgeSamples.ToArray()));
                                            
                                            edgeSamples.Clear();
                                            bitNumber = 0;
                                            storeMosi = 0;
                                            storeMiso = 0;
                                        }
                                    }

                                    // Every edge is counted, sampled or not, so the parity of
                                    // transitions always tells a leading edge from a trailing one.
                                    transitions++;
                                    previousClock = clock;
                                }

                            
                            }
                            break;
                        }
                }
            }
        }
        #endregion
    }
}

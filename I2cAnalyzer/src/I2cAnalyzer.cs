/*
 * Decodes I2C traffic from captured logic samples, draws the decoded bytes over the waveform,
 * exports them as CSV, and keeps per-instance settings in a binary settings file. Setup has to run
 * first: it builds the settings file path, loads or creates the settings, and sets the flag that
 * the public entry points check. StartAnalysis runs DecodeI2c on a background thread. DecodeI2c
 * passes every sample through Chug's edge detector and a Start/Address/Data state machine, and
 * appends I2cFrame records to frameList. GetCsvData and RenderTop read frameList afterwards;
 * rendering picks the frames that overlap the visible time window, draws labelled rounded boxes on
 * the SDA channel and draws clock arrows on the SCL channel.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AcquisitionEngine;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows;
using System.Windows.Media;
using System.Threading;
using System.Globalization;


namespace Logic
{
    public class I2cAnalyzer : IAnalyzer
    {
        /// <summary>
        /// Generates simulated I2C data. It is reconfigured with the current settings after every
        /// Save and successful Load, so it always works from the settings this analyzer holds.
        /// </summary>
        I2cGenerator i2cGenerator = new I2cGenerator();
        /// <summary>
        /// Set only by Setup. EditSettings, the signal queries, StartAnalysis and RenderTop throw
        /// while it is false, because settings and filePath do not exist before Setup.
        /// </summary>
        bool analyzerNumberSet = false;
        int analyzerNumber;
        public string Name { get { return "I2C"; } }
        public string ToolTip { get { return "Use this analyzer to decode I2C information in your data."; } }
        /// <summary>
        /// Capture handed to StartAnalysis. DecodeI2c reads its samples, and GetCsvData uses its
        /// totals to turn sample numbers into seconds.
        /// </summary>
        AcquisitionResults results;
        /// <summary>
        /// Graph geometry captured at the start of each RenderTop call. The private render helpers
        /// read it instead of taking it as a parameter, so they are only valid while RenderTop
        /// runs.
        /// </summary>
        GraphParamaters info;
        I2cAnalyzerSettings settings;

        public event OnAnalyzerProgressDelegate OnAnalyzerProgress;
        public event OnAnalyzerCompleteDelegate OnAnalyzerComplete;

        Thread analyzerThread;
        string filePath;
        Color[] signalColors;
        /// <summary>
        /// Decoded frames in sample order. It is null until the first analysis thread runs and is
        /// replaced with a new list by each run; GetCsvData and the renderers iterate it.
        /// </summary>
        List<I2cFrame> frameList;
        /// <summary>
        /// Decoder state kept between Chug calls. The first sample of a run only seeds lastScl and
        /// lastSda, so there is no earlier level to compare against and no edge is reported for it.
        /// </summary>
        bool firstChug = true;
        Binary lastScl;
        Binary lastSda;

        public string SettingsFileInUse { get { return filePath; } }

        private string GetAddress(I2cFrame frame)
        {
            // Formats the frame's 7-bit address according to the chosen mode. Example with hex
            // display and address 0x50: Address7 gives 0x50, Address8 shifts it to 0xA0, and
            // Address8d gives 0xA0 for a write and 0xA1 for a read, because the read bit is added
            // as the low bit. If the mode matches no case, the result is an empty string.
            string addressString = "";
            switch (settings.addressDisplayMode)
            {
            case I2cAnalyzerSettings.AddressDisplayMode.Address7:
                // Addresses use the strict numeric formatter, so in ASCII mode they appear as
                // decimal numbers rather than characters.
                addressString = GetFormattedStringStrictNumeric(frame.address);
                break;
            case I2cAnalyzerSettings.AddressDisplayMode.Address8:
                addressString = GetFormattedStringStrictNumeric(frame.address << 1);
                break;
            case I2cAnalyzerSettings.AddressDisplayMode.Address8d:
                int address8 = frame.address << 1;
                if (frame.direction == I2cDirection.Read)
                {
                    address8++;
                }
                addressString = GetFormattedStringStrictNumeric(address8);
                break;
            }
            return addressString;
        }

        public string GetCsvData()
        {
            // Builds one CSV row per frame after a header row, then joins them; each row already
            // ends in a newline. With an empty frame list only the header is returned. frameList
            // is null before the first analysis, and foreach over it would throw.
            List<string> lines = new List<string>();
            lines.Add("Time [s],Event" + Environment.NewLine);

            string ack;
            string address;
            double t;
            string time;
            string lineMessage;
            string data;

            foreach (I2cFrame frame in frameList)
            {
                // Converts the frame's start sample to seconds relative to the trigger. Example:
                // sample 500 of 1000 total samples, 2 s total and 0.5 s pretrigger gives
                // 500/1000*2 - 0.5 = 0.5 s.
                t = (double)(frame.displayStartingSample) / (double)(results.TotalSamples) * results.TotalTimeS - results.PreTriggerTimeS;
                // Wraps the time in double quotes, so the field stays a single CSV field even when
                // the current culture writes a comma as the decimal separator. Example: 0.5
                // becomes "0.5000000" with seven decimals.
                time = string.Format("\"{0:0.0000000}\"", t);

                lineMessage = "";
                switch (frame.type)
                {
                case I2cFrameType.Start:
                    lineMessage = "Start";
                    break;
                case I2cFrameType.Stop:
                    lineMessage = "Stop";
                    break;
                case I2cFrameType.Address:
                    if (frame.acknowledge == I2cAcknowledge.Ack)
                    {
                        ack = "ACK";
                    }
                    else
                    {
                        ack = "No ACK";
                    }
                    // Address frames report the slave address and whether the ninth bit was
                    // acknowledged, for example Setup read from 0x50. +ACK
                    address = GetAddress(frame);
                    if (frame.direction == I2cDirection.Read)
                    {
                        lineMessage = "Setup read from " + address + ". +" + ack;
                    }
                    else
                    {
                        lineMessage = "Setup write to " + address + ". +" + ack;
                    }
                    break;
                case I2cFrameType.Data:
                    if (frame.acknowledge == I2cAcknowledge.Ack)
                    {
                        ack = "ACK";
                    }
                    else
                    {
                        ack = "No ACK";
                    }
                    // Data frames carry the address of the most recent Address frame, so every
                    // data row names the device it was exchanged with.
                    address = GetAddress(frame);
                    // Data bytes use the base-aware formatter, so ASCII mode shows printable bytes
                    // as quoted characters.
                    data = GetFormattedString(frame.data);
                    if (frame.direction == I2cDirection.Read)
                    {
                        lineMessage = "Read " + data + " from " + address + ". +" + ack;
                    }
                    else
                    {
                        lineMessage = "Wrote " + data + " to " + address + ". +" + ack;
                    }
                    break;
                }

                lines.Add(time + "," + lineMessage + Environment.NewLine);
            }
            return String.Join("", lines.ToArray());
        }

        public I2cAnalyzer()
        {

        }

        public void Setup(string path, int _analyzerNumber, Color[] _signalColors)
        {
            signalColors = _signalColors;
            analyzerNumber = _analyzerNumber;
            analyzerNumberSet = true;
            // The prefix is joined directly to the file name, so path has to end with a separator.
            // Example: "cfg/" and analyzer 2 give cfg/i2c_analyzer2.settings. Each analyzer number
            // therefore has its own settings file.
            filePath = path + "i2c_analyzer" + analyzerNumber + ".settings";
            // Loading here guarantees that settings is non-null once Setup returns, either from
            // the file or as defaults written back to disk.
            Load();
        }


        private void Save()
        {
            // FileMode.Create truncates an existing file, so every save fully replaces the
            // previous settings.
            Stream myStream = File.Open(filePath, FileMode.Create);
            BinaryFormatter myFormatter = new BinaryFormatter();
            myFormatter.Serialize(myStream, settings);
            myStream.Close();
            // Reconfigures the simulated-data generator so it follows the settings just written.
            i2cGenerator.Setup(settings);
        }

        private void Load()
        {
            // With no settings file, defaults are created and saved immediately, so the file
            // exists from then on.
            if (File.Exists(filePath) == false)
            {
                settings = new I2cAnalyzerSettings();
                Save();
                return;
            }

            Stream myStream = File.Open(filePath, FileMode.Open);
            BinaryFormatter myFormatter = new BinaryFormatter();
            // The binder is built with the settings class and the two enum types that the settings
            // object holds; deserialization goes through it.
            myFormatter.Binder = new AllowedTypesBinder(typeof(I2cAnalyzerSettings), typeof(DisplayBase), typeof(I2cAnalyzerSettings.AddressDisplayMode));
            try
            {
                settings = (I2cAnalyzerSettings)myFormatter.Deserialize(myStream);
            }
            catch
            {
                // If the file cannot be read back as settings, it is closed first and then
                // overwritten with defaults. It has to be closed before Save, because Save reopens
                // the same path.
                myStream.Close();
                settings = new I2cAnalyzerSettings();
                Save();
                return;
            }
            myStream.Close();
            // Only a successful read reaches this point; the failure path reconfigures the
            // generator through Save instead.
            i2cGenerator.Setup(settings);
        }

        public bool EditSettings(Window owner, bool useGlass, string[] signalNames, int[] signalIndexesInUseForDrawing, bool inSimulationMode)
        {
            // Settings are only loaded after Setup, and the edit window needs them.
            if (analyzerNumberSet == false)
                throw new Exception();

            // The window receives the live settings object. CantContinue means it refused to open,
            // so the saved copy is reloaded and false is returned.
            I2cAnalyzerEditWindow editWindow = new I2cAnalyzerEditWindow(owner, useGlass, settings, signalNames, signalIndexesInUseForDrawing, inSimulationMode);
            if (editWindow.CantContinue)
            {
                Load();
                return false;
            }
            editWindow.ShowDialog();
            // Only a successful edit is persisted. Otherwise Load replaces settings with the last
            // saved copy from the file, so the object the window was given no longer matters.
            if (editWindow.WasSuccessful)
            {
                Save();
                return true;
            }
            Load();
            return false;
        }

        /// <summary>
        /// Retrieve the List of SignalIds the Analyzer Currently Needs
        /// </summary>
        public int[] GetSignalIndexesInUse()
        {
            if (analyzerNumberSet == false)
                throw new Exception();

            // Order is SDA then SCL, the same order as GetSuggestedSignalNames and
            // GetProtocolLabels, so the three arrays line up index by index.
            int[] signalIndexesInUse = new int[2];
            signalIndexesInUse[0] = settings.sda;
            signalIndexesInUse[1] = settings.scl;
            return signalIndexesInUse;
        }

        /// <summary>
        /// Retrieve a list of suggested Signal names.
        /// </summary>
        public string[] GetSuggestedSignalNames()
        {
            if (analyzerNumberSet == false)
                throw new Exception();
            //sda
            //scl
            string[] signalNames = new string[2];
            // Index 0 is SDA and index 1 is SCL, matching GetSignalIndexesInUse.
            signalNames[0] = "I2C SDA";
            signalNames[1] = "I2C SCL";
            return signalNames;
        }

        public string[] GetProtocolLabels()
        {
            if (analyzerNumberSet == false)
                throw new Exception();
            string[] labels = new string[2];
            // Short labels use the same SDA-then-SCL order as the other two arrays.
            labels[0] = "SDA";
            labels[1] = "SCL";
            return labels;
        }

        /// <summary>
        /// 4e6 is 4,000,000 samples per second.
        /// </summary>
        public int GetMinimumSimulationRate() { return (int)4e6; }
        public void SetupForSimualtedData(int samplesPerS)
        {
            // Passes the simulation sample rate to the generator along with the current settings.
            // Call this before GenerateSimulatedData.
            i2cGenerator.Setup(settings, samplesPerS);
        }

        public void GenerateSimulatedData(ref byte existingData)
        {
            // Forwards the caller's byte by reference to the generator, which writes the simulated
            // levels into it.
            i2cGenerator.GenerateSimulatedData(ref existingData);
        }

        public void StartAnalysis(AcquisitionResults _results)
        {
            if (analyzerNumberSet == false)
                throw new Exception();

            // Only one decode may run at a time. A second call while the previous thread is alive
            // throws instead of starting a second thread that would replace frameList.
            if (analyzerThread != null && analyzerThread.IsAlive)
                throw new System.Exception("thread is still alive");
            results = _results;
            analyzerThread = new Thread(AnalyzerThread);
            // As a background thread, the decoder does not keep the process alive on exit.
            // Completion is signalled through OnAnalyzerComplete from this thread.
            analyzerThread.IsBackground = true;
            analyzerThread.Priority = ThreadPriority.AboveNormal;
            analyzerThread.Start();
        }

        public void RenderBottom(DrawingContext[] dcs, GraphParamaters graphParamaters)
        {

        }

        double graphTopY;
        double graphBottomY;
        double graphMidY;

        public void RenderTop(DrawingContext[] dcs, GraphParamaters graphParamaters)
        {
            if (analyzerNumberSet == false)
                throw new Exception();
            // Rendering needs a decoded frame list, so it throws until an analysis has created
            // frameList and results.
            if ((results == null) || (frameList == null))
                throw new Exception();
            // Eight drawing contexts are required because the code indexes them directly by
            // channel number: settings.sda and settings.scl select the SDA and SCL lanes.
            if (dcs.Length != 8)
                throw new Exception();

            info = graphParamaters;
            graphTopY = 5;
            graphBottomY = info.GraphHeightPx - 5;
            // Midline of the lane with a half-pixel offset. Example: graph height 100 gives top 5
            // and bottom 95, so (int)(45 + 5) + 0.5 = 50.5, the centre of pixel row 50.
            // RenderArrows places its arrows on this row.
            graphMidY = (int)(((graphBottomY - graphTopY) / 2.0) + graphTopY) + 0.5;

            int startingFrame = 0;
            int endingFrame = 0;

            //if there's nothing to render, return
            if (GetStartingFrameIfItExists(ref startingFrame) == false)
                return;

            // Ending frame is never below startingFrame, because GetStartingFrameIfItExists
            // already confirmed that frame starts before the graph ends.
            endingFrame = GetEndingFrame(startingFrame);
            // Clock arrows go on the SCL lane and the frame boxes on the SDA lane.
            RenderClockTickMarks(dcs[settings.scl], startingFrame, endingFrame);
            RenderBars(dcs, startingFrame, endingFrame);
        }

        private void RenderShinyRectangle(double x, double y, double width, double height, double radius, Color backgroundColor, Color outlineColor, DrawingContext dc)
        {
            //draw the main box
            PolyBezierSegment rectangle = GetRoundedRectangle(x, y, width, height, radius);
            rectangle.IsStroked = true;
            PathFigure pathFigure = new PathFigure();
            // The figure starts at the last control point, (left, top + radius), so the curve list
            // closes back on its own start.
            pathFigure.StartPoint = rectangle.Points[rectangle.Points.Count - 1];
            pathFigure.Segments.Add(rectangle);
            PathGeometry pathGeometry = new PathGeometry();
            pathGeometry.Figures.Add(pathFigure);
            pathGeometry.Freeze();
            dc.DrawGeometry(new SolidColorBrush(backgroundColor), new Pen(new SolidColorBrush(outlineColor), 1.0), pathGeometry);

            //shiny bits on top of the box
            PolyBezierSegment shinyRectangle = GetRoundedTab(x + 0.5, y + 0.5, width - 1, height / 2 - 0.5, radius - 0.5);
            shinyRectangle.IsStroked = false;
            pathFigure = new PathFigure();
            pathFigure.StartPoint = shinyRectangle.Points[shinyRectangle.Points.Count - 1];
            pathFigure.Segments.Add(shinyRectangle);
            pathGeometry = new PathGeometry();
            pathGeometry.Figures.Add(pathFigure);
            pathGeometry.Freeze();
            Color c1 = backgroundColor;
            Color c2 = new Color();
            // Brightens each channel by 150 and caps it at 255. Example: the translucent black
            // fill (0,0,0) becomes opaque (150,150,150), and a channel at 200 becomes 255.
            int r = c1.R + 150;
            if (r > 255)
                r = 255;
            int g = c1.G + 150;
            if (g > 255)
                g = 255;
            int b = c1.B + 150;
            if (b > 255)
                b = 255;
            c2.R = (byte)r;
            c2.G = (byte)g;
            c2.B = (byte)b;
            c2.A = 255;
            // At 90 degrees the gradient runs vertically, from the brightened colour at the top to
            // the original fill at the bottom.
            LinearGradientBrush brush = new LinearGradientBrush(c2, c1, 90);
            dc.DrawGeometry(brush, null, pathGeometry);
        }

        private void RenderStart(DrawingContext dc, double centerPxX, double nominalWidthPx)
        {
            // Start markers are sized from the nominal byte width rather than their own zero
            // width. Below 60 px nothing is drawn, below 120 px the box is 16 px wide, and
            // otherwise it is 32 px.
            if (nominalWidthPx < 60)
                return;

            double boxWidth;
            if (nominalWidthPx < 120)
                boxWidth = 16;
            else
                boxWidth = 32;
            boxWidth = (int)boxWidth;
            double boxHeight = 16;
            double boxRadius = 6;
            double boxY = -2.5;
            // centerPxX is the frame's start pixel, so the box is centred on the sample where the
            // Start condition was seen. The half-pixel step puts the outline on a pixel centre.
            double boxX = centerPxX - boxWidth / 2 ;
            boxX = (int)boxX + 0.5;
            Color outlineColor = new Color();
            outlineColor.R = 0;
            outlineColor.G = 0;
            outlineColor.B = 0;
            outlineColor.A = 200;
            // The fill is translucent black and the outline uses the SDA signal colour.
            RenderShinyRectangle(boxX, boxY, boxWidth, boxHeight, boxRadius, outlineColor, signalColors[settings.sda], dc);

            FormattedText text = new FormattedText("Start",
                            CultureInfo.GetCultureInfo("en-us"),
                            FlowDirection.LeftToRight,
                            new Typeface("Segoe UI"),
                            12,
                            Brushes.White);

            // Draws the full word when it fits inside the box with a 1 px margin on each side.
            // Otherwise it falls back to the single letter S, and draws nothing if even that does
            // not fit.
            if (text.Width < boxWidth - 2)
                dc.DrawText(text, new Point(centerPxX - text.Width / 2, boxY));
            else
            {
                text = new FormattedText("S",
                                CultureInfo.GetCultureInfo("en-us"),
                                FlowDirection.LeftToRight,
                                new Typeface("Segoe UI"),
                                12,
                                Brushes.White);
                if (text.Width < boxWidth - 2)
                    dc.DrawText(text, new Point(centerPxX - text.Width / 2, boxY));
            }
        }

        private void RenderStop(DrawingContext dc, double centerPxX, double nominalWidthPx)
        {
            // Same sizing rules as RenderStart, except the narrow box is 14 px wide and the short
            // label is P.
            if (nominalWidthPx < 60)
                return;

            double boxWidth;
            if (nominalWidthPx < 120)
                boxWidth = 14;
            else
                boxWidth = 32;
            boxWidth = (int)boxWidth;
            double boxHeight = 16;
            double boxRadius = 6;
            double boxY = -2.5;
            double boxX = centerPxX - boxWidth / 2;
            boxX = (int)boxX + 0.5;
            Color outlineColor = new Color();
            outlineColor.R = 0;
            outlineColor.G = 0;
            outlineColor.B = 0;
            outlineColor.A = 200;
            RenderShinyRectangle(boxX, boxY, boxWidth, boxHeight, boxRadius, outlineColor, signalColors[settings.sda], dc);

            FormattedText text = new FormattedText("Stop",
                            CultureInfo.GetCultureInfo("en-us"),
                            FlowDirection.LeftToRight,
                            new Typeface("Segoe UI"),
                            12,
                            Brushes.White);

            // Tries Stop, then P, and draws nothing if neither fits within the box width minus 2
            // px.
            if (text.Width < boxWidth - 2)
                dc.DrawText(text, new Point(centerPxX - text.Width / 2, boxY));
            else
            {
                text = new FormattedText("P",
                                CultureInfo.GetCultureInfo("en-us"),
                                FlowDirection.LeftToRight,
                                new Typeface("Segoe UI"),
                                12,
                                Brushes.White);
                if (text.Width < boxWidth - 2)
                    dc.DrawText(text, new Point(centerPxX - text.Width / 2, boxY));
            }
        }

        private void RenderAddress(DrawingContext dc, double startPxX, double widthPx, I2cFrame frame)
        {
            // Boxes narrower than 25 px are skipped entirely. This also keeps the box wide enough
            // for the rounded-rectangle width and height checks with a 6 px radius.
            if (widthPx < 25)
                return;

            // The box spans the frame from its first address bit to its acknowledge clock, with
            // the width truncated to whole pixels.
            double boxWidth = (int)widthPx;
            double boxHeight = 16;
            double boxRadius = 6;
            double boxY = -2.5;
            double boxX = startPxX;
            boxX = (int)boxX + 0.5;
            Color outlineColor = new Color();
            outlineColor.R = 0;
            outlineColor.G = 0;
            outlineColor.B = 0;
            outlineColor.A = 200;
            RenderShinyRectangle(boxX, boxY, boxWidth, boxHeight, boxRadius, outlineColor, signalColors[settings.sda], dc);

            string message;
            FormattedText text;

            string ack;
            if (frame.acknowledge == I2cAcknowledge.Ack)
            {
                ack = "ACK";
            }
            else
            {
                ack = "No ACK";
            }
            string address = GetAddress(frame);
            if (frame.direction == I2cDirection.Read)
            {
                message = "Setup read from " + address + ". +" + ack;
            }
            else
            {
                message = "Setup write to " + address + ". +" + ack;
            }
            text = new FormattedText(message,
                            CultureInfo.GetCultureInfo("en-us"),
                            FlowDirection.LeftToRight,
                            new Typeface("Segoe UI"),
                            12,
                            Brushes.White);
            // Tries the full sentence first; if it is too wide it tries the bracketed address
            // alone, for example [0x50], and otherwise leaves the box without text.
            if (text.Width < widthPx - 2)
            {
                dc.DrawText(text, new Point(startPxX + widthPx / 2 - text.Width / 2, boxY));
            }
            else
            {
                message = "[" + address + "]";

                text = new FormattedText(message,
                                CultureInfo.GetCultureInfo("en-us"),
                                FlowDirection.LeftToRight,
                                new Typeface("Segoe UI"),
                                12,
                                Brushes.White);
                if (text.Width < widthPx - 2)
                    dc.DrawText(text, new Point(startPxX + widthPx / 2 - text.Width / 2, boxY));
            }
        }

        private void RenderData(DrawingContext dc, double startPxX, double widthPx, I2cFrame frame)
        {
            // Same 25 px cutoff and box geometry as RenderAddress.
            if (widthPx < 25)
                return;

            double boxWidth = (int)widthPx;
            double boxHeight = 16;
            double boxRadius = 6;
            double boxY = -2.5;
            double boxX = startPxX;
            boxX = (int)boxX + 0.5;
            Color outlineColor = new Color();
            outlineColor.R = 0;
            outlineColor.G = 0;
            outlineColor.B = 0;
            outlineColor.A = 200;
            RenderShinyRectangle(boxX, boxY, boxWidth, boxHeight, boxRadius, outlineColor, signalColors[settings.sda], dc);

            string message;
            FormattedText text;

            string ack;
            if (frame.acknowledge == I2cAcknowledge.Ack)
            {
                ack = "ACK";
            }
            else
            {
                ack = "No ACK";
            }
            string address = GetAddress(frame);
            string data = GetFormattedString(frame.data);


            if (frame.direction == I2cDirection.Read)
            {
                message = "Read " + data + " from " + address + ". +" + ack;
            }
            else
            {
                message = "Wrote " + data + " to " + address + ". +" + ack;
            }


            text = new FormattedText(message,
                            CultureInfo.GetCultureInfo("en-us"),
                            FlowDirection.LeftToRight,
                            new Typeface("Segoe UI"),
                            12,
                            Brushes.White);
            // Falls back from the full sentence to the bare data value, for example 0x0A, and
            // draws no text if even that does not fit.
            if (text.Width < widthPx - 2)
            {
                dc.DrawText(text, new Point(startPxX + widthPx / 2 - text.Width / 2, boxY));
            }
            else
            {
                message = data;

                text = new FormattedText(message,
                                CultureInfo.GetCultureInfo("en-us"),
                                FlowDirection.LeftToRight,
                                new Typeface("Segoe UI"),
                                12,
                                Brushes.White);
                if (text.Width < widthPx - 2)
                    dc.DrawText(text, new Point(startPxX + widthPx / 2 - text.Width / 2, boxY));
            }
        }

        private void RenderBars(DrawingContext[] dcs, int startingFrame, int endingFrame)
        {
            // Computed once per render from the first Address frame in the whole list, not from
            // the visible frames. Start and Stop markers use it for their size, so they stay
            // hidden if the capture contains no Address frame.
            double nominalDataDisplayWidth = GetNominalDataDisplayWidth();
            for (int i = startingFrame; i <= endingFrame; i++)
            {
                I2cFrame frame = frameList[i];

                // Converts sample positions to seconds, then to pixels relative to the left edge
                // of the graph.
                double startingTime = frame.displayStartingSample / info.SamplesPerS;
                double endingTime = frame.displayEndingSample / info.SamplesPerS;
                double timeWidth = endingTime - startingTime;
                double nominalDisplayWidth = timeWidth * info.PxPerS;

                double startPx = (startingTime - info.GraphStartingTimeS) * info.PxPerS;

                switch (frame.type)
                {
                case I2cFrameType.Start:
                    // Start and Stop frames have zero width, so they are given the nominal byte
                    // width, and startPx is used as the centre of their marker.
                    RenderStart(dcs[settings.sda], startPx, nominalDataDisplayWidth);
                    break;
                case I2cFrameType.Stop:
                    RenderStop(dcs[settings.sda], startPx, nominalDataDisplayWidth);
                    break;
                case I2cFrameType.Address:
                    // Address and Data boxes use their own measured width.
                    RenderAddress(dcs[settings.sda], startPx, nominalDisplayWidth, frame);
                    break;
                case I2cFrameType.Data:
                    RenderData(dcs[settings.sda], startPx, nominalDisplayWidth, frame);
                    break;
                }
            }
        }

        private double GetNominalDataDisplayWidth()
        {
            // Returns the pixel width of the first Address frame at the current zoom, or 0 if
            // there is none.
            int frameCount = frameList.Count;
            for (int i = 0; i < frameCount; i++)
            {
                if (frameList[i].type == I2cFrameType.Address)
                {
                    double startingTime = frameList[i].displayStartingSample / info.SamplesPerS;
                    double endingTime = frameList[i].displayEndingSample / info.SamplesPerS;
                    double timeWidth = endingTime - startingTime;
                    double nominalDisplayWidth = timeWidth * info.PxPerS;
                    return nominalDisplayWidth;
                }
            }
            return 0;
        }

        string GetFormattedStringStrictNumeric(int value)
        {
            // Formats numbers without a character form. ASCII mode falls back to decimal here,
            // which is why addresses never print as characters. Example hex: 10 gives "0a",
            // uppercased to "0A", then prefixed to give 0x0A; the 0x prefix is added after
            // ToUpper, so it stays lowercase. An unmatched base yields an empty string.
            string str = "";
            switch (settings.displayBase)
            {
            case DisplayBase.Octal:
                str = "o" + ConvertToOctal(value);
                break;
            case DisplayBase.Decimal:
                str = value.ToString();
                break;
            case DisplayBase.Hexadecimal:
                str = "0x" + string.Format("{0:x2}", value).ToUpper();
                break;
            case DisplayBase.ASCII:
                str = value.ToString();
                break;
            }
            return str;
        }

        string GetFormattedString(int value)
        {
            string str = "";
            switch (settings.displayBase)
            {
            case DisplayBase.Octal:
                str = "o" + ConvertToOctal(value);
                break;
            case DisplayBase.Decimal:
                str = value.ToString();
                break;
            case DisplayBase.Hexadecimal:
                str = "0x" + string.Format("{0:x2}", value).ToUpper();
                break;
            case DisplayBase.ASCII:
                // Printable 7-bit values 32 to 126 appear as a quoted character, for example 65
                // gives 'A'. Every other value appears as bracketed lowercase hex, for example 10
                // gives [0x0a].
                if ((value < 128) && (value > 31))
                    str = string.Format("'{0}'", (char)value);
                else
                    str = "[0x" + string.Format("{0:x2}", value) + "]";
                break;
            }
            return str;
        }


        FormattedText GetFormattedText(int value)
        {
            // Wraps the base-aware formatted value in the same 12-point white text used by the
            // render helpers.
            string message = GetFormattedString(value);

            FormattedText text = new FormattedText(message,
                            CultureInfo.GetCultureInfo("en-us"),
                            FlowDirection.LeftToRight,
                            new Typeface("Segoe UI"),
                            12,
                            Brushes.White);
            return text;
        }

        string ConvertToOctal(int val)
        {
            // Converts the magnitude and adds a leading minus sign for negative input.
            bool negative = false;
            if (val < 0)
            {
                negative = true;
                val = -val;
            }
            // Eleven 3-bit groups cover 33 bits, enough for every bit of a 32-bit int. Digits are
            // stored least significant first.
            int[] octalDigits = new int[11];
            int count;
            for (count = 0; count < 11; count++)
            {
                octalDigits[count] = (val & 0x07); // & 00000111
                val = val >> 3;
            }
            string str = "";
            bool atLeastOne = false;
            if (negative)
            {
                str += "-";
            }
            // Emits digits from the most significant end and skips leading zeros. Example: 64
            // gives the groups 0,0,1 (least significant first), so the string is 100.
            for (count = 10; count >= 0; count--)
            {
                if (atLeastOne == false)
                {
                    if (octalDigits[count] != 0)
                    {
                        str += octalDigits[count];
                        atLeastOne = true;
                    }
                }
                else
                {
                    str += octalDigits[count];
                }
            }

            // An input of zero produces no non-zero digit, so 0 is returned instead of an empty
            // string.
            if (str == "")
            {
                str = "0";
            }
            return str;
        }

        private PolyBezierSegment GetRoundedRectangle(double left, double top, double width, double height, double radius)
        {
            // Throws if either side is shorter than two radii, because the corners would overlap.
            if (width < radius * 2)
                throw new Exception();
            if (height < radius * 2)
                throw new Exception();

            PolyBezierSegment polyBezierSegment = new PolyBezierSegment();
            // Each corner is a cubic Bezier whose two control points sit half a radius from the
            // corner along each edge.
            double tangentialRadius = radius / 2;
            // Twenty-four points make eight cubic segments of three points each. Four are corners;
            // the other four are straight edges, made by repeating each edge endpoint as a control
            // point. The path runs clockwise from the left edge, and RenderShinyRectangle uses the
            // last point as the start point.
            polyBezierSegment.Points.Add(new Point(left, top + tangentialRadius));
            polyBezierSegment.Points.Add(new Point(left + tangentialRadius, top));
            polyBezierSegment.Points.Add(new Point(left + radius, top));
            polyBezierSegment.Points.Add(new Point(left + radius, top));
            polyBezierSegment.Points.Add(new Point(left + width - radius, top));
            polyBezierSegment.Points.Add(new Point(left + width - radius, top));
            polyBezierSegment.Points.Add(new Point(left + width - tangentialRadius, top));
            polyBezierSegment.Points.Add(new Point(left + width, top + tangentialRadius));
            polyBezierSegment.Points.Add(new Point(left + width, top + radius));
            polyBezierSegment.Points.Add(new Point(left + width, top + radius));
            polyBezierSegment.Points.Add(new Point(left + width, top + height - radius));
            polyBezierSegment.Points.Add(new Point(left + width, top + height - radius));
            polyBezierSegment.Points.Add(new Point(left + width, top + height - tangentialRadius));
            polyBezierSegment.Points.Add(new Point(left + width - tangentialRadius, top + height));
            polyBezierSegment.Points.Add(new Point(left + width - radius, top + height));
            polyBezierSegment.Points.Add(new Point(left + width - radius, top + height));
            polyBezierSegment.Points.Add(new Point(left + radius, top + height));
            polyBezierSegment.Points.Add(new Point(left + radius, top + height));
            polyBezierSegment.Points.Add(new Point(left + tangentialRadius, top + height));
            polyBezierSegment.Points.Add(new Point(left, top + height - tangentialRadius));
            polyBezierSegment.Points.Add(new Point(left, top + height - radius));
            polyBezierSegment.Points.Add(new Point(left, top + height - radius));
            polyBezierSegment.Points.Add(new Point(left, top + radius));
            polyBezierSegment.Points.Add(new Point(left, top + radius));
            return polyBezierSegment;
        }

        private PolyBezierSegment GetRoundedTab(double left, double top, double width, double height, double radius)
        {
            // Only the top corners are rounded, so the height only has to reach one radius.
            if (width < radius * 2)
                throw new Exception();
            if (height < radius)
                throw new Exception();

            PolyBezierSegment polyBezierSegment = new PolyBezierSegment();
            double tangentialRadius = radius / 2;
            // Eighteen points make six cubic segments: top-left corner, top edge, top-right
            // corner, then straight lines down the right side, along the bottom and up the left
            // side, giving square bottom corners.
            polyBezierSegment.Points.Add(new Point(left, top + tangentialRadius));
            polyBezierSegment.Points.Add(new Point(left + tangentialRadius, top));
            polyBezierSegment.Points.Add(new Point(left + radius, top));
            polyBezierSegment.Points.Add(new Point(left + radius, top));
            polyBezierSegment.Points.Add(new Point(left + width - radius, top));
            polyBezierSegment.Points.Add(new Point(left + width - radius, top));
            polyBezierSegment.Points.Add(new Point(left + width - tangentialRadius, top));
            polyBezierSegment.Points.Add(new Point(left + width, top + tangentialRadius));
            polyBezierSegment.Points.Add(new Point(left + width, top + radius));
            polyBezierSegment.Points.Add(new Point(left + width, top + radius));
            polyBezierSegment.Points.Add(new Point(left + width, top + height));
            polyBezierSegment.Points.Add(new Point(left + width, top + height));
            polyBezierSegment.Points.Add(new Point(left + width, top + height));
            polyBezierSegment.Points.Add(new Point(left, top + height));
            polyBezierSegment.Points.Add(new Point(left, top + height));
            polyBezierSegment.Points.Add(new Point(left, top + height));
            polyBezierSegment.Points.Add(new Point(left, top + radius));
            polyBezierSegment.Points.Add(new Point(left, top + radius));
            return polyBezierSegment;
        }

        private void RenderClockTickMarks(DrawingContext dc, int startingFrame, int endingFrame)
        {
            // Collects the pixel column of every SCL rising edge that the visible frames recorded.
            // Start and Stop frames have no edge list and are skipped.
            List<int> clockEdgePxs = new List<int>();
            for (int i = startingFrame; i <= endingFrame; i++)
            {
                if (frameList[i].clockEdgeSamples == null)
                    continue;

                foreach (int sample in frameList[i].clockEdgeSamples)
                {
                    clockEdgePxs.Add((int)info.GetPxFromSample(sample));
                }
            }
            int[] pxArray = clockEdgePxs.ToArray();
            int count = pxArray.Length;

            if (count == 0)
                return;

            // One flag per edge says whether its arrow is drawn, so crowded edges can be thinned
            // out.
            bool[] renderPx = new bool[count];
            bool oldPrecident = false;
            bool precident = false;

            for (int i = 0; i < count; i++)
            {
                // Cutoffs are 15 px normally and 12 px once any interior edge has cleared 15 px on
                // both sides. When that first happens, i is set to -1 so the loop starts again at
                // 0 and every edge is rechecked with the lowered cutoff. precident is never
                // cleared, so there is at most one restart.
                renderPx[i] = ShouldWeRenderThisPixel(i, ref pxArray, count, 15, 12, ref precident);
                if (precident != oldPrecident)
                {
                    i = -1;
                    oldPrecident = precident;
                }
            }

            // Clock arrows always point up here; RenderArrows reads this field to choose the apex
            // direction.
            arrowDirection = ArrowDirection.Up;
            RenderArrows(dc, pxArray, renderPx);

        }

        private bool ShouldWeRenderThisPixel(int i, ref int[] pixelArray, int length, int distCutoff, int distCutoffLowered, ref bool precident)
        {
            // A lone edge is always drawn. With two edges both share the single gap, which must
            // exceed 15 px, or 12 px once the lowered cutoff is active.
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
            //see if this pixel is close to its neighbor(s)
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

            // Interior edges need room on both sides. Example: pixels 0, 20, 40, 53. Edge 20 has
            // gaps of 20 and 20, both over 15, so it sets the flag and triggers the restart. On
            // the second pass edge 53 has a gap of 13, which only passes the 12 px cutoff because
            // the flag is now set.
            int difference1 = pixelArray[i] - pixelArray[i - 1];
            int difference2 = pixelArray[i + 1] - pixelArray[i];
            if ((difference1 > distCutoff) && (difference2 > distCutoff))
            {
                precident = true;
                return true;
            }
            if ((difference1 > distCutoffLowered) && (difference2 > distCutoffLowered))
            {
                if (precident)
                    return true;
            }
            return false;
        }

        bool GetStartingFrameIfItExists(ref int startingFrame)
        {
            //are there any presistent messages to display?
            int frameCount = frameList.Count;
            if (frameCount == 0)
                return false;

            //get frame right before the first frame that is in the window.
            int i;
            // Finds the first frame that ends after the left edge of the graph, so a frame that is
            // partly scrolled off still gets drawn.
            for (i = 0; i < frameCount; i++)
            {
                double frameEndingTime = frameList[i].displayEndingSample / info.SamplesPerS;
                if (frameEndingTime > info.GraphStartingTimeS)
                    break;
            }
            // Returns false with an empty list, when every frame ends before the view, or when the
            // first candidate starts after the right edge. startingFrame is only written on
            // success.
            if (i == frameCount)
                return false;
            //if the first frame we're looking at starts after the graph ends, we don't need to render
            double frameStartingTime = frameList[i].displayStartingSample / info.SamplesPerS;
            if (frameStartingTime > info.GraphEndingTimeS)
                return false;

            startingFrame = i;
            return true;
        }

        int GetEndingFrame(int startingFrame)
        {
            int i;
            int frameCount = frameList.Count;
            // Scans forward to the first frame that starts past the right edge, and returns the
            // index just before it, or the last frame if none is found.
            for (i = startingFrame; i < frameCount; i++)
            {
                double frameStartingTime = frameList[i].displayStartingSample / info.SamplesPerS;
                if (frameStartingTime > info.GraphEndingTimeS)
                    break;
            }
            return i - 1;
        }

        enum ArrowDirection { Up, Down }
        ArrowDirection arrowDirection;

        private void RenderArrows(DrawingContext dc, int[] pxs, bool[] renderPxs)
        {
            int count = pxs.Length;
            List<PathFigure> zigZags = new List<PathFigure>();
            for (int i = 0; i < count; i++)
            {
                if (renderPxs[i])
                {
                    // Each arrow is a closed triangle 10 px wide and 5 px tall on the lane
                    // midline. For Up the apex is 5 px above the midline; for Down it is 5 px
                    // below.
                    Point[] zigZag = new Point[4];
                    if (arrowDirection == ArrowDirection.Down)
                    {
                        zigZag[0] = new Point(pxs[i] - 4.5, graphMidY);
                        zigZag[1] = new Point(pxs[i] + 0.5, graphMidY + 5);
                        zigZag[2] = new Point(pxs[i] + 5.5, graphMidY);
                        zigZag[3] = zigZag[0];
                    }
                    else
                    {
                        zigZag[0] = new Point(pxs[i] - 4.5, graphMidY);
                        zigZag[1] = new Point(pxs[i] + 0.5, graphMidY - 5);
                        zigZag[2] = new Point(pxs[i] + 5.5, graphMidY);
                        zigZag[3] = zigZag[0];
                    }
                    PathFigure pf = new PathFigure();
                    pf.StartPoint = zigZag[0];
                    // The segment is not stroked; the triangles are only filled.
                    pf.Segments.Add(new PolyLineSegment(zigZag, false));
                    zigZags.Add(pf);

                }
            }
            // All triangles go into one frozen geometry and are drawn with a single white fill
            // call.
            PathGeometry geometry = new PathGeometry();
            foreach (PathFigure pf in zigZags)
                geometry.Figures.Add(pf);
            geometry.Freeze();
            dc.DrawGeometry(Brushes.White, null, geometry);
        }

        private void RenderFrame(int frameIndex, ref int currentUndrawnPxX, List<PolyLineSegment> polyLineSegments, List<Geometry> textGeometryList)
        {
            // Draws one frame as a 35 px tall closed rectangle added to the caller's segment list,
            // and advances currentUndrawnPxX to the first pixel after it.
            I2cFrame frame = frameList[frameIndex];

            double startingTime = frame.displayStartingSample / info.SamplesPerS;
            double endingTime = frame.displayEndingSample / info.SamplesPerS;
            double timeWidth = endingTime - startingTime;
            double nominalDisplayWidth = timeWidth * info.PxPerS;

            int startPx = (int)((startingTime - info.GraphStartingTimeS) * info.PxPerS);
            int endPx = (int)((endingTime - info.GraphStartingTimeS) * info.PxPerS);

            Point[] points = new Point[5];

            points[0] = new Point(startPx, 0);
            points[1] = new Point(startPx, 35);
            points[2] = new Point(endPx, 35);
            points[3] = new Point(endPx, 0);
            points[4] = points[0];
            polyLineSegments.Add(new PolyLineSegment(points, true));

            currentUndrawnPxX = endPx + 1;

            // Frames wider than 20 px get a centred label built as text geometry. It is always
            // lowercase hex with a 0x prefix, whatever the display base; for example 10 gives
            // 0x0a.
            if (nominalDisplayWidth > 20)
            {
                string msg = "0x" + string.Format("{0:x2}", frame.data);
                FormattedText formattedText = new FormattedText(msg,
                            CultureInfo.GetCultureInfo("en-us"),
                            FlowDirection.LeftToRight,
                            new Typeface("Segoe UI"),
                            12,
                            Brushes.White);
                double textWidth = formattedText.Width;
                double middle = (double)(endPx - startPx) / 2 + startPx;
                double textLeft = middle - textWidth / 2;
                double textTop = graphTopY + 2;
                Point textStart = new Point(textLeft, textTop);
                textGeometryList.Add(formattedText.BuildGeometry(textStart));
            }
        }

        /// <summary>
        /// Decoder states: Initial waits for a Start, Address collects the nine address-byte bits,
        /// and Data collects nine-bit data bytes until the next Start or Stop.
        /// </summary>
        enum I2cState { Initial, Address, Data }

        private void AnalyzerThread()
        {
            // A new list and a reset edge detector for each run, so results from an earlier
            // capture never mix with this one.
            frameList = new List<I2cFrame>();
            firstChug = true;
            DecodeI2c();

            // The completion event fires on this worker thread once decoding finishes.
            if (OnAnalyzerComplete != null)
                OnAnalyzerComplete();
        }

        /// <summary>
        /// Per-sample classification: nothing of interest, a bit clocked in high or low on an SCL
        /// rising edge, or a Start or Stop condition.
        /// </summary>
        enum ChugResults { None, DataHigh, DataLow, Start, Stop }

        private ChugResults Chug(Binary sda, Binary scl)
        {
            if (firstChug)
            {
                lastScl = scl;
                lastSda = sda;
                firstChug = false;
                return ChugResults.None;
            }
            // Compares this sample with the previous one. The stored levels are updated before the
            // checks, so the next call compares against this sample.
            Edge sdaEdge = GetEdge(sda, lastSda);
            Edge sclEdge = GetEdge(scl, lastScl);
            lastScl = scl;
            lastSda = sda;

            // Start and Stop require SCL to be high and unchanged while SDA moves: falling SDA is
            // Start, rising SDA is Stop. If SCL also changes in the same sample, these checks
            // fail, and only an SCL rising edge yields a data bit.
            if ((sclEdge == Edge.None) && (scl == Binary.High) && (sdaEdge == Edge.Negedge))
            {
                return ChugResults.Start;
            }
            if ((sclEdge == Edge.None) && (scl == Binary.High) && (sdaEdge == Edge.Posedge))
            {
                return ChugResults.Stop;
            }
            // Data is read at the SCL rising edge using the SDA level of the same sample.
            if (sclEdge == Edge.Posedge)
            {
                if (sda == Binary.High)
                    return ChugResults.DataHigh;
                else
                    return ChugResults.DataLow;
            }
            return ChugResults.None;
        }

        private Edge GetEdge(Binary newValue, Binary oldValue)
        {
            if (newValue == oldValue)
                return Edge.None;
            if (newValue == Binary.High)
                return Edge.Posedge;
            return Edge.Negedge;
        }

        // - I2C protocol info from Wiki -
        // The only electrical contention possibility in I2C is when two or more nodes are trying to assert different logic levels; 
        // this means that the worst possible catastrophe is a short circuit between a VOH-set node and a VOL-set node. 
        // Contention does not cause any bus logic conflict, 
        // because no one ever drives the bus to the opposite state from what another device is trying to assert. 
        //
        // Two signals form the serial bus, Serial Data (SDA) and Serial Clock (SCL).
        //
        // A high-to-low transition on the SDA line while the SCL is high is one defined START condition.
        // A low-to-high transition on the SDA line while the SCL is high is defined as a STOP condition.
        //
        // Every byte put on the bus must be 8 bits long, each byte being followed by an acknowledge bit. 
        // Data is transferred, with the most significant bit (MSB) first.
        // If a master is transmitting, the address frame and all data bytes clock out from the master’s internal bit shift register on SDA.
        // If the master is receiving, the address is clocked out on SDA and all subsequent data bytes are clocked in from the slave device.
        //
        // The first byte after the Start condition typically consists of a 7-bit chip address and a R/W bit (1 = read, 0 = write).
        // If the slave device recognises the transmitted address, it should respond by generating an Acknowledge bit by pulling SDA low during the ninth clock cycle.
        // The master will simply pull SDA high, take the clock low, generate a stop condition, or pull SDA low as a start for the next byte.
        // The R/W bit, combined with the transferred direction bit already mentioned, can specify the four basic combinations of data transfers.

        private void DecodeI2c()
        {

            // Each channel is one bit of a sample word. Example: with sda 0 and scl 1 the masks
            // are 1 and 2, so a sample value of 2 reads SDA low and SCL high.
            int sdaMask = 1 << settings.sda;
            int sclMask = 1 << settings.scl;

            int sampleCount = results.TotalSamples;

            int startingSample = 0;
            int endingSample = 0;

            I2cState state = I2cState.Initial;
            Binary sda, scl;
            int sampleValue;
            List<int> clockEdgeSamples = new List<int>();
            // Direction is carried across frames. Start and Stop frames record whatever the last
            // address byte set, which is Read before any address has been seen.
            I2cDirection direction = I2cDirection.Read;
            int byteValue = 0;
            int address = 0;
            int counter = 0;


            for (int i = 0; i < sampleCount; i++)
            {
                sampleValue = results.data[i];

                if ((sampleValue & sdaMask) != 0)
                    sda = Binary.High;
                else
                    sda = Binary.Low;

                if ((sampleValue & sclMask) != 0)
                    scl = Binary.High;
                else
                    scl = Binary.Low;

                // Reports progress every 100,000 samples, starting with 0 at the first sample, as
                // a fraction of the total.
                if ((i % 100000) == 0)
                {
                    if (OnAnalyzerProgress != null)
                        OnAnalyzerProgress((double)i / (double)sampleCount);
                }

                ChugResults chugResults = Chug(sda, scl);

                if (chugResults == ChugResults.None)
                    continue;

                // A Start, including a repeated Start inside a transaction, discards any partial
                // byte and begins a new address byte. The frame has zero width and uses -1 for
                // address and data.
                if (chugResults == ChugResults.Start)
                {
                    byteValue = 0;
                    address = 0;
                    counter = 0;
                    clockEdgeSamples.Clear();

                    state = I2cState.Address;
                    frameList.Add(new I2cFrame(i, i, I2cFrameType.Start, direction, I2cAcknowledge.NoAck, -1, -1, null));
                    continue;
                }

                // A Stop also discards any partial byte and returns to Initial, where clock edges
                // are ignored until the next Start.
                if (chugResults == ChugResults.Stop)
                {
                    byteValue = 0;
                    address = 0;
                    counter = 0;
                    clockEdgeSamples.Clear();

                    state = I2cState.Initial;
                    frameList.Add(new I2cFrame(i, i, I2cFrameType.Stop, direction, I2cAcknowledge.NoAck, -1, -1, null));
                    continue;
                }

                switch (state)
                {
                case I2cState.Initial:
                    //need a start frame
                    continue;
                case I2cState.Address:
                    clockEdgeSamples.Add(i);
                    // Address bits arrive most significant first. Example: bits 1,0,1,0,0,0,0 set
                    // bits 6 and 4, giving 0x50. The first bit's sample becomes the frame start.
                    if (counter < 7) // bit 0-6 are address bits
                    {
                        if (chugResults == ChugResults.DataHigh)
                        {
                            address |= 1 << (6-counter);
                        }
                        if (counter == 0)
                            startingSample = i;
                    }
                    else if (counter == 7) // bit 7 is r/w bit
                    {
                        // The eighth bit is read/write: a high bit means read, a low bit means
                        // write.
                        if (chugResults == ChugResults.DataHigh)
                            direction = I2cDirection.Read;
                        else
                            direction = I2cDirection.Write;
                    }
                    else // bit 8 is ACK/NACK bit
                    {
                        // The ninth clock ends the frame. SDA low means the receiver acknowledged,
                        // and SDA high is recorded as NoAck.
                        endingSample = i;
                        I2cAcknowledge acknowledge = I2cAcknowledge.Ack;
                        if (chugResults == ChugResults.DataHigh)
                            acknowledge = I2cAcknowledge.NoAck;

                        // ToArray copies the edge list, so clearing it below does not empty the
                        // stored frame's edges.
                        frameList.Add(new I2cFrame(startingSample, endingSample, I2cFrameType.Address, direction, acknowledge, address, -1, clockEdgeSamples.ToArray()));

                        byteValue = 0;
                        counter = 0;
                        clockEdgeSamples.Clear();
                        // Each later byte is decoded as data until a Start or Stop changes the
                        // state.
                        state = I2cState.Data; // after 9 bits, it's time to get the data
                        continue;
                    }
                    counter++;
                    continue;
                case I2cState.Data:
                    clockEdgeSamples.Add(i);
                    if (counter < 8) // 8 bits of data in
                    {
                        if (chugResults == ChugResults.DataHigh)
                        {
                            // Data bits are also most significant first; for example bits
                            // 0,0,0,0,1,0,1,0 give 10.
                            byteValue |= 1 << (7-counter);
                        }
                        if (counter == 0)
                            startingSample = i;
                    }
                    else // 9th bit is ACK/NACK bit
                    {
                        endingSample = i;
                        I2cAcknowledge acknowledge = I2cAcknowledge.Ack;
                        if (chugResults == ChugResults.DataHigh)
                            acknowledge = I2cAcknowledge.NoAck;

                        // The frame keeps the current address and direction. The state stays Data,
                        // so consecutive bytes each produce their own frame.
                        frameList.Add(new I2cFrame(startingSample, endingSample, I2cFrameType.Data, direction, acknowledge, address, byteValue, clockEdgeSamples.ToArray()));

                        byteValue = 0;
                        counter = 0;
                        clockEdgeSamples.Clear();
                        continue;
                    }
                    counter++;
                    continue;
                }
            }
        }
    }
}

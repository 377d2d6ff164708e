/*
 * Runs the main window of a logic-capture program. It ties the channel controls, an acquisition
 * engine, a graph control and an analyzer manager to one Session object, and each settings change
 * is written to that object and saved at once. At startup it can unpack a gzip-compressed,
 * binary-serialized session file named on the command line. It then builds the session and engine
 * and subscribes to their events. A capture flows from startButton_Click through the engine's
 * OnTrigger, OnProgress and OnSuccess events, then the graph render, then each analyzer in turn,
 * and ends in FinishAcquisition. Every engine, graph or web callback is queued back onto the UI
 * thread through the Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO.Pipes;
using AcquisitionEngine;
using System.IO;
using System.Globalization;
using System.Diagnostics;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Windows.Media.Animation;
using System.Runtime.Serialization.Formatters.Binary;
using System.Net;
using System.IO.Compression;

namespace Logic
{
	/// <summary>
	/// Interaction logic for LogicMain.xaml
	/// </summary>
	public partial class LogicMain : Window
	{
        /// <summary>
        /// Filled at startup from inputsStackPanel in panel order. Startup throws unless it holds
        /// exactly 8 controls, because every per-channel loop indexes 0 to 7 into it.
        /// </summary>
        List<SignalUserControl> signalUserControls = new List<SignalUserControl>();
        /// <summary>
        /// Holds only the file name, without its directory, of the session file given on the
        /// command line, and stays empty when there is none. It appears in the read-only title and
        /// in the open-failure message.
        /// </summary>
        string startupSessionFileName = "";
        AppDomain currentDomain;
        /// <summary>
        /// The crash handler is attached first, so failures inside InitializeComponent are reported
        /// too. Most setup waits for SourceInitialized, which fires after the constructor has built
        /// the named controls.
        /// </summary>
        public LogicMain(bool _readOnly)
        {
            currentDomain = AppDomain.CurrentDomain;
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(currentDomain_UnhandledException);
            // Exists before any other setup. Its ReadOnly flag later changes the title format and
            // disables Start once the first acquisition has finished.
            appManager = new MultiAppManager(_readOnly);
            SourceInitialized += new EventHandler(LogicMain_SourceInitialized);
            InitializeComponent();
        }

        /// <summary>
        /// Builds a plain-text crash report holding the display version, the exception text, the OS
        /// version and the runtime version. It writes the report to a new file under the user
        /// app-data folder, then starts ExceptionReporter.exe from the executable's folder with
        /// three quoted arguments: product name, report path and the LogicApp.exe path to restart.
        /// The process is not ended here.
        /// </summary>
        void currentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            string product = "Logic";
            string data =
                "Logic Software Version: "
                + GetVersionStringForDisplay()
                + Environment.NewLine;

            data += e.ExceptionObject.ToString();
            data += Environment.NewLine + Environment.NewLine;

            data += Environment.OSVersion.VersionString +
                "; .NET " +
                Environment.Version.ToString();

            // GetExceptionFilePath makes a new GUID name on every call, so an earlier report is
            // never overwritten.
            string dataPath = GetExceptionFilePath();
            System.IO.File.WriteAllText(dataPath, data);

            string restartPath = GetRestartFilePath();
            string reporterPath = GetExceptionReporterFilePath();

            // Each argument is wrapped in double quotes, so a path containing spaces still arrives
            // at the reporter as a single argument.
            string args = "\"" +
                product +
                "\" \"" +
                dataPath +
                "\" \"" +
                restartPath +
                "\"";

            Process.Start(reporterPath, args);
        }

        /// <summary>
        /// One color per channel, parsed at startup from each SignalUserControl's SignalColor
        /// string and handed to AnalyzerManager. The index equals the channel number.
        /// </summary>
        Color[] wireColors = new Color[8];

        /// <summary>
        /// Selects the first item whose text, with the unit suffix removed, parses under invariant
        /// culture to exactly value. For example, value 24 with suffix " MHz" matches item "24
        /// MHz". If no item matches, item 0 is selected. Any item that fails to parse throws, so
        /// every item in the box must carry the same suffix.
        /// </summary>
        void SetComboBox(double value, string formatting, ref ComboBox box)
        {
            for (int i = 0; i < box.Items.Count; i++)
            {
                ComboBoxItem item = (ComboBoxItem)box.Items[i];
                string stringItem = item.Content.ToString();
                stringItem = stringItem.Replace(formatting, "");
                double d;
                if (Double.TryParse(stringItem, NumberStyles.Any, CultureInfo.InvariantCulture, out d) == true)
                {
                    // The comparison is exact. A stored 24000000 Hz divided by 1E6 gives 24.0,
                    // which equals the parsed "24". A stored value absent from the list runs off
                    // the end of the loop and falls back to item 0.
                    if (d == value)
                    {
                        box.SelectedIndex = i;
                        return;
                    }
                }
                else
                {
                    throw new Exception("Can't parse string: " + stringItem + " -- " + i);
                }
            }
            box.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns the selected item's number in the list's own unit, millions of hertz or millions
        /// of samples. Every caller multiplies the result by 1E6.
        /// </summary>
        double GetComboBox(ref ComboBox box)
        {
            //get the combo box as a double
            ComboBoxItem item = (ComboBoxItem)box.SelectedItem;
            return GetComboBoxItem(ref item);
        }
        /// <summary>
        /// Strips both suffixes, so one helper serves both combo boxes. Content is cast to string,
        /// so items must hold plain text. Anything left that is not a number throws.
        /// </summary>
        double GetComboBoxItem(ref ComboBoxItem item)
        {
            //get the combo box as a double
            string strItem = (string)item.Content;
            strItem = strItem.Replace(" M Samples", "");
            strItem = strItem.Replace(" MHz", "");
            double ret;
            if (Double.TryParse(strItem, NumberStyles.Any, CultureInfo.InvariantCulture, out ret) == true)
                return ret;
            else
                throw new Exception("The string " + strItem + " is not a valid Double");
        }
        /// <summary>
        /// Shared state for settings, trigger bits and signal names. Handlers change logicSettings
        /// or trigger and then call Save right away, so every setting persists as soon as it
        /// changes.
        /// </summary>
        Session session;
        AcquisitionEngine acquisitionEngine;

        /// <summary>
        /// Startup order matters. The graph is disabled first. A command-line session file is
        /// unpacked and its embedded files are written into appManager.Path before Session is built
        /// from that same folder. Then window placement, glass, combo boxes, channel controls,
        /// engine events and engine Init follow, and analyzers and graph setup come last.
        /// </summary>
        void LogicMain_SourceInitialized(object sender, EventArgs e)
        {
            SetGraphInvalid();

            // args[0] is the executable, so args[1] is the first user argument. The load-menu and
            // drop handlers start a new process that passes exactly this one quoted path.
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length > 1)
            {
                if (File.Exists(args[1]) == true)
                {
                    string sessionFilePath = args[1];
                    try
                    {
                        startupSessionFileName = Path.GetFileName(sessionFilePath);
                        
                        // The whole file is read, then decompressed in 4096-byte chunks into ms.
                        // GZipStream cannot seek, and the data must be rewound and read object
                        // after object.
                        var fileStreamIn = new MemoryStream(File.ReadAllBytes(sessionFilePath));
                        MemoryStream ms = new MemoryStream();
                        GZipStream zipStreamIn = new GZipStream(fileStreamIn, CompressionMode.Decompress);
                        byte[] bufferIn = new byte[4096];
                        int bytesReadIn = -1;
                        while ((bytesReadIn = zipStreamIn.Read(bufferIn, 0, bufferIn.Length)) != 0)
                        {
                            ms.Write(bufferIn, 0, bytesReadIn);
                        }
                        zipStreamIn.Close();
                        BinaryFormatter bFormatIn = new BinaryFormatter();
                        // The binder receives every type this stream is expected to hold:
                        // SessionFiles and its lists, plus the graph setup and acquisition results
                        // that saveSessionMenuItem_Click may append after it.
                        bFormatIn.Binder = new AllowedTypesBinder(typeof(SessionFiles), typeof(List<string>), typeof(List<byte[]>), typeof(GraphSetup), typeof(AcquisitionResults), typeof(CompressedDataSource));
                        ms.Seek(0, SeekOrigin.Begin);
                        // Layout as written by saveSessionMenuItem_Click: SessionFiles first, then
                        // GraphSetup and AcquisitionResults only when a capture existed. Each
                        // Deserialize call reads the next object from the current position, so
                        // this reading order must match the writing order.
                        SessionFiles sessionFiles = (SessionFiles)bFormatIn.Deserialize(ms);
                        //Localize the crap
                        sessionFiles.sessionFilePath = LocalizeFile(sessionFiles.sessionFilePath);
                        // Stored paths are absolute on the saving machine. LocalizeFile keeps only
                        // the file name and prefixes appManager.Path, so a stored path ending in
                        // "session.xml" becomes appManager.Path + "session.xml".
                        sessionFiles.analyzerFilePaths = LocalizeFiles(sessionFiles.analyzerFilePaths);
                        // Written before Session is created, so the session constructed below
                        // reads these restored files. analyzerFileData is indexed in parallel with
                        // analyzerFilePaths, so the two lists must have the same count.
                        File.WriteAllBytes(sessionFiles.sessionFilePath, sessionFiles.sessionFileData);
                        for (int i = 0; i < sessionFiles.analyzerFilePaths.Count; i++)
                        {
                            File.WriteAllBytes(sessionFiles.analyzerFilePaths[i], sessionFiles.analyzerFileData[i]);
                        }
                        // These two objects exist only when the session was saved with a capture.
                        // For a file without them, the read throws, the fields stay null and Start
                        // is not pressed automatically below.
                        try
                        {
                            graphSetupFromFile = (GraphSetup)bFormatIn.Deserialize(ms);
                            acquisitionResultsFromFile = (AcquisitionResults)bFormatIn.Deserialize(ms);
                        }
                        catch (Exception ex)
                        {
                        }
                        
                        ms.Close();
                    }
                    catch (Exception ex)
                    {
                        CustomMessageBox box = new CustomMessageBox("The session file " + startupSessionFileName + " could not be opened: " + ex.Message, false);
                        box.Owner = this;
                        box.ShowDialog();
                    }
                }
            }

            session = new Session(appManager.Path);

            acquisitionEngine = new AcquisitionEngine(session);



            // Only width and position are restored. The size and location handlers are attached
            // after these assignments, so restoring the window does not immediately save these
            // values back.
            this.Width = session.logicSettings.windowWidth;
            this.Top = session.logicSettings.windowTop;
            this.Left = session.logicSettings.windowLeft;

            this.SizeChanged += new SizeChangedEventHandler(LogicMain_SizeChanged);
            this.LocationChanged += new EventHandler(LogicMain_LocationChanged);

            InitGlass();
            // Must exist before acquisitionEngine.Init, which reads two of its flags.
            cheats = new Cheats();

            //show a UI regardless of whether the device is attached
            //deal with it later, if the device is unplugged
            double sampleRate = session.logicSettings.SampleRateHz / 1E6;
            // Settings hold hertz and sample counts, but the boxes show millions. For example,
            // 16000000 Hz becomes 16, which matches "16 MHz".
            double postTriggerSamples = session.logicSettings.SamplesToCollectPostTrigger / 1E6;

            SetComboBox(sampleRate, " MHz", ref sampleRateComboBox);
            SetComboBox(postTriggerSamples, " M Samples", ref samplesComboBox);

            //get all the signal user controls
            foreach (UIElement element in inputsStackPanel.Children)
            {
                if (element is SignalUserControl)
                {
                    signalUserControls.Add((SignalUserControl)element);
                }
            }
            // Exactly 8 channel controls are required; every channel loop below indexes 0 to 7.
            if (signalUserControls.Count != 8)
            {
                throw new Exception();
            }

            // Runs before the SignalNameChanged and TriggerChanged handlers are attached, so
            // filling the controls from the session does not trigger their save paths.
            InitSignalUserControl();

            for (int i = 0; i < 8; i++)
            {
                signalUserControls[i].SignalNameChanged += new SignalUserControl.SignalNameChangedDelegate(LogicMain_SignalNameChanged);
                signalUserControls[i].TriggerChanged += new SignalUserControl.TriggerChangedDelegate(LogicMain_TriggerChanged);
                // ColorConverter parses the control's color string. A string it cannot parse
                // throws here, during startup.
                wireColors[i] = (Color)System.Windows.Media.ColorConverter.ConvertFromString(signalUserControls[i].SignalColor);
            }

            // The engine may raise these events from another thread. Each handler checks
            // CheckAccess and re-queues itself on the Dispatcher when it is not on the UI thread.
            acquisitionEngine.OnConnect += new AcquisitionEngine.OnConnectDelegate(acquisitionEngine_OnConnect);
            acquisitionEngine.OnDisconnect += new AcquisitionEngine.OnDisconnectDelegate(acquisitionEngine_OnDisconnect);
            acquisitionEngine.OnError += new AcquisitionEngine.OnErrorDelegate(acquisitionEngine_OnError);
            acquisitionEngine.OnProgress += new AcquisitionEngine.OnProgressDelegate(acquisitionEngine_OnProgress);
            acquisitionEngine.OnStart += new AcquisitionEngine.OnStartDelegate(acquisitionEngine_OnStart);
            acquisitionEngine.OnTrigger += new AcquisitionEngine.OnTriggerDelegate(acquisitionEngine_OnTrigger);
            acquisitionEngine.OnSuccess += new AcquisitionEngine.OnSuccessDelegate(acquisitionEngine_OnSuccess);            

            // Init comes after every handler is attached, so any event raised during Init is
            // already handled.
            acquisitionEngine.Init(appManager.Path, cheats.LoadDefaultCypressFirmware, cheats.LoadDefaultCypressEeprom);
            SetTitle();

            // The caption tells the user whether Start will capture for real or simulate.
            // startButton_Click checks Connected again at click time and does not rely on this
            // caption.
            if (acquisitionEngine.Connected == true)
                startButton.Content = "Start";
            else
                startButton.Content = "Start Simulation";

            // Throws if the stored pre-trigger count is not one of the four fixed menu values.
            UpdatePreTriggerMenuItems();

            graphUserControl.OnProgress += new GraphUserControl.OnProgressDelegate(graphUserControl_OnProgress);
            graphUserControl.OnRenderComplete += new GraphUserControl.OnRenderCompleteDelegate(graphUserControl_OnRenderComplete);
            graphUserControl.OnTiminigMarkersBothValid +=new GraphUserControl.OnTiminigMarkersBothValidDelegate(graphUserControl_OnTiminigMarkersBothValid);
            graphUserControl.OnTiminigMarkersInvalid +=new GraphUserControl.OnTiminigMarkersInvalidDelegate(graphUserControl_OnTiminigMarkersInvalid);

            {
                //analyzers
                int indexOfAnalyzersSeperator = optionsMenuItem.Items.IndexOf(analyzersSeparator);
                // Analyzer menu items are placed in optionsMenuItem relative to the separator's
                // index. Every analyzer item click is routed to analyzerMenuItem_Click.
                analyzerManager = new AnalyzerManager(optionsMenuItem, indexOfAnalyzersSeperator, new RoutedEventHandler(analyzerMenuItem_Click), appManager.Path, wireColors);
                analyzerManager.SetupFromSettings(session);
                analyzerManager.UpdateMenu(optionsMenuItem);
                UpdateCsvMenuItems();
            }

            this.KeyUp += new KeyEventHandler(LogicMain_KeyUp);


            // When the session file carried both a graph setup and results, Start is pressed
            // through its automation peer. This raises Click as a user press would, and
            // startButton_Click then takes its from-file branch and renders the stored capture
            // without a device.
            if (acquisitionResultsFromFile != null && graphSetupFromFile != null)
            {
                ButtonAutomationPeer peer = new ButtonAutomationPeer(startButton);
                IInvokeProvider buttonProvider = (IInvokeProvider)peer.GetPattern(PatternInterface.Invoke);
                buttonProvider.Invoke();
            }

            marqueeSurface.OnComplete += new MarqueeSurface.OnCompleteDelegate(marqueeSurface_OnComplete);

            // The check runs asynchronously; its answer arrives in
            // webClient_DownloadStringCompleted.
            if (session.logicSettings.checkForUpdates == true)
                StartLatestVersionCheck();


            graphUserControl.SetSession(session);

            //the combo boxes show time passed, so we need to update this now that we've loaded the session.
            UpdateSamplesAndFrequencyComboBoxes();
        }

        /// <summary>
        /// Rewrites the list in place and returns the same instance.
        /// </summary>
        List<string> LocalizeFiles(List<string> files)
        {
            for (int i = 0; i < files.Count; i++)
            {
                files[i] = LocalizeFile(files[i]);
            }
            return files;
        }

        /// <summary>
        /// Only the file name survives. Two stored paths with the same file name map to one local
        /// file, and the later write wins.
        /// </summary>
        string LocalizeFile(string filePath)
        {
            string filename = Path.GetFileName(filePath);
            return appManager.Path + filename;
        }

        /// <summary>
        /// Shortcuts fire on key release and only when Control is the only modifier held. Ctrl+Q
        /// saves a full screenshot, Ctrl+W a region, and Ctrl+1 and Ctrl+2 go to the graph.
        /// Ctrl+Shift+Q does nothing, because Modifiers must equal Control exactly.
        /// </summary>
        void LogicMain_KeyUp(object sender, KeyEventArgs e)
        {
            if (Keyboard.Modifiers != ModifierKeys.Control)
                return;

            if (e.Key == Key.Q)
                SaveScreenshot();

            if (e.Key == Key.W)
                SaveScreenshotRegion();

            if (e.Key == Key.D1)
                this.graphUserControl.OnKeyPressCtrl1();

            if (e.Key == Key.D2)
                this.graphUserControl.OnKeyPressCtrl2();
        }

        void analyzerMenuItem_Click(object sender, RoutedEventArgs e)
        {
            //called if the user clicks an analyzer
            SetGraphInvalid();
            // The last argument tells the manager whether no device is connected, that is, whether
            // a capture would be simulated.
            bool analyzerChanged = analyzerManager.Click(optionsMenuItem, sender, this, session, !(acquisitionEngine.Connected));
            // If the analyzer set changed and a capture exists, the analyzers are rerun over the
            // existing results. updateAnalyzersOnly is set and Start is enabled and pressed, so
            // startButton_Click skips capture and jumps to the analyzer phase. Without a change,
            // the graph is simply re-enabled if it has data.
            if (analyzerChanged == true)
            {
                if (acquisitionEngine.results != null)
                {
                    updateAnalyzersOnly = true;
                    startButton.IsEnabled = true;

                    ButtonAutomationPeer peer = new ButtonAutomationPeer(startButton);
                    IInvokeProvider buttonProvider = (IInvokeProvider)peer.GetPattern(PatternInterface.Invoke);
                    buttonProvider.Invoke();
                }
            }
            else if (graphUserControl.AcqResults != null)
                SetGraphVaild();
            analyzerManager.UpdateMenu(optionsMenuItem);
            analyzerManager.SaveSettings(session);
            UpdateCsvMenuItems();

            // Analyzer setup may rewrite the session's signal names. The name handler is detached
            // while the text boxes are refreshed, so these writes are not saved straight back, and
            // then it is reattached. Removing a freshly built delegate works because delegate
            // equality compares target and method.
            for (int i = 0; i < 8; i++)
            {
                signalUserControls[i].SignalNameChanged -= new SignalUserControl.SignalNameChangedDelegate(LogicMain_SignalNameChanged);
                signalUserControls[i].signal.nameTextBox.Text = session.logicSettings.signalNames[i];
                signalUserControls[i].SignalNameChanged += new SignalUserControl.SignalNameChangedDelegate(LogicMain_SignalNameChanged);
            }
        }

        /// <summary>
        /// If glass is unavailable, a stored useGlass of true is cleared and saved, so the dialogs
        /// that take useGlass receive false. If glass is available and on, the bg element is hidden
        /// so the glass shows through.
        /// </summary>
        void InitGlass()
        {
            bool glassAvailible = GlassHelper.GlassAvailible();
            if (glassAvailible == false)
            {
                if (session.logicSettings.useGlass == true)
                {
                    session.logicSettings.useGlass = false;
                    session.Save();
                }
            }
            else
            {
                if (session.logicSettings.useGlass == true)
                {
                    bg.Visibility = Visibility.Hidden;
                    GlassHelper.EnableGlass(this);
                }
                else
                {
                    bg.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Called after Preferences. Unlike InitGlass, it also turns glass off when the setting is
        /// off, and it leaves the stored setting untouched when glass is unavailable.
        /// </summary>
        void UpdateGlass()
        {
            if (GlassHelper.GlassAvailible() == false)
                return;
            if (session.logicSettings.useGlass == true)
            {
                bg.Visibility = Visibility.Hidden;
                GlassHelper.EnableGlass(this);
            }
            else
            {
                bg.Visibility = Visibility.Visible;
                GlassHelper.DisableGlass(this);
            }
        }

        /// <summary>
        /// Each of the four analyzer save items is enabled only when its analyzer slot is filled
        /// and acquisition results exist. SaveAnalyzerData indexes analyzerManager directly and
        /// counts on this gating.
        /// </summary>
        void UpdateCsvMenuItems()
        {
            if (analyzerManager[0] == null || acquisitionEngine.results == null)
                saveAnalyzer1DataMenuItem.IsEnabled = false;
            else
                saveAnalyzer1DataMenuItem.IsEnabled = true;

            if (analyzerManager[1] == null || acquisitionEngine.results == null)
                saveAnalyzer2DataMenuItem.IsEnabled = false;
            else
                saveAnalyzer2DataMenuItem.IsEnabled = true;

            if (analyzerManager[2] == null || acquisitionEngine.results == null)
                saveAnalyzer3DataMenuItem.IsEnabled = false;
            else
                saveAnalyzer3DataMenuItem.IsEnabled = true;

            if (analyzerManager[3] == null || acquisitionEngine.results == null)
                saveAnalyzer4DataMenuItem.IsEnabled = false;
            else
                saveAnalyzer4DataMenuItem.IsEnabled = true;
        }

        void preferencesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The dialog edits the session directly, so glass is refreshed afterwards in case
            // useGlass changed.
            Preferences window = new Preferences(session, this);
            window.ShowDialog();
            UpdateGlass();
        }

        /// <summary>
        /// Runs after the graph has drawn, and starts the analyzer phase. ResetReRunAnalyzer
        /// installs the progress and completion callbacks. A true result from RunAnalyzer leads to
        /// FinishAcquisition; otherwise the chain continues in analyzer_OnAnalyzerComplete, which
        /// calls RunAnalyzer again. Off the UI thread, the method only queues itself on the
        /// Dispatcher.
        /// </summary>
        void graphUserControl_OnRenderComplete()
        {
            //called by graph user control when rendering is complete
            if (this.CheckAccess() == true)
            {
                progressTextBlock.Text = "Analyzing...";

                analyzerManager.ResetReRunAnalyzer(analyzer_OnAnalyzerProgress, analyzer_OnAnalyzerComplete);
                if (analyzerManager.RunAnalyzer(graphUserControl.AcqResults))
                {
                    FinishAcquisition();
                }
            }
            else
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new SimpleDelegate(graphUserControl_OnRenderComplete));
        }

        /// <summary>
        /// Analyzer progress reuses the graph's progress-bar mapping.
        /// </summary>
        void analyzer_OnAnalyzerProgress(double percentComplete)
        {
            graphUserControl_OnProgress(percentComplete);
        }

        void analyzer_OnAnalyzerComplete()
        {
            if (this.CheckAccess() == true)
            {
                if (analyzerManager.RunAnalyzer(graphUserControl.AcqResults))
                {
                    FinishAcquisition();
                }
            }
            else
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new SimpleDelegate(analyzer_OnAnalyzerComplete));
        }

        /// <summary>
        /// Hands the analyzers to the graph, then closes the progress overlay by invoking
        /// progressCancelButton. cancelButtonWasProgramaticlyPressed tells
        /// progressCancelButton_Click that this press did not come from the user. The button is
        /// enabled first because invoking a disabled button through its automation peer throws
        /// ElementNotEnabledException.
        /// </summary>
        void FinishAcquisition()
        {
            //called when the analyzers are done
            if (this.CheckAccess() == true)
            {
                graphUserControl.SetAnalyzers(analyzerManager);

                cancelButtonWasProgramaticlyPressed = true;
                progressCancelButton.IsEnabled = true;
                ButtonAutomationPeer peer = new ButtonAutomationPeer(progressCancelButton);
                IInvokeProvider button = (IInvokeProvider)peer.GetPattern(PatternInterface.Invoke);
                button.Invoke();

                // A full re-initialization follows new data; a lighter refresh follows an
                // analyzer-only rerun. The flag is cleared here, so the next Start performs a real
                // capture again.
                if (updateAnalyzersOnly == false)
                {
                    graphUserControl.InitAfterNewDataCollection();
                }
                else
                {
                    graphUserControl.InitAfterNewAnalysis();
                    updateAnalyzersOnly = false;
                }
                SetGraphVaild();

                // A graph setup restored from a session file is applied after the first render
                // that follows loading, then cleared so later captures keep their own view.
                if (graphSetupFromFile != null)
                {
                    //only do this once
                    this.graphUserControl.SetupGraph(graphSetupFromFile);
                    graphSetupFromFile = null;
                }

                analyzerManager.UpdateMenu(optionsMenuItem);
                UpdateCsvMenuItems();

                // In read-only mode, Start stays disabled after the single run.
                if (appManager.ReadOnly == true)
                {
                    startButton.IsEnabled = false;
                }
            }
            else
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new SimpleDelegate(FinishAcquisition));
            }
        }


        /// <summary>
        /// Maps a 0-to-1 fraction onto the bar's range: with Minimum 0 and Maximum 100, 0.25 gives
        /// 25. Off the UI thread, the value is passed along to the re-queued call.
        /// </summary>
        void graphUserControl_OnProgress(double percentComplete)
        {
            if (this.CheckAccess() == true)
            {
                progressBar.Value = percentComplete * (progressBar.Maximum - progressBar.Minimum) + progressBar.Minimum;
                return;
            }
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new acquisitionEngine_OnProgressDelegate(graphUserControl_OnProgress), percentComplete);
        }

        /// <summary>
        /// For a loaded session, the stored results replace the engine's results and the field is
        /// cleared, so only the first Start uses them. graphSetupFromFile stays set until
        /// FinishAcquisition applies it. Cancel is disabled while rendering.
        /// </summary>
        void acquisitionEngine_OnSuccess()
        {
            if (this.CheckAccess() == true)
            {
                if (acquisitionResultsFromFile != null && graphSetupFromFile != null)
                {
                    acquisitionEngine.results = this.acquisitionResultsFromFile;
                    acquisitionResultsFromFile = null;
                }
                graphUserControl.StartRender(acquisitionEngine.results);

                progressTextBlock.Text = "Rendering...";
                progressCancelButton.IsEnabled = false;
            }
            else
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new SimpleDelegate(acquisitionEngine_OnSuccess));
        }

        /// <summary>
        /// After the trigger, the bar switches from indeterminate to determinate and Cancel becomes
        /// Stop. With triggers set, the text adds the pre-trigger fill, where format 0% scales by
        /// 100 and rounds: 0.37 gives "37% of Pre-Trigger buffer was filled."
        /// </summary>
        void acquisitionEngine_OnTrigger(double proportionOfPreTriggerBufferFilled)
        {
            if (this.CheckAccess() == true)
            {
                if (areAnyTriggersSet == false)
                {
                    progressTextBlock.Text = "Acquiring...";
                }
                else
                {
                    progressTextBlock.Text = "Acquiring..." + Environment.NewLine + String.Format("{0:0%} of Pre-Trigger buffer was filled.", proportionOfPreTriggerBufferFilled);
                }
                progressCancelButton.Content = ("Stop");
                progressBar.IsIndeterminate = false;
                progressBar.Value = progressBar.Minimum;
            }
            else
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new OnTriggerDelegate(acquisitionEngine_OnTrigger), proportionOfPreTriggerBufferFilled);
        }

        /// <summary>
        /// On the UI thread this handler does nothing; it only moves itself there.
        /// </summary>
        void acquisitionEngine_OnStart()
        {
            if (this.CheckAccess() == true)
            {
            }
            else
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new SimpleDelegate(acquisitionEngine_OnStart));
        }

        void acquisitionEngine_OnProgress(double percentComplete)
        {
            if (this.CheckAccess() == true)
            {
                progressBar.Value = percentComplete * (progressBar.Maximum - progressBar.Minimum) + progressBar.Minimum;
            }
            else
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new acquisitionEngine_OnProgressDelegate(acquisitionEngine_OnProgress), percentComplete);
        }

        /// <summary>
        /// Only Disconnect and DataRate set a message; any other value leaves the text as it was.
        /// DataRate also moves the sample-rate box one item down through LowerSampleRate.
        /// </summary>
        void acquisitionEngine_OnError(LogicInterfaceNamespace.USBErrorType error)
        {
            if (this.CheckAccess() == true)
            {
                progressBar.Value = progressBar.Minimum;
                progressCancelButton.Content = "Close";

                switch (error)
                {
                    case LogicInterfaceNamespace.USBErrorType.Disconnect:
                        progressTextBlock.Text = "Error: device disconnected";
                        break;
                    case LogicInterfaceNamespace.USBErrorType.DataRate:
                        progressTextBlock.Text = "Error: The USB data rate could not be maintained.  The data rate has been lowered.  Please try again.";
                        LowerSampleRate();
                        break;
                }
            }
            else
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new acquisitionEngine_OnErrorDelegate(acquisitionEngine_OnError), error);
        }

        /// <summary>
        /// Delegate types for Dispatcher.BeginInvoke; each signature must match the handler being
        /// re-queued and the arguments passed with it.
        /// </summary>
        delegate void SimpleDelegate();
        delegate void OnTriggerDelegate(double proportionOfPreTriggerBufferFilled);
        delegate void acquisitionEngine_OnErrorDelegate(LogicInterfaceNamespace.USBErrorType error);
        delegate void acquisitionEngine_OnProgressDelegate(double percentComplete);

        /// <summary>
        /// Connection changes refresh the title and switch the Start caption between real capture
        /// and simulation.
        /// </summary>
        void acquisitionEngine_OnDisconnect()
        {
            if (this.CheckAccess() == true)
            {
                SetTitle();
                startButton.Content = "Start Simulation";
            }
            else
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new SimpleDelegate(acquisitionEngine_OnDisconnect));
        }

        void acquisitionEngine_OnConnect()
        {
            if (this.CheckAccess() == true)
            {
                SetTitle();
                startButton.Content = "Start";
            }
            else
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new SimpleDelegate(acquisitionEngine_OnConnect));
        }

        /// <summary>
        /// Set by analyzerMenuItem_Click, read by startButton_Click and FinishAcquisition, and
        /// cleared at the end of FinishAcquisition.
        /// </summary>
        bool updateAnalyzersOnly;
        /// <summary>
        /// Set only from the startup session file and applied once in FinishAcquisition.
        /// </summary>
        GraphSetup graphSetupFromFile;
        /// <summary>
        /// Set only from the startup session file. It is moved into the engine in
        /// acquisitionEngine_OnSuccess and then nulled.
        /// </summary>
        AcquisitionResults acquisitionResultsFromFile;
        /// <summary>
        /// True only between the programmatic press in FinishAcquisition and the click handler that
        /// clears it.
        /// </summary>
        bool cancelButtonWasProgramaticlyPressed = false;
        Cheats cheats;
        MultiAppManager appManager;
        AnalyzerManager analyzerManager;
        /// <summary>
        /// The content grid is disabled for the whole run. There are three paths: stored results
        /// from a session file go straight to OnSuccess without the engine; an analyzer-only rerun
        /// goes straight to the analyzer phase; otherwise a real capture runs when connected, or a
        /// simulation when not.
        /// </summary>
        void startButton_Click(object sender, RoutedEventArgs e)
        {
            ContentGrid.IsEnabled = false;
            SetGraphInvalid();
            if (acquisitionResultsFromFile != null && graphSetupFromFile != null)
            {
                progressCancelButton.IsEnabled = false;
                acquisitionEngine_OnSuccess();
            }
            else
            {
                if (updateAnalyzersOnly == false)
                {

                    progressBar.IsIndeterminate = true;
                    progressTextBlock.Text = "Waiting for trigger...";
                    progressCancelButton.Content = ("Cancel");
                    progressCancelButton.IsEnabled = true;
                    //setup our aquisition engine
                    acquisitionEngine.session = this.session;
                    //now check if we're simulating, or performing this acquistion normally
                    if (acquisitionEngine.Connected == true)
                    {
                        acquisitionEngine.Start();
                    }
                    else
                    {
                        // A simulation needs a sample rate at least the analyzers' minimum. The
                        // list is reversed on the assumption that the box lists rates from highest
                        // to lowest, the order LowerSampleRate also relies on, and the loop then
                        // finds the smallest rate that is high enough. With items 24, 16, 8 and 4
                        // MHz and a 10 MHz minimum, it picks 16 MHz. If none is high enough, i
                        // reaches len, the highest rate is used and the user is warned.
                        int minSampleRate = analyzerManager.MinSampleRate;
                        if (session.logicSettings.SampleRateHz < minSampleRate)
                        {
                            //we're going to have to increase the sample rate so the analyzers are properly simulated.
                            //this might fail if we don't support the necessary sample rate...
                            int[] sampleRates = GetAvalibleSampleRates();
                            Array.Reverse(sampleRates);
                            int len = sampleRates.Length;
                            int i = 0;
                            for (; i < len; i++)
                            {
                                if (sampleRates[i] >= minSampleRate)
                                    break;
                            }
                            if (i == len)
                            {
                                session.logicSettings.SampleRateHz = sampleRates[len - 1];
                                session.Save();
                                double sampleRate = session.logicSettings.SampleRateHz / 1E6;
                                SetComboBox(sampleRate, " MHz", ref sampleRateComboBox);
                                string msg = "The selected analyzer requires a sample frequency higher than what is available.  Continue at your own risk.";
                                CustomMessageBox box = new CustomMessageBox(msg, session.logicSettings.useGlass);
                                box.Owner = this;
                                box.ShowDialog();
                            }
                            else
                            {

                                session.logicSettings.SampleRateHz = sampleRates[i];
                                session.Save();
                                double sampleRate = session.logicSettings.SampleRateHz / 1E6;
                                SetComboBox(sampleRate, " MHz", ref sampleRateComboBox);
                                string msg = "In order to properly simulate data for the selected analyzerManager, the sample rate was increased to " + sampleRate + " MHz.";
                                CustomMessageBox box = new CustomMessageBox(msg, session.logicSettings.useGlass);
                                box.Owner = this;
                                box.ShowDialog();
                            }
                        }
                        // The analyzers prepare their simulated signals at the final rate, and the
                        // engine then runs with their generator delegates.
                        analyzerManager.SetupForSimualtedData(session.logicSettings.SampleRateHz);
                        acquisitionEngine.StartSimulation(analyzerManager.GetSimulatedDataDelegateList());
                    }
                }
                else
                {
                    //evaluate our first analyzer...
                    progressCancelButton.IsEnabled = false;
                    // Analyzer-only rerun: no capture and no render, straight to the analyzer
                    // phase.
                    graphUserControl_OnRenderComplete();
                }
            }
        }

        /// <summary>
        /// Stops a running capture. If the capture had already triggered, the routed Click is
        /// marked handled. A real user press re-enables the graph when data exists, while the
        /// programmatic press from FinishAcquisition only clears the flag.
        /// </summary>
        void progressCancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (acquisitionEngine.InProgress == true)
            {
                acquisitionEngine.Stop();
                if (acquisitionEngine.IsTriggered == true)
                {
                    e.Handled = true;
                }
            }
            if (cancelButtonWasProgramaticlyPressed == false)
            {
                if (graphUserControl.AcqResults != null)
                    SetGraphVaild();
            }
            else
            {
                cancelButtonWasProgramaticlyPressed = false;
            }
        }

        /// <summary>
        /// In read-only mode, the title shows the loaded session's file name in place of the
        /// connection state.
        /// </summary>
        void SetTitle()
        {
            if (appManager.ReadOnly == true)
            {
                mainWindow.Title = "Solvatia Logic " + GetVersionStringForDisplay() + " - [" + startupSessionFileName + " - Read Only]";
                return;
            }
            if (acquisitionEngine.Connected == true)
                mainWindow.Title = "Solvatia Logic " + GetVersionStringForDisplay() + " - [Connected]";
            else
                mainWindow.Title = "Solvatia Logic " + GetVersionStringForDisplay() + " - [Disconnected]";
        }

        /// <summary>
        /// Moves one item down the list and does nothing at the last item.
        /// </summary>
        void LowerSampleRate()
        {
            //get the current sample rate
            int currentIndex = sampleRateComboBox.SelectedIndex;
            int maxIndex = sampleRateComboBox.Items.Count - 1;
            if (currentIndex != maxIndex)
            {
                sampleRateComboBox.SelectedIndex++;
            }
        }

        /// <summary>
        /// Formats with the current culture and no space: 24000000 gives "24MHz". It is used in
        /// default export names such as "_24MHz.csv".
        /// </summary>
        string GetSampleRateText(int sampleRate)
        {
            double rate = sampleRate;
            rate /= 1e6;
            return rate.ToString() + "MHz";
        }

        /// <summary>
        /// Converts each item to hertz in list order: "24 MHz" gives 24, which gives 24000000. The
        /// int cast truncates any fraction of a hertz.
        /// </summary>
        int[] GetAvalibleSampleRates()
        {
            List<int> ret = new List<int>();
            int itemCount = sampleRateComboBox.Items.Count;
            for (int i = 0; i < itemCount; i++)
            {
                string stringItem = ((ComboBoxItem)sampleRateComboBox.Items[i]).Content.ToString();
                stringItem = stringItem.Replace(" M Samples", "");
                stringItem = stringItem.Replace(" MHz", "");
                double d;
                if (Double.TryParse(stringItem, NumberStyles.Any, CultureInfo.InvariantCulture, out d) == true)
                {
                    ret.Add((int)(d * 1e6));
                }
                else
                {
                    throw new Exception("The string " + stringItem + " is not a valid Double");
                }
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Stores the chosen rate in hertz and saves. The tooltips are refreshed because the
        /// capture-length tooltips depend on the rate.
        /// </summary>
        void sampleRateComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //set our AcquisitionSettings
            double sampleRate = GetComboBox(ref sampleRateComboBox);
            session.logicSettings.SampleRateHz = (int)(sampleRate * 1E6);
            session.Save();

            UpdateSamplesAndFrequencyComboBoxes();
        }

        void samplesComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //set our AcquisitionSettings
            double samples = GetComboBox(ref samplesComboBox);
            session.logicSettings.SamplesToCollectPostTrigger = (int)(samples * 1E6);
            session.Save();

            UpdateSamplesAndFrequencyComboBoxes();
        }

        /// <summary>
        /// Rate items show the sample period: 24 MHz gives 1/24000000 s, about 41.7 ns.
        /// Sample-count items show the post-trigger length at the current rate: 10 M samples at 24
        /// MHz gives about 0.417 s. GetDisplayTime formats both values.
        /// </summary>
        void UpdateSamplesAndFrequencyComboBoxes()
        {
            int itemCount = sampleRateComboBox.Items.Count;
            for (int i = 0; i < itemCount; i++)
            {
                ComboBoxItem item = (ComboBoxItem)sampleRateComboBox.Items[i];
                double sampleRate = GetComboBoxItem(ref item);
                item.ToolTip = graphUserControl.GetDisplayTime((1.0) / (sampleRate * 1e6));
            }


            double currentSampleRateHz = session.logicSettings.SampleRateHz;
            itemCount = samplesComboBox.Items.Count;
            for (int i = 0; i < itemCount; i++)
            {
                ComboBoxItem item = (ComboBoxItem)samplesComboBox.Items[i];
                double samples = GetComboBoxItem(ref item);
                item.ToolTip = graphUserControl.GetDisplayTime(samples * 1e6 / currentSampleRateHz);
            }
        }

        /// <summary>
        /// True when any of the four trigger bits on any of the eight channels is not DontCare. It
        /// only changes the text shown on trigger.
        /// </summary>
        bool areAnyTriggersSet;
        /// <summary>
        /// Copies each channel's name and four trigger bits from the session into the controls and
        /// recomputes areAnyTriggersSet.
        /// </summary>
        void InitSignalUserControl()
        {
            areAnyTriggersSet = false;
            for (int i = 0; i < 8; i++)
            {
                signalUserControls[i].SignalName = session.logicSettings.signalNames[i];

                signalUserControls[i].TriggerBit0 = session.trigger.GetBitState(i, 0);
                signalUserControls[i].TriggerBit1 = session.trigger.GetBitState(i, 1);
                signalUserControls[i].TriggerBit2 = session.trigger.GetBitState(i, 2);
                signalUserControls[i].TriggerBit3 = session.trigger.GetBitState(i, 3);

                if (signalUserControls[i].TriggerBit0 != BitState.DontCare)
                    areAnyTriggersSet = true;
                if (signalUserControls[i].TriggerBit1 != BitState.DontCare)
                    areAnyTriggersSet = true;
                if (signalUserControls[i].TriggerBit2 != BitState.DontCare)
                    areAnyTriggersSet = true;
                if (signalUserControls[i].TriggerBit3 != BitState.DontCare)
                    areAnyTriggersSet = true;
            }
        }

        /// <summary>
        /// Copies all 32 trigger bits from the controls back into the session, recomputes the flag
        /// and saves once after the loop.
        /// </summary>
        void LogicMain_TriggerChanged()
        {
            areAnyTriggersSet = false;
            for (int i = 0; i < 8; i++)
            {
                session.trigger.SetBitState(signalUserControls[i].TriggerBit0, i, 0);
                session.trigger.SetBitState(signalUserControls[i].TriggerBit1, i, 1);
                session.trigger.SetBitState(signalUserControls[i].TriggerBit2, i, 2);
                session.trigger.SetBitState(signalUserControls[i].TriggerBit3, i, 3);

                if (signalUserControls[i].TriggerBit0 != BitState.DontCare)
                    areAnyTriggersSet = true;
                if (signalUserControls[i].TriggerBit1 != BitState.DontCare)
                    areAnyTriggersSet = true;
                if (signalUserControls[i].TriggerBit2 != BitState.DontCare)
                    areAnyTriggersSet = true;
                if (signalUserControls[i].TriggerBit3 != BitState.DontCare)
                    areAnyTriggersSet = true;
            }

            session.Save();
        }

        /// <summary>
        /// Copies all eight names, not only the one that changed, then saves once.
        /// </summary>
        void LogicMain_SignalNameChanged()
        {
            for (int i = 0; i < 8; i++)
            {
                session.logicSettings.signalNames[i] = signalUserControls[i].SignalName;
            }
            session.Save();
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
        }

        void preTrigger1MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The four menu items set fixed pre-trigger counts: 10 thousand, 100 thousand, 1
            // million and 10 million samples. UpdatePreTriggerMenuItems accepts only these values.
            session.logicSettings.SamplesToCollectPreTrigger = 10000;
            session.Save();
            UpdatePreTriggerMenuItems();
        }
        void preTrigger2MenuItem_Click(object sender, RoutedEventArgs e)
        {
            session.logicSettings.SamplesToCollectPreTrigger = 100000;
            session.Save();
            UpdatePreTriggerMenuItems();
        }

        void preTrigger3MenuItem_Click(object sender, RoutedEventArgs e)
        {
            session.logicSettings.SamplesToCollectPreTrigger = 1000000;
            session.Save();
            UpdatePreTriggerMenuItems();
        }

        void preTrigger4MenuItem_Click(object sender, RoutedEventArgs e)
        {
            session.logicSettings.SamplesToCollectPreTrigger = 10000000;
            session.Save();
            UpdatePreTriggerMenuItems();
        }

        /// <summary>
        /// Keeps exactly one of the four items checked, like radio buttons. Any other stored count
        /// throws, including one edited into the settings file.
        /// </summary>
        void UpdatePreTriggerMenuItems()
        {
            switch (session.logicSettings.SamplesToCollectPreTrigger)
            {
                case 10000:
                    preTrigger1MenuItem.IsChecked = true;
                    preTrigger2MenuItem.IsChecked = false;
                    preTrigger3MenuItem.IsChecked = false;
                    preTrigger4MenuItem.IsChecked = false;
                    break;
                case 100000:
                    preTrigger1MenuItem.IsChecked = false;
                    preTrigger2MenuItem.IsChecked = true;
                    preTrigger3MenuItem.IsChecked = false;
                    preTrigger4MenuItem.IsChecked = false;
                    break;
                case 1000000:
                    preTrigger1MenuItem.IsChecked = false;
                    preTrigger2MenuItem.IsChecked = false;
                    preTrigger3MenuItem.IsChecked = true;
                    preTrigger4MenuItem.IsChecked = false;
                    break;
                case 10000000:
                    preTrigger1MenuItem.IsChecked = false;
                    preTrigger2MenuItem.IsChecked = false;
                    preTrigger3MenuItem.IsChecked = false;
                    preTrigger4MenuItem.IsChecked = true;
                    break;
                default:
                    throw new Exception("Unexpected session.acquisitionSettings.SamplesToCollectPreTrigger value");
            }
        }

        /// <summary>
        /// Exports the whole capture. The default name is built from the capture's rate, for
        /// example "_24MHz.csv", so this item needs results; SetGraphInvalid disables it while
        /// there are none.
        /// </summary>
        void saveCsvMenuItem_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();
            dlg.Filter = "csv files (*.csv)|*.csv|All files (*.*)|*.*";
            dlg.FileName = "_" + GetSampleRateText(acquisitionEngine.results.SampleRateHz) + ".csv";
            dlg.RestoreDirectory = true;
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            SaveAsCsvWindow saveWindow = new SaveAsCsvWindow(acquisitionEngine.results.data, dlg.FileName);
            saveWindow.Owner = this;
            saveWindow.ShowDialog();
        }

        void saveCsvBetweenTiminigMarkersMenuItem_Click(object sender, RoutedEventArgs e)
        {
            int sample0 = graphUserControl.GetT0SampleNumber();
            int sample1 = graphUserControl.GetT1SampleNumber();

            // The two markers may come in either order, so they are swapped to make sample0 no
            // greater than sample1. With T0 at 500 and T1 at 200, the range is 200 to 500. Equal
            // markers leave nothing to save.
            if (sample0 > sample1)
            {
                //swap
                int temp = sample1;
                sample1 = sample0;
                sample0 = temp;
            }

            if (sample0 == sample1)
            {
                string msg = "no samples to save.";
                CustomMessageBox box = new CustomMessageBox(msg, session.logicSettings.useGlass);
                box.Owner = this;
                box.ShowDialog();
                return;
            }

            System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();
            dlg.Filter = "csv files (*.csv)|*.csv|All files (*.*)|*.*";
            dlg.FileName = "_" + GetSampleRateText(acquisitionEngine.results.SampleRateHz) + ".csv";
            dlg.RestoreDirectory = true;
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            SaveAsCsvWindow saveWindow = new SaveAsCsvWindow(acquisitionEngine.results.data, dlg.FileName, sample0, sample1);
            saveWindow.Owner = this;
            saveWindow.ShowDialog();
        }

        /// <summary>
        /// After validation, a new LogicApp.exe is started with the quoted path and this window
        /// closes. The new process opens the file on its startup path.
        /// </summary>
        void loadSessionMenuItem_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
            dlg.Filter = "LogicSession files (*.logicsession)|*.logicsession|All files (*.*)|*.*";
            dlg.RestoreDirectory = true;
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            if (this.IsFileValidSessionFile(dlg.FileName) == false)
            {
                string msg = "Sorry, but that doesn't appear to be a valid LogicSession file.";
                CustomMessageBox box = new CustomMessageBox(msg, session.logicSettings.useGlass);
                box.Owner = this;
                box.ShowDialog();
                return;
            }
            else
            {
                string path = System.Reflection.Assembly.GetExecutingAssembly().Location;
                path = System.IO.Path.GetDirectoryName(path) + "\\LogicApp.exe";

                Process.Start(path, "\"" + dlg.FileName + "\"");
                this.Close();
            }
        }

        /// <summary>
        /// Bundles the session settings file and the analyzer data files in use into SessionFiles,
        /// with contents read now. When a capture exists, the graph setup and results are
        /// serialized after it. The whole stream is then gzip-compressed to the chosen file. This
        /// order must match the reads at startup and in IsFileValidSessionFile.
        /// </summary>
        void saveSessionMenuItem_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();
            dlg.Filter = "LogicSession files (*.logicsession)|*.logicsession|All files (*.*)|*.*";
            dlg.RestoreDirectory = true;

            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;
            //Get our local app data xml path
            string sessionFilePath = session.GetSessionFile();
            byte[] sessionFileData = File.ReadAllBytes(sessionFilePath);
            List<string> filePaths = analyzerManager.GetDataFilesInUse();
            List<byte[]> filesData = new List<byte[]>();
            foreach (string filepath in filePaths)
            {
                filesData.Add(File.ReadAllBytes(filepath));
            }
            SessionFiles sessionFiles = new SessionFiles(sessionFilePath, sessionFileData, filePaths, filesData);


            //zip them up
            String path = dlg.FileName;
            try
            {
                // The old file is deleted first because FileMode.OpenOrCreate does not truncate. A
                // shorter new file would otherwise leave stale bytes at the end.
                if (File.Exists(path) == true)
                    File.Delete(path);
                MemoryStream ms = new MemoryStream();
                BinaryFormatter bFormat = new BinaryFormatter();
                bFormat.Serialize(ms, sessionFiles);
                GraphSetup graphSetup;
                if (acquisitionEngine.results != null)
                {
                    graphSetup = graphUserControl.GetGraphSetup();
                    bFormat.Serialize(ms, graphSetup);
                    bFormat.Serialize(ms, acquisitionEngine.results);
                }
                byte[] data = ms.ToArray();
                ms.Close();

                var fileStream = File.Open(path, FileMode.OpenOrCreate);

                var zipStream = new GZipStream(fileStream, CompressionMode.Compress);


                // Write the compressed data  
                zipStream.Write(data, 0, data.Length);

                // Close the stream 
                zipStream.Close();
                fileStream.Close();
            }
            catch (Exception ex)
            {
                CustomMessageBox box = new CustomMessageBox("The file could not be saved: " + ex.Message, session.logicSettings.useGlass);
                box.Owner = this;
                box.ShowDialog();
            }
        }

        /// <summary>
        /// Exports the whole capture as binary with a rate-based default name such as "_24MHz.bin".
        /// </summary>
        void saveBinMenuItem_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();
            dlg.Filter = "binary files (*.bin)|*.bin|All files (*.*)|*.*";
            dlg.RestoreDirectory = true;
            dlg.FileName = "_" + GetSampleRateText(acquisitionEngine.results.SampleRateHz) + ".bin";
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            SaveAsBinWindow saveBin = new SaveAsBinWindow(acquisitionEngine.results.data, dlg.FileName);
            saveBin.Owner = this;
            saveBin.ShowDialog();
        }

        void saveBinBetweenTiminigMarkersMenuItem_Click(object sender, RoutedEventArgs e)
        {
            int sample0 = graphUserControl.GetT0SampleNumber();
            int sample1 = graphUserControl.GetT1SampleNumber();

            // Same marker ordering and empty-range rule as the CSV range export.
            if (sample0 > sample1)
            {
                //swap
                int temp = sample1;
                sample1 = sample0;
                sample0 = temp;
            }

            if (sample0 == sample1)
            {
                string msg = "no samples to save.";
                CustomMessageBox box = new CustomMessageBox(msg, session.logicSettings.useGlass);
                box.Owner = this;
                box.ShowDialog();
                return;
            }

            System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();

            dlg.Filter = "binary files (*.bin)|*.bin|All files (*.*)|*.*";
            dlg.RestoreDirectory = true;
            dlg.FileName = "_" + GetSampleRateText(acquisitionEngine.results.SampleRateHz) + ".bin";

            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            SaveAsBinWindow saveBin = new SaveAsBinWindow(acquisitionEngine.results.data, dlg.FileName, sample0, sample1);

            saveBin.Owner = this;
            saveBin.ShowDialog();
        }

        void saveAnalyzer1DataMenuItem_Click(object sender, RoutedEventArgs e)
        {
            SaveAnalyzerData(0);
        }
        void saveAnalyzer2DataMenuItem_Click(object sender, RoutedEventArgs e)
        {
            SaveAnalyzerData(1);
        }
        void saveAnalyzer3DataMenuItem_Click(object sender, RoutedEventArgs e)
        {
            SaveAnalyzerData(2);
        }
        void saveAnalyzer4DataMenuItem_Click(object sender, RoutedEventArgs e)
        {
            SaveAnalyzerData(3);
        }
        /// <summary>
        /// analyzerNumber is zero-based, from 0 to 3, while the message shows it one-based. Empty
        /// CSV text shows a message and no file dialog opens.
        /// </summary>
        void SaveAnalyzerData(int analyzerNumber)
        {
            //get the csv data.  If nothing is there...
            string csv = analyzerManager[analyzerNumber].GetCsvData();
            if (csv.Length == 0)
            {
                CustomMessageBox box = new CustomMessageBox("Analyzer " + (analyzerNumber + 1).ToString() + " doesn't have any data to save.", session.logicSettings.useGlass);
                box.Owner = this;
                box.ShowDialog();
                return;
            }

            System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();
            dlg.Filter = "text files (*.txt)|*.txt|All files (*.*)|*.*";
            dlg.RestoreDirectory = true;
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            try
            {
                File.WriteAllText(dlg.FileName, csv);
            }
            catch (Exception ex)
            {
                CustomMessageBox box = new CustomMessageBox("The file could not be saved: " + ex.Message, session.logicSettings.useGlass);
                box.Owner = this;
                box.ShowDialog();
            }
        }

        void saveScreenshotMenuItem_Click(object sender, RoutedEventArgs e)
        {
            SaveScreenshot();
        }

        void SaveScreenshot()
        {
            // A 0-by-0 crop is passed for the full-window shot; region shots pass the marquee
            // rectangle.
            Rect crop = new Rect(new Point(0, 0), new Point(0, 0));
            SaveScreenshot(crop);
        }

        void saveScreenshotRegionMenuItem_Click(object sender, RoutedEventArgs e)
        {
            SaveScreenshotRegion();
        }

        /// <summary>
        /// Shows a usage hint unless the user turned it off; the checkbox answer is saved. The
        /// marquee then collects a drag, and its rectangle arrives in marqueeSurface_OnComplete.
        /// </summary>
        void SaveScreenshotRegion()
        {
            if (session.logicSettings.dontShowScreenshotRegionMessageBox == false)
            {
                string msg = "Select the area you would like to capture:" + Environment.NewLine;
                msg += "click-down, drag, then release." + Environment.NewLine;
                CustomMessageBox box = new CustomMessageBox(msg, session.logicSettings.useGlass, this);
                box.ShowDontShowAgainCheckBox = true;
                box.ShowDialog();
                session.logicSettings.dontShowScreenshotRegionMessageBox = box.DontShowAgain;
                session.Save();
            }
            marqueeSurface.Start();
            marqueeSurface.Visibility = Visibility.Visible;
        }

        void marqueeSurface_OnComplete(Rect marquee)
        {
            marqueeSurface.Visibility = Visibility.Hidden;
            SaveScreenshot(marquee);
        }

        /// <summary>
        /// When copyScreenshotsToClipboard is set, no dialog opens. Otherwise the extension follows
        /// the chosen filter only when the name has neither .png nor .jpg: "a" with the JPEG filter
        /// becomes "a.jpg", while "a.jpg" with the PNG filter stays "a.jpg".
        /// </summary>
        void SaveScreenshot(Rect crop)
        {
            Screenshot screenshot = new Screenshot(this);
            screenshot.Click(crop);
            if (session.logicSettings.copyScreenshotsToClipboard == true)
            {
                screenshot.SaveToClipboard();
            }
            else
            {
                System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();
                dlg.Filter = "PNG (*.PNG)|*.png|JPEG (*.JPG)|*.jpg";
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }
                switch (dlg.FilterIndex)
                {
                    case 1:
                        if (dlg.FileName.ToLower().EndsWith(".png") == false && dlg.FileName.ToLower().EndsWith(".jpg") == false)
                            dlg.FileName += ".png";
                        break;
                    case 2:
                        if (dlg.FileName.ToLower().EndsWith(".png") == false && dlg.FileName.ToLower().EndsWith(".jpg") == false)
                            dlg.FileName += ".jpg";
                        break;
                    default:
                        throw new Exception();
                }
                try
                {
                    screenshot.Save(dlg.FileName);
                }
                catch (Exception ex)
                {
                    CustomMessageBox box = new CustomMessageBox("The file could not be saved: " + ex.Message, session.logicSettings.useGlass);
                    box.Owner = this;
                    box.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Clears all 32 bits in both the session and the controls, so both agree, then saves. The
        /// trigger text returns to its plain form.
        /// </summary>
        void resetTriggerMenuItem_Click(object sender, RoutedEventArgs e)
        {
            areAnyTriggersSet = false;
            for (int i = 0; i < 8; i++)
            {
                session.trigger.SetBitState(BitState.DontCare, i, 0);
                session.trigger.SetBitState(BitState.DontCare, i, 1);
                session.trigger.SetBitState(BitState.DontCare, i, 2);
                session.trigger.SetBitState(BitState.DontCare, i, 3);

                signalUserControls[i].TriggerBit0 = BitState.DontCare;
                signalUserControls[i].TriggerBit1 = BitState.DontCare;
                signalUserControls[i].TriggerBit2 = BitState.DontCare;
                signalUserControls[i].TriggerBit3 = BitState.DontCare;
            }
            session.Save();
        }

        /// <summary>
        /// Enables the graph and the four whole-capture save and screenshot items together;
        /// SetGraphInvalid disables the same set. The marker-range items are handled separately.
        /// </summary>
        void SetGraphVaild()
        {
            graphUserControl.IsEnabled = true;
            saveCsvMenuItem.IsEnabled = true;
            saveBinMenuItem.IsEnabled = true;
            saveScreenshotMenuItem.IsEnabled = true;
            saveScreenshotRegionMenuItem.IsEnabled = true;
        }

        void SetGraphInvalid()
        {
            graphUserControl.IsEnabled = false;
            saveCsvMenuItem.IsEnabled = false;
            saveBinMenuItem.IsEnabled = false;
            saveScreenshotMenuItem.IsEnabled = false;
            saveScreenshotRegionMenuItem.IsEnabled = false;
        }

        /// <summary>
        /// The marker-range save items change only when RunAnalyzer returns true. Both marker
        /// events run on the UI thread.
        /// </summary>
        void graphUserControl_OnTiminigMarkersInvalid()
        {
            if (this.CheckAccess() == true)
            {
                if (analyzerManager.RunAnalyzer(graphUserControl.AcqResults))
                {
                    saveBinBetweenTiminigMarkersMenuItem.IsEnabled = false;
                    saveCsvBetweenTiminigMarkersMenuItem.IsEnabled = false;
                }
            }
            else
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new SimpleDelegate(graphUserControl_OnTiminigMarkersInvalid));
        }

        void graphUserControl_OnTiminigMarkersBothValid()
        {
            if (this.CheckAccess() == true)
            {
                if (analyzerManager.RunAnalyzer(graphUserControl.AcqResults))
                {
                    saveBinBetweenTiminigMarkersMenuItem.IsEnabled = true;
                    saveCsvBetweenTiminigMarkersMenuItem.IsEnabled = true;
                }
            }
            else
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new SimpleDelegate(graphUserControl_OnTiminigMarkersBothValid));
        }

        #region Updates Checker
        /// <summary>
        /// Held in a field so the client stays referenced until its download completes.
        /// </summary>
        WebClient webClient;
        /// <summary>
        /// Starts the download asynchronously. A WebException while starting is ignored; later
        /// failures surface through e.Result in the completion handler.
        /// </summary>
        void StartLatestVersionCheck()
        {
            string url = "http://www.analyzer-vendor.example/webservices/get_logic_version.php";
            webClient = new WebClient();
            webClient.DownloadStringCompleted += new DownloadStringCompletedEventHandler(webClient_DownloadStringCompleted);
            try
            {
                webClient.DownloadStringAsync(new Uri(url));
            }
            catch (WebException)
            {
                //Can't access URL for some reason.  ignore
            }

        }

        /// <summary>
        /// Expects the first line to hold a version and the second an update link. The string is
        /// split on "\n", so "1.2.3\n&lt;link&gt;" gives two parts. Reading e.Result throws when
        /// the download failed or was cancelled, so any such case just returns. With fewer than two
        /// lines or an unparsable version, the menu stays unchanged.
        /// </summary>
        void webClient_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            if (this.CheckAccess() == true)
            {
                string result;
                try
                {
                    result = e.Result;
                }
                catch
                {
                    return;
                }
                string[] split = result.Split(new string[1] { "\n" }, StringSplitOptions.None);
                if (split.Length < 2)
                {
                    return;
                }

                string version = split[0];
                Version parsedVersion;
                if (Version.TryParse(version, out parsedVersion) == false)
                {
                    return;
                }
                // only a web address is kept, as the menu item starts whatever it holds
                Uri updateUri;
                if (Uri.TryCreate(split[1].Trim(), UriKind.Absolute, out updateUri) && (updateUri.Scheme == Uri.UriSchemeHttp || updateUri.Scheme == Uri.UriSchemeHttps))
                    urlOfUpdatedVersion = updateUri.AbsoluteUri;

                // Compares numerically by component, so 1.10.0 is greater than 1.9.0.
                if (IsVersionGreaterThanOurs(version) == true)
                {
                    checkForUpdatesMenuItem.Header = "Software Updates are Available";
                    checkForUpdatesMenuItem.ToolTip = "Version " + version + " is available (This is version " + GetVersionStringForDisplay() + ")";
                }
                else
                {
                    checkForUpdatesMenuItem.IsEnabled = false;
                    checkForUpdatesMenuItem.Header = "This is the Latest Version";
                    checkForUpdatesMenuItem.ToolTip = "This software -- " + GetVersionStringForDisplay() + " -- is the latest version available.";
                }
            }
            else
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new DownloadStringCompletedDelegate(webClient_DownloadStringCompleted), new object[] { sender, e });
        }

        delegate void DownloadStringCompletedDelegate(object sender, DownloadStringCompletedEventArgs e);

        #endregion


        /// <summary>
        /// Stays null until a valid absolute http or https link arrives.
        /// </summary>
        String urlOfUpdatedVersion;
        /// <summary>
        /// Without a received link, an information box appears and the default downloads page
        /// opens; otherwise the received link opens. Failures to start the browser are ignored.
        /// </summary>
        void checkForUpdatesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (urlOfUpdatedVersion == null)
            {
                string msg = "Loading the analyzer-vendor.example/downloads page.  Note that you are running version " + GetVersionStringForDisplay() + " of the Logic software.";
                CustomMessageBox box = new CustomMessageBox(msg, session.logicSettings.useGlass);
                box.Owner = this;
                box.ShowDialog();
                try
                {
                    Process.Start("http://www.analyzer-vendor.example/downloads");
                }
                catch
                {
                }
            }
            else
            {
                try
                {
                    Process.Start(urlOfUpdatedVersion);
                }
                catch
                {
                }
            }
        }

        void usersGuideMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start("http://www.analyzer-vendor.example/downloads/logic/Logic%20Users%20Guide.pdf");
            }
            catch
            {
            }
        }

        void feedbackMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start("http://www.analyzer-vendor.example/contact");
            }
            catch
            {
            }
        }

        string GetVersionStringForDisplay()
        {
            Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return version.Major + "." + version.Minor + "." + version.Build;
        }

        bool IsVersionGreaterThanOurs(string version)
        {
            Version myversion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

            Version thisVersion = new Version(version);
            if (thisVersion > myversion)
                return true;
            else
                return false;
        }

        public string GetVersion()
        {
            return GetVersionStringForDisplay();
        }

        public string GetExceptionFilePath()
        {
            // Each call returns a new GUID-named .txt path in the per-user storage folder.
            return Path.Combine(GetStorageFolder(),
                System.Guid.NewGuid().ToString()
                + ".txt");
        }

        public string GetRestartFilePath()
        {
            return Path.Combine(GetExeFolder(), "LogicApp.exe");
        }

        public string GetExceptionReporterFilePath()
        {
            return Path.Combine(GetExeFolder(), "ExceptionReporter.exe");
        }

        /// <summary>
        /// Accepts any file drop; validity is checked only on Drop.
        /// </summary>
        private void mainWindow_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effects = DragDropEffects.All;
            else
                e.Effects = DragDropEffects.None;
        }

        private void mainWindow_Drop(object sender, DragEventArgs e)
        {
            // Only the first dropped file is used, then handled the same way as the load menu.
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
            string sessionFile = files[0];

            if (this.IsFileValidSessionFile(sessionFile) == false)
            {
                string msg = "Sorry, but that doesn't appear to be a valid LogicSession file.";
                CustomMessageBox box = new CustomMessageBox(msg, session.logicSettings.useGlass);
                box.Owner = this;
                box.ShowDialog();
                return;
            }
            else
            {
                string path = System.Reflection.Assembly.GetExecutingAssembly().Location;
                path = System.IO.Path.GetDirectoryName(path) + "\\LogicApp.exe";

                Process.Start(path, "\"" + sessionFile + "\"");
                this.Close();
            }
        }

        /// <summary>
        /// Counts a file as valid when it exists, gunzips, and its first object deserializes as
        /// SessionFiles. Any graph setup or results after it are not read. Any exception returns
        /// false.
        /// </summary>
        private bool IsFileValidSessionFile(String filePath)
        {
            if (File.Exists(filePath) == false)
            {
                return false;
            }
            try
            {
                var fileStreamIn = new MemoryStream(File.ReadAllBytes(filePath));
                MemoryStream ms = new MemoryStream();
                GZipStream zipStreamIn = new GZipStream(fileStreamIn, CompressionMode.Decompress);
                byte[] bufferIn = new byte[4096];
                int bytesReadIn = -1;
                while ((bytesReadIn = zipStreamIn.Read(bufferIn, 0, bufferIn.Length)) != 0)
                {
                    ms.Write(bufferIn, 0, bytesReadIn);
                }
                zipStreamIn.Close();
                BinaryFormatter bFormatIn = new BinaryFormatter();
                bFormatIn.Binder = new AllowedTypesBinder(typeof(SessionFiles), typeof(List<string>), typeof(List<byte[]>));
                ms.Seek(0, SeekOrigin.Begin);
                SessionFiles sessionFiles = (SessionFiles)bFormatIn.Deserialize(ms);
                ms.Close();
                return true;
            }
            catch (Exception ex)
            {
            }
            return false;
        }

        /// <summary>
        /// Saves only the width, with a save on every size event. The null guard skips events that
        /// arrive before the session exists.
        /// </summary>
        void LogicMain_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (this.session == null)
                return;
            session.logicSettings.windowWidth = (int)this.Width;
            session.Save();
        }

        /// <summary>
        /// Saves left and top on every move event.
        /// </summary>
        void LogicMain_LocationChanged(object sender, EventArgs e)
        {
            if (this.session == null)
                return;
            session.logicSettings.windowLeft = (int)this.Left;
            session.logicSettings.windowTop = (int)this.Top;
            session.Save();
        }

        /// <summary>
        /// Folder of the executing assembly; both the restart path and the reporter path are built
        /// from it.
        /// </summary>
        private string GetExeFolder()
        {
            return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// WinForms per-user application data folder, where crash reports are written.
        /// </summary>
        private string GetStorageFolder()
        {
            return System.Windows.Forms.Application.UserAppDataPath;
        }
	}
}

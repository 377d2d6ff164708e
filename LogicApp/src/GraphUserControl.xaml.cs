/*
 * Shows an acquisition as eight channel graphs that the user can pan and zoom with drags, wheel,
 * clicks and a scrollbar, and on which two markers, T1 and T2, can be placed. StartRender hands
 * the results to a DataRenderer, whose progress and completion events are moved onto the UI thread
 * and raised again. Update is the single redraw path: it syncs the scrollbar with Pan and the
 * visible proportion, draws analyzer layers around the renderer's traces, then places tick labels
 * and markers. Pan, zoom level, samples per pixel and sample rate together drive every time/pixel
 * conversion. SetSession must run before the settings menu or visibility code is used, and
 * SetAnalyzers before any Update that has results.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Windows.Media;
using AcquisitionEngine;

namespace Logic
{
    /// <summary>
    /// Interaction logic for GraphUserControl.xaml
    /// </summary>
    public partial class GraphUserControl : UserControl
    {
        public delegate void SimpleDelegate();
        /// <summary>
        /// Raised with renderer progress on the UI thread, and with analyzer progress scaled into
        /// two halves.
        /// </summary>
        public delegate void OnProgressDelegate(double percentComplete);
        public event OnProgressDelegate OnProgress;
        public delegate void OnRenderCompleteDelegate();
        public event OnRenderCompleteDelegate OnRenderComplete;
        /// <summary>
        /// Raised when T1 and T2 both hold times, after SetupGraph or after a marker is committed.
        /// </summary>
        public delegate void OnTiminigMarkersBothValidDelegate();
        public event OnTiminigMarkersBothValidDelegate OnTiminigMarkersBothValid;
        /// <summary>
        /// Raised whenever marker placement is cancelled or both markers are cleared.
        /// </summary>
        public delegate void OnTiminigMarkersInvalidDelegate();
        public event OnTiminigMarkersInvalidDelegate OnTiminigMarkersInvalid;

        // render variables
        DataRenderer renderer = new DataRenderer();
        /// <summary>
        /// Filled by the constructor, which walks the logical tree in order. There must be exactly
        /// eight entries, and the list index is the channel number used by every loop, by metadata
        /// lookup and by snapping.
        /// </summary>
        List<DataGraph> dataGraphs = new List<DataGraph>();
        /// <summary>
        /// Null until StartRender and again after Reset. Nearly every handler returns early while
        /// it is null.
        /// </summary>
        AcquisitionResults acquisitionResults = null;
        /// <summary>
        /// lastPan is the pan last written to the scrollbar, so Update writes scrollBar.Value only
        /// when Pan has changed. The value -1 forces the first write.
        /// </summary>
        double lastPan = -1; int lastZoom = -1;

        /// <summary>
        /// The results given to the last StartRender, or null.
        /// </summary>
        public AcquisitionResults AcqResults
        {
            get
            {
                return acquisitionResults;
            }
        }

        // pan/zoom variables
        double pan = 0;
        /// <summary>
        /// Clamps to [0, 1]. For example, 1.3 stores 1 and -0.2 stores 0. At 0 the view starts at
        /// the beginning of the capture, and at 1 it ends at the capture's end.
        /// </summary>
        double Pan
        {
            get
            {
                return pan;
            }
            set
            {
                if (value > 1)
                    pan = 1;
                else if (value < 0)
                    pan = 0;
                else
                    pan = value;
            }
        }

        // mouse variables
        Point leftMouseDownPosition;
        /// <summary>
        /// A right release zooms out only if it lands exactly at this press position.
        /// </summary>
        Point rightMouseDownPosition;
        /// <summary>
        /// True from a left press until release or leave. While it is set, moves pan the view and
        /// zoom keeps the current pan instead of anchoring at the cursor.
        /// </summary>
        volatile bool leftButtonDown = false;
        /// <summary>
        /// Pan captured at the left press. Each drag move is measured from here rather than added
        /// up per move.
        /// </summary>
        double originalPan;

        // interface modifiers
        enum InterfaceMode
        {
            /// <summary>
            /// Normal lets clicks zoom. SetT1 and SetT2 make the chosen marker follow the mouse
            /// until the next click fixes it.
            /// </summary>
            Normal = 0,
            SetT1 = 1,
            SetT2 = 2
        };
        InterfaceMode interfaceMode = InterfaceMode.Normal;

        /// <summary>
        /// Fed the cursor X on every rendered frame, and supplies the frame rate and mouse speed
        /// used to start and continue a fling.
        /// </summary>
        TiminigAndMouseInfo timingAndMouseInfo = new TiminigAndMouseInfo();
        TimeMarkerUserControl t1TimeMarker;
        TimeMarkerUserControl t2TimeMarker;
        /// <summary>
        /// Marker times in seconds, signed relative to the trigger. NaN means the marker is not
        /// placed.
        /// </summary>
        double t1 = double.NaN;
        double t2 = double.NaN;

        /// <summary>
        /// Keyboard entry into T1 placement. It does nothing while disabled, without results or
        /// while already placing. Unlike the button, it moves the marker to the cursor at once.
        /// </summary>
        public void OnKeyPressCtrl1()
        {
            if (!IsEnabled)
                return;
            if (acquisitionResults == null)
                return;
            if (interfaceMode != InterfaceMode.Normal)
                return;
            // Both markers stop taking hits so they do not catch mouse input over the graphs while
            // one is being placed.
            t1TimeMarker.IsHitTestVisible = false;
            t2TimeMarker.IsHitTestVisible = false;
            interfaceMode = InterfaceMode.SetT1;
            ClearMetaData();
            UpdateTimingMarkers(Mouse.GetPosition(this));
        }
        /// <summary>
        /// Keyboard entry into T2 placement, with the same guards and immediate positioning as the
        /// T1 version.
        /// </summary>
        public void OnKeyPressCtrl2()
        {
            if (!IsEnabled)
                return;
            if (acquisitionResults == null)
                return;
            if (interfaceMode != InterfaceMode.Normal)
                return;
            t1TimeMarker.IsHitTestVisible = false;
            t2TimeMarker.IsHitTestVisible = false;
            interfaceMode = InterfaceMode.SetT2;
            ClearMetaData();
            UpdateTimingMarkers(Mouse.GetPosition(this));
        }

        /// <summary>
        /// Snapshot of zoom, pan and both markers. The third argument is always 0, and setup.t0/t1
        /// carry T1/T2.
        /// </summary>
        public GraphSetup GetGraphSetup()
        {
            return new GraphSetup(renderer.ZoomLevel, Pan, 0, t1, t2);
        }
        /// <summary>
        /// Restores a snapshot made by GetGraphSetup. Update does nothing without results, and the
        /// event fires only when both restored markers hold times.
        /// </summary>
        public void SetupGraph(GraphSetup setup)
        {
            renderer.ZoomLevel = setup.zoomLevel;
            this.Pan = setup.pan;
            t1 = setup.t0;
            t2 = setup.t1;
            // Throws while a marker is being placed, although the fields above are already
            // assigned by then.
            if (interfaceMode != InterfaceMode.Normal)
                throw new Exception();
            Update();
            if (!double.IsNaN(t1) && !double.IsNaN(t2))
            {
                if (OnTiminigMarkersBothValid != null)
                    OnTiminigMarkersBothValid();
            }
        }

        // mouse wheel speed
        double mouseSpeedPxPerS = 00;
        DateTime lastAutoUpdateTime;
        /// <summary>
        /// Slows the fling linearly. For example, a 500 px/s release stops after 0.5 s.
        /// </summary>
        double mouseDecelerationPxPerSPerS = 1000;
        /// <summary>
        /// True while a fling is running. It is advanced once per rendered frame.
        /// </summary>
        bool enableAutoUpdate = false;
        /// <summary>
        /// Set when a left press halts a fling, so that the matching release is not treated as a
        /// click-to-zoom.
        /// </summary>
        bool leftButtonDownStoppedPanning = false;

        // timing markers
        TimingMarkUserControl[] timingMarkUserControls;

        // contex menu
        ContextMenu contextMenu;

        /// <summary>
        /// Source of the metadata visibility settings. Menu toggles are saved back through it.
        /// </summary>
        Session session;

        AnalyzerManager analyzerManager;

        /// <summary>
        /// Named elements exist only after InitializeComponent, so that call comes first. Tick
        /// labels are added to mainGrid before the markers, so the markers sit above them in the
        /// grid's drawing order.
        /// </summary>
        public GraphUserControl()
        {
            InitializeComponent();

            GetDataGraphs(graphDataStackPanel);
            // Every loop below assumes indices 0 to 7.
            if (dataGraphs.Count != 8)
                throw new Exception();

            InitTimingMarks();

            ClearMetaData();

            renderer.OnRenderComplete += new DataRenderer.OnRenderCompleteDelegate(renderer_OnRenderComplete);
            renderer.OnProgress += new DataRenderer.OnProgressDelegate(renderer_OnProgress);
            metaDataUserControl.t1Button.Click += new RoutedEventHandler(t1Button_Click);
            metaDataUserControl.t2Button.Click += new RoutedEventHandler(t2Button_Click);

            metaDataUserControl.settingsButton.Click += new RoutedEventHandler(settingsButton_Click);
            metaDataUserControl.settingsButton.ContextMenuOpening += new ContextMenuEventHandler(settingsButton_ContextMenuOpening);

            InitTiminigMarkers();

            // Fires once for each frame WPF renders. It measures frame rate and advances any
            // fling.
            CompositionTarget.Rendering += new EventHandler(CompositionTarget_Rendering);
        }
        /// <summary>
        /// Builds a fresh context menu from this session's settings and applies their visibility at
        /// once.
        /// </summary>
        public void SetSession(Session _session)
        {
            this.session = _session;
            contextMenu = new ContextMenu();
            UpdateMetaDataSettingsMenu();
        }
        /// <summary>
        /// A fling continues only while the measured rate stays above 30 fps. Below that it stops
        /// instead of jumping in large steps.
        /// </summary>
        void CompositionTarget_Rendering(object sender, EventArgs e)
        {
            timingAndMouseInfo.OnFrame(Mouse.GetPosition(graphDataStackPanel).X);

            if (enableAutoUpdate)
            {
                if (timingAndMouseInfo.Fps > 30)
                    AutoUpdate();
                else
                    enableAutoUpdate = false;
            }
        }
        /// <summary>
        /// The first graph's width is the pixel width the renderer lays data out for. Results come
        /// back through the renderer's progress and completion events.
        /// </summary>
        public void StartRender(AcquisitionResults results)
        {
            acquisitionResults = results;
            renderer.StartRender(acquisitionResults, dataGraphs[0].ActualWidth);
        }
        /// <summary>
        /// Redraws for new analyzer output, keeping pan, zoom and markers.
        /// </summary>
        public void InitAfterNewAnalysis()
        {
            Update();
        }
        /// <summary>
        /// New data makes old markers meaningless, so they are cleared and the view is centred on
        /// the trigger.
        /// </summary>
        public void InitAfterNewDataCollection()
        {
            ClearTimingMarkers();
            Pan = GetPanToCenterTimeZero();
            Update();
        }
        /// <summary>
        /// After this, every mouse and scroll handler returns early until StartRender runs again.
        /// </summary>
        public void Reset()
        {
            renderer.Reset();
            acquisitionResults = null;
        }
        /// <summary>
        /// Sample index of marker T1, through GetSampleFromSignedTime. Throws if T1 is unset.
        /// </summary>
        public int GetT0SampleNumber()
        {
            if (double.IsNaN(t1))
                throw new Exception();
            return GetSampleFromSignedTime(t1);
        }
        /// <summary>
        /// Sample index of marker T2. Throws if T2 is unset.
        /// </summary>
        public int GetT1SampleNumber()
        {
            if (double.IsNaN(t2))
                throw new Exception();
            return GetSampleFromSignedTime(t2);
        }

        public void SetAnalyzers(AnalyzerManager _analyzerManager)
        {
            this.analyzerManager = _analyzerManager;
        }
        /// <summary>
        /// Maps a first-stage analysis fraction into the lower half of overall progress. For
        /// example, 40% reports 20%.
        /// </summary>
        void GraphUserControl_OnAnalyzeProgress0(double percentComplete)
        {
            if (OnProgress != null)
                OnProgress(percentComplete 
                    / 2);
        }
        /// <summary>
        /// Maps a second-stage fraction into the upper half of overall progress. For example, 40%
        /// reports 70%.
        /// </summary>
        void GraphUserControl_OnAnalyzeProgress1(double percentComplete)
        {
            if (OnProgress != null)
                OnProgress(percentComplete
                    / 2 + .5);
        }

        /// <summary>
        /// When called off the UI thread, it posts itself to the dispatcher with the same value, so
        /// OnProgress subscribers always run on the UI thread.
        /// </summary>
        void renderer_OnProgress(double percentComplete)
        {
            if (this.CheckAccess())
            {
                if (OnProgress != null)
                    OnProgress(percentComplete);
            }
            else
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new DataRenderer.OnProgressDelegate(renderer_OnProgress), percentComplete);
        }

        /// <summary>
        /// Same marshalling as renderer_OnProgress, for render completion.
        /// </summary>
        void renderer_OnRenderComplete()
        {
            if (this.CheckAccess())
            {
                if (OnRenderComplete != null)
                    OnRenderComplete();
            }
            else
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new DataRenderer.OnRenderCompleteDelegate(renderer_OnRenderComplete));
        }

        /// <summary>
        /// Depth-first walk of the logical tree that adds each DataGraph in document order, which
        /// fixes the channel index. Children that are not DependencyObjects, such as text, are
        /// skipped. The walk also continues below a DataGraph.
        /// </summary>
        void GetDataGraphs(object element)
        {
            if (!(element is DependencyObject))
                return;

            if (element is DataGraph)
            {
                dataGraphs.Add((DataGraph)element);
            }

            foreach (object child in LogicalTreeHelper.GetChildren(element as DependencyObject))
                GetDataGraphs(child);
        }

        /// <summary>
        /// A positive delta zooms in, a negative one zooms out and zero does nothing. Both keep the
        /// time under the cursor fixed.
        /// </summary>
        private void graphDataStackPanel_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (acquisitionResults == null || !renderer.IsReady)
                return;
            if (e.Delta >= 1)
                ZoomIn(e.GetPosition(graphDataStackPanel));
            if (e.Delta < 0)
                ZoomOut(e.GetPosition(graphDataStackPanel));
        }
        /// <summary>
        /// Records the start of a possible drag. The mouse speed is reset so a later fling reflects
        /// only this drag, and a press during a fling stops it.
        /// </summary>
        private void graphDataStackPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (acquisitionResults == null || !renderer.IsReady)
                return;
            leftMouseDownPosition = e.GetPosition(graphDataStackPanel);
            originalPan = Pan;
            leftButtonDown = true;
            timingAndMouseInfo.ResetMouseSpeed();
            leftButtonDownStoppedPanning = false;
            if (enableAutoUpdate)
            {
                leftButtonDownStoppedPanning = true;
                enableAutoUpdate = false;
            }
        }
        /// <summary>
        /// A release at the exact press point is a click: in Normal mode it zooms in unless it
        /// stopped a fling, and otherwise it commits the marker. Any other release ends a drag and
        /// may start a fling.
        /// </summary>
        private void graphDataStackPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (acquisitionResults == null || !renderer.IsReady)
                return;
            if (leftButtonDown)
            {
                leftButtonDown = false;
                // Exact Point equality, so even one pixel of movement counts as a drag.
                if (leftMouseDownPosition == e.GetPosition(graphDataStackPanel))
                {
                    if (interfaceMode == InterfaceMode.Normal)
                    {
                        if (!leftButtonDownStoppedPanning)
                            ZoomIn(e.GetPosition(graphDataStackPanel));
                    }
                    else
                        SetTimingMarker(e.GetPosition(graphDataStackPanel));
                }
                else
                {
                    double mouseSpeed = timingAndMouseInfo.MouseSpeed;
                    double fps = timingAndMouseInfo.Fps;
                    // A fling starts only on a fast enough machine and with nonzero release speed.
                    // AutoUpdate then carries it on each frame.
                    if (fps > 30 && mouseSpeed != 0)
                    {
                        mouseSpeedPxPerS = mouseSpeed;
                        lastAutoUpdateTime = DateTime.Now;
                        enableAutoUpdate = true;
                    }
                    UpdateMetaData();
                }
            }
        }

        /// <summary>
        /// Remembers the right press so the release can tell a click from a drag.
        /// </summary>
        private void graphDataStackPanel_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (acquisitionResults == null || !renderer.IsReady)
                return;
            rightMouseDownPosition = e.GetPosition(graphDataStackPanel);
        }
        /// <summary>
        /// A right click without movement zooms out around the cursor.
        /// </summary>
        private void graphDataStackPanel_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (acquisitionResults == null || !renderer.IsReady)
                return;
            if (rightMouseDownPosition == e.GetPosition(graphDataStackPanel))
                ZoomOut(e.GetPosition(graphDataStackPanel));
        }
        /// <summary>
        /// While placing, the marker follows the cursor. During a left drag the view pans, and
        /// otherwise hover readouts are refreshed.
        /// </summary>
        private void graphDataStackPanel_MouseMove(object sender, MouseEventArgs e)
        {
            if (acquisitionResults == null || !renderer.IsReady)
                return;
            if (interfaceMode != InterfaceMode.Normal)
                UpdateTimingMarkers(e.GetPosition(graphDataStackPanel));

            if (leftButtonDown)
            {
                // Drag pan: pixels moved become a fraction of the view width, then seconds, then a
                // pan fraction of the time the view can scroll over. The result is subtracted from
                // the pan captured at button-down, so dragging right moves the view earlier.
                Vector diff = e.GetPosition(graphDataStackPanel) - leftMouseDownPosition;
                double diffPx = diff.X;
                double diffProportion = diffPx / graphDataStackPanel.ActualWidth;
                double samplesPerPx = renderer.GetSamplesPerPx();
                double width = samplesPerPx * graphDataStackPanel.ActualWidth;
                double widthS = width / acquisitionResults.SampleRateHz;
                double diffS = widthS * diffProportion;
                // For example, a 100 px drag on a 1000 px panel is 0.1. If the view is 2 ms wide
                // that is 0.2 ms, and with a 10 ms capture 20% visible, pan moves by 0.2 / (0.8 ×
                // 10) = 0.025.
                double diffPan = GetPanFromGraphStartingTimeS(diffS);
                Pan = originalPan - diffPan;
                Update();
            }
            else
            {
                if (interfaceMode == InterfaceMode.Normal)
                    UpdateMetaData();
                else
                {
                    // While placing, only the T1/T2 readouts update, and the edge graphic is
                    // hidden.
                    UpdateTnMetaData();
                    metaDataGraphicUserControl.Visibility = System.Windows.Visibility.Hidden;
                }
            }
        }
        /// <summary>
        /// Leaving ends any drag. Leaving during placement cancels it and clears that marker's
        /// time.
        /// </summary>
        private void graphDataStackPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            if (acquisitionResults == null || !renderer.IsReady)
                return;
            leftButtonDown = false;
            if (interfaceMode != InterfaceMode.Normal)
                ExitTimingMarkerMode();
            Update();
        }
        /// <summary>
        /// Update passes the new width to the renderer before redrawing.
        /// </summary>
        private void graphDataStackPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (acquisitionResults == null || !renderer.IsReady)
                return;
            Update();
        }

        /// <summary>
        /// Enters T2 placement. The marker appears on the next mouse move over the graphs.
        /// </summary>
        private void t2Button_Click(object sender, RoutedEventArgs e)
        {
            if (acquisitionResults == null || !renderer.IsReady)
                return;
            interfaceMode = InterfaceMode.SetT2;
            t1TimeMarker.IsHitTestVisible = false;
            t2TimeMarker.IsHitTestVisible = false;
            ClearMetaData();
        }
        /// <summary>
        /// Enters T1 placement. The marker appears on the next mouse move over the graphs.
        /// </summary>
        private void t1Button_Click(object sender, RoutedEventArgs e)
        {
            if (acquisitionResults == null || !renderer.IsReady)
                return;
            interfaceMode = InterfaceMode.SetT1;
            t1TimeMarker.IsHitTestVisible = false;
            t2TimeMarker.IsHitTestVisible = false;
            ClearMetaData();
        }
        /// <summary>
        /// The scrollbar value is used directly as the pan fraction. Recording lastPan keeps Update
        /// from writing the value back, and any fling is stopped.
        /// </summary>
        private void scrollBar_Scroll(object sender, ScrollEventArgs e)
        {
            if (acquisitionResults == null || !renderer.IsReady)
                return;
            enableAutoUpdate = false;
            Pan = scrollBar.Value;
            lastPan = Pan;
            Update();
        }

        /// <summary>
        /// Increments ZoomLevel. When not dragging, it re-pans so the time under the cursor stays
        /// at the same pixel.
        /// </summary>
        void ZoomOut(Point mousePosition)
        {
            if (acquisitionResults == null || !renderer.IsReady)
                return;
            if (!leftButtonDown)
            {
                // Cursor time and proportion are read before the zoom change, because both depend
                // on the old width.
                double mouseTime = GetMouseTime(mousePosition.X);
                double mouseProportion = mousePosition.X / graphDataStackPanel.ActualWidth;
                renderer.ZoomLevel++;
                double graphWidthS = GetGraphWidthS();
                // For example, a cursor at 250 of 1000 px (0.25) over 4 ms, with a new width of 8
                // ms, gives a start of 4 - 2 = 2 ms.
                double newStartingTimeS = mouseTime - graphWidthS * mouseProportion;
                Pan = GetPanFromGraphStartingTimeS(newStartingTimeS);
            }
            else
                renderer.ZoomLevel++;
            Update();
        }
        /// <summary>
        /// Decrements ZoomLevel, anchored at the cursor in the same way as ZoomOut.
        /// </summary>
        void ZoomIn(Point mousePosition)
        {
            if (acquisitionResults == null || !renderer.IsReady)
                return;
            if (!leftButtonDown)
            {
                double mouseTime = GetMouseTime(mousePosition.X);
                double mouseProportion = mousePosition.X / graphDataStackPanel.ActualWidth;
                renderer.ZoomLevel--;
                double graphWidthS = GetGraphWidthS();
                double newStartingTimeS = mouseTime - graphWidthS * mouseProportion;
                Pan = GetPanFromGraphStartingTimeS(newStartingTimeS);
            }
            else
                renderer.ZoomLevel--;
            Update();
        }

        /// <summary>
        /// Signed times are relative to the trigger, so the pre-trigger span is added back before
        /// converting. The cast truncates toward zero. Example: 1 ms pre-trigger at 1 MHz and a
        /// time of -0.5 ms give 0.5 ms, which is sample 500. A marker beyond either end of the
        /// capture gives 0 or TotalSamples.
        /// </summary>
        int GetSampleFromSignedTime(double time)
        {
            time += acquisitionResults.PreTriggerTimeS;
            int sampleNumber = (int)(time * acquisitionResults.SampleRateHz);
            return Math.Max(0, Math.Min(acquisitionResults.TotalSamples, sampleNumber));
        }

        /// <summary>
        /// Time from the start of the capture, not from the trigger. For example, a 2 ms start, 8
        /// ms width and x = 500 of 1000 px give 6 ms.
        /// </summary>
        double GetMouseTime(double mouseX)
        {
            double proportion = mouseX / graphDataStackPanel.ActualWidth;
            double startTime = GetGraphStartingTimeS();
            double width = GetGraphWidthS();
            return startTime + width * proportion;
        }
        /// <summary>
        /// Shifts a capture time so that zero is the trigger.
        /// </summary>
        double GetSignedMouseTime(double mouseX)
        {
            double mouseTime = GetMouseTime(mouseX);
            return mouseTime - acquisitionResults.PreTriggerTimeS;
        }
        /// <summary>
        /// Start time is Pan × (scrollable fraction) × total. For example, a 10 ms capture with 20%
        /// visible at pan 0.5 starts at 4 ms. With the visible fraction capped at 1, a fully
        /// visible capture always starts at 0.
        /// </summary>
        double GetGraphStartingTimeS()
        {
            double proportionVisible = renderer.GetProportionVisible();
            if (proportionVisible > 1)
                proportionVisible = 1;
            return Pan * (1 - proportionVisible) * acquisitionResults.TotalTimeS;
        }

        /// <summary>
        /// Inverse of GetGraphStartingTimeS, also used for time differences from drag and fling.
        /// The result is not clamped here; the Pan setter does that.
        /// </summary>
        double GetPanFromGraphStartingTimeS(double startTime)
        {
            double proportionVisible = renderer.GetProportionVisible();
            if (proportionVisible > 1)
                proportionVisible = 1;
            // With the whole capture visible this divides by zero. A zero start gives NaN, mapped
            // to 0 below, and a positive or negative start gives an infinity that the Pan setter
            // clamps to 1 or 0.
            double pan = startTime / (1.0 - proportionVisible) / acquisitionResults.TotalTimeS;
            if (double.IsNaN(pan))
                pan = 0;
            return pan;
        }

        /// <summary>
        /// Puts the trigger at mid-view, with the start floored at capture start. For example, a 5
        /// ms pre-trigger and a 4 ms view start at 3 ms, while a 1 ms pre-trigger gives -1, which
        /// becomes 0.
        /// </summary>
        double GetPanToCenterTimeZero()
        {
            double w = GetGraphWidthS();
            double s = -w / 2.0;
            s += acquisitionResults.PreTriggerTimeS;
            if (s < 0)
                s = 0;
            return GetPanFromGraphStartingTimeS(s);
        }


        /// <summary>
        /// For example, 1000 px at 10 samples per pixel and 1 MHz gives 10 ms.
        /// </summary>
        double GetGraphWidthS()
        {
            double px = graphDataStackPanel.ActualWidth;
            // total = sampls per px * ac * pdd
            double spp = renderer.GetSamplesPerPx();
            double s = px * spp;
            return s / acquisitionResults.SampleRateHz;
        }
        /// <summary>
        /// Pixel X of a capture time strictly inside the view, else NaN, including at the exact
        /// edges. For example, a 2 ms start, 8 ms width and 1000 px map 4 ms to 250.
        /// </summary>
        double GetPixelFromTime(double timeS)
        {
            double start = GetGraphStartingTimeS();
            double width = GetGraphWidthS();
            double end = start + width;
            if (timeS > start && timeS < end)
                return (timeS - start) / width * graphDataStackPanel.ActualWidth;
            return double.NaN;
        }

        /// <summary>
        /// Adds the pre-trigger span so a trigger-relative time can use the capture-time mapping.
        /// </summary>
        double GetPixelFromSignedTime(double timeS)
        {
            return GetPixelFromTime(timeS + acquisitionResults.PreTriggerTimeS);
        }

        /// <summary>
        /// For example, 1 µs at 1 MHz and 0.1 samples per pixel is 10 px.
        /// </summary>
        double GetPxWidthFromTimeWidth(double timeWidthS)
        {
            double spp = renderer.GetSamplesPerPx();
            double t = timeWidthS * acquisitionResults.SampleRateHz;
            return t / spp;
        }

        /// <summary>
        /// One fling step, run from the per-frame handler. It throws if the fling is off or if
        /// called off the UI thread.
        /// </summary>
        void AutoUpdate()
        {
            if (this.CheckAccess())
            {
                if (!enableAutoUpdate)
                    throw new Exception();

                DateTime now = DateTime.Now;
                // Holds milliseconds until it is scaled by .001 below.
                double timeSinceLastAutoUpdateS = (now - lastAutoUpdateTime).TotalMilliseconds;
                lastAutoUpdateTime = now;
                timeSinceLastAutoUpdateS *= .001;

                bool mouseMovingLeft = false;
                // The magnitude is slowed and the sign restored afterwards, so deceleration works
                // the same in both directions.
                if (mouseSpeedPxPerS < 0)
                {
                    mouseMovingLeft = true;
                    mouseSpeedPxPerS = -mouseSpeedPxPerS;
                }
                // For example, 600 px/s over a 16 ms frame drops by 16 to 584 px/s, giving a step
                // of about 9.3 px.
                mouseSpeedPxPerS -= mouseDecelerationPxPerSPerS * timeSinceLastAutoUpdateS;
                if (mouseSpeedPxPerS < 0)
                {
                    mouseSpeedPxPerS = 0;
                    enableAutoUpdate = false;
                    return;
                }
                if (mouseMovingLeft)
                    mouseSpeedPxPerS = -mouseSpeedPxPerS;
                double diff = mouseSpeedPxPerS * timeSinceLastAutoUpdateS;
                // The pixel step is turned into seconds by the whole capture's width in pixels at
                // the current zoom, then into a pan fraction of the time the view can scroll over.
                double totalPxWidth = GetPxWidthFromTimeWidth(acquisitionResults.TotalTimeS);
                double diffProportion = GetPanFromGraphStartingTimeS(diff / totalPxWidth * acquisitionResults.TotalTimeS);
                Pan -= diffProportion;

                Update();

                // Exact comparison works because the Pan setter stores exactly 0 or 1 when it
                // clamps.
                if (Pan == 0.0 || Pan == 1.0)
                {
                    mouseSpeedPxPerS = 0;
                    enableAutoUpdate = false;
                }
            }
            else
                throw new Exception();
        }

        /// <summary>
        /// The single redraw. It does nothing without results or before the renderer is ready.
        /// </summary>
        void Update()
        {
            if (acquisitionResults == null || !renderer.IsReady)
            {
                return;
            }

            if (lastPan != Pan)
            {
                scrollBar.Value = Pan;
                lastPan = Pan;
            }

            // The width is passed to the renderer first, because the visible proportion below
            // depends on it.
            renderer.SetSize(dataGraphs[0].ActualWidth);
            {
                double proportionVisible = renderer.GetProportionVisible();
                if (proportionVisible > 1)
                    proportionVisible = 1;
                // The viewport is written only on change. The scrollbar is disabled once the whole
                // capture fits.
                if (scrollBar.ViewportSize != proportionVisible)
                {
                    scrollBar.ViewportSize = proportionVisible;
                    lastZoom = renderer.ZoomLevel;

                    if (proportionVisible >= 1.0)
                        scrollBar.IsEnabled = false;
                    else
                        scrollBar.IsEnabled = true;
                }
            }

            double graphStartingTimeS = GetGraphStartingTimeS();

            // All eight contexts are opened before drawing, because the analyzer and renderer
            // calls each take the whole array.
            DrawingContext[] dc = new DrawingContext[8];
            for (int i = 0; i < 8; i++)
            {
                dataGraphs[i].ClearGeometry();
                dc[i] = dataGraphs[i].RenderOpen();
            }

            GraphParamaters gp = new GraphParamaters(acquisitionResults, graphStartingTimeS,
                renderer.GetSamplesPerPx(), dataGraphs[0].ActualWidth, dataGraphs[0].ActualHeight);
            // Analyzer bottoms go in first, traces next and analyzer tops last, so overlays sit
            // below or above the traces. Every context must then be closed.
            analyzerManager.RenderBottoms(dc, gp);

            renderer.RenderGraphs(dc, graphStartingTimeS);

            analyzerManager.RenderTops(dc, gp);

            for (int i = 0; i < 8; i++)
                dataGraphs[i].RenderClose();

            // Tick positions are computed by the renderer. More marks than the pool of 60 are
            // dropped.
            List<TimingMark> timingMarks = renderer.GetTimingInformation(graphStartingTimeS);
            UpdateTiminigMarks(ref timingMarks);

            // Hover readouts may be stale after a redraw, so they are cleared, while T1/T2 text is
            // kept.
            ClearPartialMetaData();

            RenderTimingMarkers();
        }

        /// <summary>
        /// Shows the first min(count, 60) labels, each centred on its pixel, and collapses the
        /// rest. For example, a 40 px label at 300 px gets a left margin of 280.
        /// </summary>
        void UpdateTiminigMarks(ref List<TimingMark> timingMarks)
        {
            int arrayLength = timingMarkUserControls.Length;
            int needed = timingMarks.Count;
            if (needed > arrayLength)
                needed = arrayLength;
            for (int i = 0; i < arrayLength; i++)
            {
                if (i < needed)
                {
                    timingMarkUserControls[i].Visibility = System.Windows.Visibility.Visible;
                    timingMarkUserControls[i].Margin = new Thickness(timingMarks[i].PixelX - timingMarkUserControls[i].Width / 2.0, 0, 0, 1);
                    timingMarkUserControls[i].time.Text = timingMarks[i].DisplayTime;
                    timingMarkUserControls[i].subTime.Text = timingMarks[i].DisplaySubTime;
                }
                else
                    timingMarkUserControls[i].Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Labels are bottom-left aligned so their left margin alone sets their X.
        /// </summary>
        void InitTimingMarks()
        {
            timingMarkUserControls = new TimingMarkUserControl[60];
            int len = timingMarkUserControls.Length;
            for (int i = 0; i < len; i++)
            {
                timingMarkUserControls[i] = new TimingMarkUserControl();
                timingMarkUserControls[i].VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                timingMarkUserControls[i].HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                timingMarkUserControls[i].Visibility = System.Windows.Visibility.Collapsed;
                mainGrid.Children.Add(timingMarkUserControls[i]);
            }
        }

        // meta data

        void UpdateTnMetaData()
        {
            // The difference is the signed T2 - T1, while the tooltip uses its magnitude as a
            // period. For example, T1 = 1 ms and T2 = 3 ms give "= 2ms", period 2 ms and 500 Hz.
            // Equal times show ### because 1/0 has no frequency.
            metaDataUserControl.t1.Text = "T1: " + GetDisplayTime(t1);
            metaDataUserControl.t2.Text = "T2: " + GetDisplayTime(t2);
            if (double.IsNaN(t1) || double.IsNaN(t2))
            {
                metaDataUserControl.diffText.Text = "= ###";
                metaDataUserControl.diffText.ToolTip = "Period: ###, Frequency: ###";
            }
            else
            {
                metaDataUserControl.diffText.Text = "= " + GetDisplayTime(t2 - t1);
                double diff = Math.Abs(t2 - t1);
                if (diff != 0)
                {
                    double frequency = 1 / diff;
                    metaDataUserControl.diffText.ToolTip =
                        "Period: " + GetDisplayTime(diff) + ", Frequency: " + GetDisplayFrequency(frequency);
                }
                else
                    metaDataUserControl.diffText.ToolTip = "Period: ###, Frequency: ###";
            }
        }
        /// <summary>
        /// Each readout follows its session flag. The timing flag hides T1, T2 and their difference
        /// together.
        /// </summary>
        void UpdateMetaDataVisibility()
        {
            if (session.logicSettings.showMetaDataWidth)
                metaDataUserControl.widthS.Visibility = System.Windows.Visibility.Visible;
            else
                metaDataUserControl.widthS.Visibility = System.Windows.Visibility.Collapsed;
            if (session.logicSettings.showMetaDataPeriod)
                metaDataUserControl.periodS.Visibility = System.Windows.Visibility.Visible;
            else
                metaDataUserControl.periodS.Visibility = System.Windows.Visibility.Collapsed;
            if (session.logicSettings.showMetaDataDuty)
                metaDataUserControl.dutyCycle.Visibility = System.Windows.Visibility.Visible;
            else
                metaDataUserControl.dutyCycle.Visibility = System.Windows.Visibility.Collapsed;
            if (session.logicSettings.showMetaDataFreq)
                metaDataUserControl.frequencyHz.Visibility = System.Windows.Visibility.Visible;
            else
                metaDataUserControl.frequencyHz.Visibility = System.Windows.Visibility.Collapsed;
            if (session.logicSettings.showMetaDataByte)
                metaDataUserControl.dat.Visibility = System.Windows.Visibility.Visible;
            else
                metaDataUserControl.dat.Visibility = System.Windows.Visibility.Collapsed;
            if (session.logicSettings.showMetaDataTimingMarkers)
            {
                metaDataUserControl.t1.Visibility = System.Windows.Visibility.Visible;
                metaDataUserControl.t2.Visibility = System.Windows.Visibility.Visible;
                metaDataUserControl.timeDiff.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                metaDataUserControl.t1.Visibility = System.Windows.Visibility.Collapsed;
                metaDataUserControl.t2.Visibility = System.Windows.Visibility.Collapsed;
                metaDataUserControl.timeDiff.Visibility = System.Windows.Visibility.Collapsed;
            }

        }
        /// <summary>
        /// Reads edge measurements for the channel under the mouse. With no channel hovered, it
        /// returns and leaves the previous text.
        /// </summary>
        void UpdateMetaData()
        {
            MetaData md = null;
            Point mousePos = Mouse.GetPosition(graphDataStackPanel);
            int i;
            for (i = 0; i < 8; i++)
            {
                if (dataGraphs[i].IsMouseOver)
                {
                    md = renderer.GetMetaData(mousePos.X, i, GetGraphStartingTimeS());
                    break;
                }
            }
            if (md == null)
                return;

            metaDataUserControl.widthS.Text = "Width: " + GetDisplayTime(md.WidthS);
            metaDataUserControl.periodS.Text = "Period: " + GetDisplayTime(md.PeriodS);
            metaDataUserControl.frequencyHz.Text = "Frequency: " + GetDisplayFrequency(md.FrequencyHz);
            metaDataUserControl.dutyCycle.Text = "Duty Cycle: " + GetDisplayPercentage(md.DutyCycle);
            metaDataUserControl.dat.Text = "Byte: " + GetDisplayByte(md.Dat);

            UpdateTnMetaData();

            if (double.IsNaN(md.Px0))
            {
                metaDataGraphicUserControl.Visibility = System.Windows.Visibility.Hidden;
                return;
            }
            metaDataGraphicUserControl.Visibility = System.Windows.Visibility.Visible;

            // The graphic's first column spans Px0 to Px1. The second column, from Px1 to Px2, is
            // hidden when Px2 is NaN.
            metaDataGraphicUserControl.columnWidth0.Width = new GridLength(md.Px1 - md.Px0);
            if (double.IsNaN(md.Px2))
            {
                metaDataGraphicUserControl.width1.Visibility = System.Windows.Visibility.Hidden;
                metaDataGraphicUserControl.arrow2.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                metaDataGraphicUserControl.width1.Visibility = System.Windows.Visibility.Visible;
                metaDataGraphicUserControl.arrow2.Visibility = System.Windows.Visibility.Visible;
                metaDataGraphicUserControl.columnWidth1.Width = new GridLength(md.Px2 - md.Px1);
            }

            // i still names the hovered channel. The mouse Y in the panel minus its Y in the
            // channel gives the channel's top offset, to which the renderer's trace centre is
            // added.
            Point channelPos = Mouse.GetPosition(dataGraphs[i]);
            double graphY = mousePos.Y - channelPos.Y;
            double metaDataY = graphY + renderer.GetGraphDataCenterY(i) - metaDataGraphicUserControl.ActualHeight / 2;
            // Rounded and offset by half a pixel, so the edges fall on pixel centres.
            metaDataGraphicUserControl.Margin = new Thickness(md.Px0 + .5, Math.Round(metaDataY) + .5, 0, 0);
            // The graphic shows only while the metadata expander is open, overriding the Visible
            // set above.
            if (metaDataUserControl.metaDataExpander.IsExpanded)
                metaDataGraphicUserControl.Visibility = System.Windows.Visibility.Visible;
            else
                metaDataGraphicUserControl.Visibility = System.Windows.Visibility.Hidden;
        }
        /// <summary>
        /// Resets only the hover readouts and leaves T1, T2 and their difference as they are.
        /// </summary>
        void ClearPartialMetaData()
        {
            metaDataUserControl.widthS.Text = "Width: ###";
            metaDataUserControl.periodS.Text = "Period: ###";
            metaDataUserControl.frequencyHz.Text = "Frequency: ###";
            metaDataUserControl.dutyCycle.Text = "Duty Cycle: ###";
            metaDataUserControl.dat.Text = "Byte: ###";
            metaDataGraphicUserControl.Visibility = System.Windows.Visibility.Collapsed;
        }
        /// <summary>
        /// Resets every readout including T1/T2, and hides the graphic and stops it from taking
        /// hits.
        /// </summary>
        void ClearMetaData()
        {
            metaDataUserControl.widthS.Text = "Width: ###";
            metaDataUserControl.periodS.Text = "Period: ###";
            metaDataUserControl.dutyCycle.Text = "Duty Cycle: ###";
            metaDataUserControl.frequencyHz.Text = "Frequency: ###";
            metaDataUserControl.dat.Text = "Byte: ###";
            metaDataUserControl.t1.Text = "T1: ###";
            metaDataUserControl.t2.Text = "T2: ###";
            metaDataUserControl.diffText.Text = "= ###";
            metaDataUserControl.diffText.ToolTip = "Period: ###, Frequency: ###";
            metaDataGraphicUserControl.Visibility = System.Windows.Visibility.Collapsed;
            metaDataGraphicUserControl.IsHitTestVisible = false;
        }
        /// <summary>
        /// For example, 90 gives "b01011010 ( 0x5a, 90 )".
        /// </summary>
        string GetDisplayByte(byte dat)
        {
            return "b" + GetBinaryString(dat) + " ( 0x" + string.Format("{0:x2}", dat) + ", " + dat + " )";
        }
        /// <summary>
        /// Tests the bits from the most significant down, so the string always has eight digits.
        /// </summary>
        string GetBinaryString(byte dat)
        {
            string binaryString = "";
            int bitmask = 128;
            for (int i = 0; i < 8; i++)
            {
                if ((bitmask & dat) != 0)
                    binaryString += "1";
                else
                    binaryString += "0";
                bitmask >>= 1;
            }
            return binaryString;
        }
        /// <summary>
        /// Chooses a unit from the decimal exponent and rescales the mantissa. For example, 25000
        /// Hz has exponent 4 and mantissa 2.5, giving "25KHz". Exponents outside -2 to 9 give ###,
        /// and zero gives "0Hz".
        /// </summary>
        string GetDisplayFrequency(double frequencyHz)
        {
            if (double.IsNaN(frequencyHz))
                return "###";
            int exp = GetExponent(frequencyHz);
            double value = frequencyHz / Math.Pow(10, exp);
            switch (exp)
            {
                default:
                    return "###";

                case 9:
                    return string.Format("{0:0.#####}" + "GHz", value);

                case 8:
                    return string.Format("{0:0.###}" + "Mhz", value * 100);

                case 7:
                    return string.Format("{0:0.####}" + "Mhz", value * 10);

                case 6:
                    return string.Format("{0:0.#####}" + "Mhz", value);

                case 5:
                    return string.Format("{0:0.###}" + "KHz", value * 100);

                case 4:
                    return string.Format("{0:0.####}" + "KHz", value * 10);

                case 3:
                    return string.Format("{0:0.#####}" + "KHz", value);

                case 2:
                    return string.Format("{0:0.###}" + "Hz", value * 100);

                case 1:
                    return string.Format("{0:0.####}" + "Hz", value * 10);

                case 0:
                    return string.Format("{0:0.#####}" + "Hz", value);

                // For example, 0.5 Hz has exponent -1 and mantissa 5, giving "0.5Hz".
                case -1:
                    return string.Format("{0:0.######}" + "Hz", value * 0.1);

                case -2:
                    return string.Format("{0:0.#######}" + "Hz", value * 0.01);
            }
        }
        /// <summary>
        /// The same exponent scheme for seconds from ns to s, with exponents outside -9 to 4 giving
        /// ###. The mantissa keeps its sign, so negative differences print with a minus sign. For
        /// example, 0.0025 s gives "2.5ms" and 2.5e-7 s gives "0.25us".
        /// </summary>
        public string GetDisplayTime(double timeS)
        {
            if (double.IsNaN(timeS))
                return "###";
            int exp = GetExponent(timeS);
            double value = timeS / Math.Pow(10, exp);
            switch (exp)
            {
                default:
                    return "###";
                case -9:
                    return string.Format("{0:0.}" + "ns", value);

                case -8:
                    return string.Format("{0:0.}" + "ns", value * 10);

                case -7:
                    return string.Format("{0:0.0##}" + "us", value * .1);

                case -6:
                    return string.Format("{0:0.###}" + "us", value);

                case -5:
                    return string.Format("{0:0.###}" + "us", value * 10);

                case -4:
                    return string.Format("{0:0.0#####}" + "ms", value * .1);

                case -3:
                    return string.Format("{0:0.######}" + "ms", value);

                case -2:
                    return string.Format("{0:0.######}" + "ms", value * 10);

                case -1:
                    return string.Format("{0:0.0########}" + "s", value * .1);

                case 0:
                    return string.Format("{0:0.#########}" + "s", value);

                case 1:
                    return string.Format("{0:0.#########}" + "s", value * 10);

                case 2:
                    return string.Format("{0:0.#########}" + "s", value * 100);

                case 3:
                    return string.Format("{0:0.#########}" + "s", value * 1000);

                case 4:
                    return string.Format("{0:0.#########}" + "s", value * 10000);
            }
        }
        /// <summary>
        /// For example, 0.25 gives "25.0%". A negative input throws.
        /// </summary>
        string GetDisplayPercentage(double portion)
        {
            if (double.IsNaN(portion))
                return "###";
            if (portion < 0)
                throw new Exception();
            return string.Format("{0:0.0}%", portion * 100);
        }
        /// <summary>
        /// Floor of log10 of the magnitude, found by repeated division or multiplication. For
        /// example, 25000 gives 4 and 0.0025 gives -3. Zero returns 0.
        /// </summary>
        int GetExponent(double value)
        {
            if (value == 0)
                return 0;
            // don't handle signed values
            value = Math.Abs(value);
            int exponent = 0;
            if (value >= 1)
                while (value >= 10)
                {
                    exponent++;
                    value = value / 10;
                }
            else
                while (value < 1)
                {
                    exponent--;
                    value = value * 10;
                }
            return exponent;
        }
        /// <summary>
        /// Cancels only the marker being placed and clears its time, keeping the other one. Hit
        /// testing and glow are restored, and the event is raised in every case.
        /// </summary>
        void ExitTimingMarkerMode()
        {
            if (interfaceMode == InterfaceMode.SetT1)
            {
                t1TimeMarker.Visibility = System.Windows.Visibility.Hidden;
                t1 = double.NaN;
            }
            if (interfaceMode == InterfaceMode.SetT2)
            {
                t2TimeMarker.Visibility = System.Windows.Visibility.Hidden;
                t2 = double.NaN;
            }
            t1TimeMarker.IsHitTestVisible = true;
            t2TimeMarker.IsHitTestVisible = true;
            interfaceMode = InterfaceMode.Normal;
            for (int i = 0; i < 8; i++)
                dataGraphs[i].BitmapEffect = null;
            if (OnTiminigMarkersInvalid != null)
                OnTiminigMarkersInvalid();
        }
        /// <summary>
        /// Clears both markers and returns to Normal mode.
        /// </summary>
        void ClearTimingMarkers()
        {
            t1TimeMarker.Visibility = System.Windows.Visibility.Hidden;
            t1 = double.NaN;
            t2TimeMarker.Visibility = System.Windows.Visibility.Hidden;
            t2 = double.NaN;
            interfaceMode = InterfaceMode.Normal;
            if (OnTiminigMarkersInvalid != null)
                OnTiminigMarkersInvalid();
        }
        /// <summary>
        /// Moves the marker being placed to the snapped X and sets its time from that X, so a
        /// snapped marker sits exactly on the edge. The glow marks the channel that was snapped to.
        /// </summary>
        void UpdateTimingMarkers(Point mousePosition)
        {
            bool snap;
            int bitNumber;
            double x = GetSnapToX(mousePosition, out snap, out bitNumber);
            if (snap)
            {
                // bitNumber is used as an index into the eight graphs.
                if (bitNumber > 7)
                    throw new Exception();
                OuterGlowBitmapEffect ogbEffect = new OuterGlowBitmapEffect();
                ogbEffect.GlowColor = (Color)ColorConverter.ConvertFromString("#FFFFFFFF");
                ogbEffect.GlowSize = 5;

                for (int i = 0; i < 8; i++)
                {
                    if (i == bitNumber)
                        dataGraphs[i].BitmapEffect = ogbEffect;
                    else
                        dataGraphs[i].BitmapEffect = null;
                }


            }
            else
            {
                for (int i = 0; i < 8; i++)
                    dataGraphs[i].BitmapEffect = null;
            }

            if (interfaceMode == InterfaceMode.SetT1)
            {
                t1TimeMarker.Visibility = System.Windows.Visibility.Visible;
                t1TimeMarker.Margin = new Thickness(x, 0, 0, 0);
                t1 = GetSignedMouseTime(x);
            }
            if (interfaceMode == InterfaceMode.SetT2)
            {
                t2TimeMarker.Visibility = System.Windows.Visibility.Visible;
                t2TimeMarker.Margin = new Thickness(x, 0, 0, 0);
                t2 = GetSignedMouseTime(x);
            }
        }
        /// <summary>
        /// Snaps to the nearest signal edge on any channel within 10 px of the cursor. Otherwise, or
        /// when that edge lies off-screen, it returns the raw cursor X with snap false. A missing
        /// edge gets a 10000 s gap, which is far beyond 10 px at any practical zoom, so it never
        /// wins. On a tie the earlier edge is chosen.
        /// </summary>
        double GetSnapToX(Point mousePosition, out bool snap, out int bitNumber)
        {
            double mouseTime = GetMouseTime(mousePosition.X);
            double prevTime;
            int prevBitNumber;
            double nextTime;
            int nextBitNumber;
            renderer.FindNearestTransitions(
                mouseTime, out prevTime, out prevBitNumber, out nextTime, out nextBitNumber);
            bitNumber = 0;
            snap = false;

            double prevTimeDiff;
            if (double.IsNaN(prevTime))
                prevTimeDiff = 10000.0;
            else
                prevTimeDiff = mouseTime - prevTime;
            double nextTimeDiff;
            if (double.IsNaN(nextTime))
                nextTimeDiff = 10000.0;
            else
                nextTimeDiff = nextTime - mouseTime;

            // For example, a 2 µs gap at 1 MHz and 0.1 samples per pixel is 20 px, too far to
            // snap.
            double prevPxDiff = GetPxWidthFromTimeWidth(prevTimeDiff);
            double nextPxDiff = GetPxWidthFromTimeWidth(nextTimeDiff);

            double minSnapDistancePx = 10;

            if (prevPxDiff > minSnapDistancePx && nextPxDiff > minSnapDistancePx)
                return mousePosition.X; 
            double x;
            if (prevPxDiff <= nextPxDiff)
            {
                bitNumber = prevBitNumber;
                x = GetPixelFromTime(prevTime);
            }
            else
            {
                bitNumber = nextBitNumber;
                x = GetPixelFromTime(nextTime);
            }
            // The chosen edge lies outside the view, so GetPixelFromTime returned NaN.
            if (double.IsNaN(x))
            {
                bitNumber = 0;
                return mousePosition.X;
            }
            snap = true;
            return x;
        }
        /// <summary>
        /// Commits a click in placement mode: final position, glow removed, Normal mode and markers
        /// clickable again.
        /// </summary>
        void SetTimingMarker(Point mousePosition)
        {
            UpdateTimingMarkers(mousePosition);
            for (int i = 0; i < 8; i++)
                dataGraphs[i].BitmapEffect = null;
            interfaceMode = InterfaceMode.Normal;
            t1TimeMarker.IsHitTestVisible = true;
            t2TimeMarker.IsHitTestVisible = true;

            if (!double.IsNaN(t1) && !double.IsNaN(t2))
            {
                if (OnTiminigMarkersBothValid != null)
                    OnTiminigMarkersBothValid();
            }
        }
        /// <summary>
        /// The marker being placed is skipped because it follows the cursor. NaN plus .5 stays NaN,
        /// so an off-screen time still hides its marker.
        /// </summary>
        void RenderTimingMarkers()
        {
            if (interfaceMode != InterfaceMode.SetT1)
                if (!double.IsNaN(t1))
                {
                    double px = GetPixelFromSignedTime(t1) + .5;
                    if (double.IsNaN(px))
                    {
                        t1TimeMarker.Visibility = System.Windows.Visibility.Hidden;
                    }
                    else
                    {
                        t1TimeMarker.Margin = new Thickness(px, 0, 0, 0);
                        t1TimeMarker.Visibility = System.Windows.Visibility.Visible;
                    }
                }
            if (interfaceMode != InterfaceMode.SetT2)
                if (!double.IsNaN(t2))
                {
                    double px = GetPixelFromSignedTime(t2) + .5;
                    if (double.IsNaN(px))
                    {
                        t2TimeMarker.Visibility = System.Windows.Visibility.Hidden;
                    }
                    else
                    {
                        t2TimeMarker.Margin = new Thickness(px, 0, 0, 0);
                        t2TimeMarker.Visibility = System.Windows.Visibility.Visible;
                    }
                }
        }

        /// <summary>
        /// Both markers go in row 1 of mainGrid, start hidden and unset. Their line ignores hits,
        /// so only the rest of the control receives clicks.
        /// </summary>
        void InitTiminigMarkers()
        { 
            t1TimeMarker = new TimeMarkerUserControl();
            t2TimeMarker = new TimeMarkerUserControl();
            t1TimeMarker.Visibility = Visibility.Hidden;
            t2TimeMarker.Visibility = Visibility.Hidden;
            t1TimeMarker.displayText.Text = "T1";
            t2TimeMarker.displayText.Text = "T2";

            t1TimeMarker.OnClicked += new TimeMarkerUserControl.OnClickedDelegate(t1TimeMarker_OnClicked);
            t2TimeMarker.OnClicked += new TimeMarkerUserControl.OnClickedDelegate(t2TimeMarker_OnClicked);

            t1TimeMarker.line.IsHitTestVisible = false;
            t2TimeMarker.line.IsHitTestVisible = false;

            mainGrid.Children.Add(t1TimeMarker);
            mainGrid.Children.Add(t2TimeMarker);
            Grid.SetRow(t1TimeMarker, 1);
            Grid.SetRow(t2TimeMarker, 1);
            Grid.SetRowSpan(t1TimeMarker, 1);
            Grid.SetRowSpan(t2TimeMarker, 1);

            t1TimeMarker.Margin = new System.Windows.Thickness(200, 0, 0, 0);
            t2TimeMarker.Margin = new System.Windows.Thickness(400, 0, 0, 0);

            t1 = double.NaN;
            t2 = double.NaN;
        }

        /// <summary>
        /// Clicking a placed T2 starts moving it again. This is ignored while another placement is
        /// active.
        /// </summary>
        void t2TimeMarker_OnClicked()
        {
            if (interfaceMode == InterfaceMode.Normal)
            {
                t1TimeMarker.IsHitTestVisible = false;
                t2TimeMarker.IsHitTestVisible = false;
                interfaceMode = InterfaceMode.SetT2;
                ClearMetaData();
            }
        }
        /// <summary>
        /// Clicking a placed T1 starts moving it again. This is ignored while another placement is
        /// active.
        /// </summary>
        void t1TimeMarker_OnClicked()
        {
            if (interfaceMode == InterfaceMode.Normal)
            {
                t1TimeMarker.IsHitTestVisible = false;
                t2TimeMarker.IsHitTestVisible = false;
                interfaceMode = InterfaceMode.SetT1;
                ClearMetaData();
            }
        }

        /// <summary>
        /// Rebuilds all six items from the settings each time, so the checks stay current. Their
        /// order must match the switch in contectMenuItem_Click.
        /// </summary>
        void UpdateMetaDataSettingsMenu()
        {
            metaDataUserControl.settingsButton.ContextMenu = contextMenu;
            contextMenu.Items.Clear();

            MenuItem mi = new MenuItem();
            mi.Header = "Show Width";
            mi.IsChecked = session.logicSettings.showMetaDataWidth;
            contextMenu.Items.Add(mi);

            mi = new MenuItem();
            mi.Header = "Show Period";
            mi.IsChecked = session.logicSettings.showMetaDataPeriod;
            contextMenu.Items.Add(mi);

            mi = new MenuItem();
            mi.Header = "Show Duty Cycle";
            mi.IsChecked = session.logicSettings.showMetaDataDuty;
            contextMenu.Items.Add(mi);

            mi = new MenuItem();
            mi.Header = "Show Frequency";
            mi.IsChecked = session.logicSettings.showMetaDataFreq;
            contextMenu.Items.Add(mi);

            mi = new MenuItem();
            mi.Header = "Show Byte";
            mi.IsChecked = session.logicSettings.showMetaDataByte;
            contextMenu.Items.Add(mi);

            mi = new MenuItem();
            mi.Header = "Show Timing Markers";
            mi.IsChecked = session.logicSettings.showMetaDataTimingMarkers;
            contextMenu.Items.Add(mi);

            foreach (MenuItem item in contextMenu.Items)
                item.Click += new RoutedEventHandler(contectMenuItem_Click);

            UpdateMetaDataVisibility();
        }

        /// <summary>
        /// The clicked item's index selects which setting to toggle. The setting is saved, then the
        /// menu, visibility and readouts are refreshed.
        /// </summary>
        void contectMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mi = (MenuItem)sender;
            int clickItem = contextMenu.Items.IndexOf(mi);
            switch (clickItem)
            {
                case 0:
                    session.logicSettings.showMetaDataWidth = !session.logicSettings.showMetaDataWidth;
                    break;
                case 1:
                    session.logicSettings.showMetaDataPeriod = !session.logicSettings.showMetaDataPeriod;
                    break;
                case 2:
                    session.logicSettings.showMetaDataDuty = !session.logicSettings.showMetaDataDuty;
                    break;
                case 3:
                    session.logicSettings.showMetaDataFreq = !session.logicSettings.showMetaDataFreq;
                    break;
                case 4:
                    session.logicSettings.showMetaDataByte = !session.logicSettings.showMetaDataByte;
                    break;
                case 5:
                    session.logicSettings.showMetaDataTimingMarkers = !session.logicSettings.showMetaDataTimingMarkers;
                    break;
                default:
                    throw new Exception();
            }
            session.Save();
            UpdateMetaDataSettingsMenu();
            UpdateMetaData();
        }
        /// <summary>
        /// Opens the menu to the right of the button on a left click, and marks the event handled.
        /// </summary>
        void settingsButton_Click(object sender, RoutedEventArgs e)
        {
            contextMenu.PlacementTarget = metaDataUserControl.settingsButton;
            contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Right;
            contextMenu.IsOpen = true;
            e.Handled = true;
        }
        /// <summary>
        /// Blocks the default right-click opening, so the menu opens only through the left click.
        /// </summary>
        void settingsButton_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            e.Handled = true;
        }

    }



}

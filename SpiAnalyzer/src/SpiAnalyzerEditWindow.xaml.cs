/*
 * Edits the settings of an SPI analyzer in a dialog: the user assigns logic channels to MOSI,
 * MISO, clock and enable, and picks shift order, bits per transfer, clock idle level, sample edge,
 * enable polarity and display base. The constructor first moves any of the four inputs that sit on
 * a channel already used for drawing to the first free channel, setting CantContinue if no channel
 * can be found. Once the native window exists, the signal combo boxes are filled, the other boxes
 * are loaded from the settings, and the diagram and CPOL/CPHA labels are drawn. Each later change
 * writes straight into the shared settings object. Save checks that every input has its own
 * channel before setting WasSuccessful and closing; Cancel closes without setting it, though
 * earlier edits have already reached the settings object.
 */
namespace Logic
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    public partial class SpiAnalyzerEditWindow
    {
        /// <summary>
        /// Set to true only by Save, after every channel check has passed.
        /// </summary>
        private bool wasSuccessful = false;
        public bool WasSuccessful { get { return this.wasSuccessful; } }

        /// <summary>
        /// Set by NotEnoughSignals when the constructor cannot move an input off a channel that is
        /// in use.
        /// </summary>
        private bool cantContinue = false;
        public bool CantContinue { get { return this.cantContinue; } }

        private bool useGlass;
        private Window owner;
        /// <summary>
        /// Shared settings object that the dialog edits in place. Channel fields hold indexes 0 to
        /// 7, and 8 means None for MISO and enable.
        /// </summary>
        private SpiAnalyzerSettings settings;
        private string[] signalNames;
        /// <summary>
        /// Channel indexes taken by other analyzers; none of the four inputs may be placed on them.
        /// </summary>
        private int[] signalIndexesInUseForDrawing;
        private bool inSimulationMode;

        public SpiAnalyzerEditWindow( Window _owner, bool _useGlass, SpiAnalyzerSettings _settings, string[] _signalNames,
            int[] _signalIndexesInUseForDrawing, bool _inSimulationMode )
        {
            this.owner = _owner;
            this.Owner = this.owner;
            this.useGlass = _useGlass;
            this.settings = _settings;
            this.signalNames = _signalNames;
            this.signalIndexesInUseForDrawing = _signalIndexesInUseForDrawing;
            this.inSimulationMode = _inSimulationMode;

            // Every channel loop reads signalNames[0] to signalNames[7], so any other length is
            // rejected here, before any item is built.
            if( this.signalNames.Length != 8 )
                throw new Exception();

            // Runs before InitializeComponent, so it must only change the settings and not the
            // controls; the controls are brought in line later, in SourceInitialized.
            this.ChangeSignalsIfNeeded();

            // Filling the controls is deferred to SourceInitialized, which runs once the window
            // handle exists; InitGlass needs that handle to enable glass on the window.
            this.SourceInitialized += this.SpiAnalyzerEditWindow_SourceInitialized;

            this.InitializeComponent();
        }

        private void SpiAnalyzerEditWindow_SourceInitialized( object sender, EventArgs e )
        {
            this.InitGlass();

            // Items must exist before UpdateSignalComboBoxes casts Items[i] and sets
            // SelectedIndex; MISO and enable get a ninth None item.
            this.InitSignalComboBoxes();
            this.UpdateSignalComboBoxes();

            // The diagram is drawn only after this, because UpdateVisuals reads the settings that
            // these boxes mirror.
            this.UpdateComboBoxesFromSettings();
            this.UpdateVisuals();

            if( this.inSimulationMode == true )
            {
                this.simulationNotificationTextBlock.Visibility = Visibility.Visible;
            }
            else
            {
                this.simulationNotificationTextBlock.Visibility = Visibility.Hidden;
            }

            // These handlers are attached only after UpdateComboBoxesFromSettings. Each one runs
            // UpdateSettingsFromComboBoxes, which reads every box, so if it fired while the boxes
            // were still being filled, values not yet loaded would overwrite the settings.
            this.shiftOrderComboBox.SelectionChanged += this.shiftOrderComboBox_SelectionChanged;
            this.bitsPerTransferComboBox.SelectionChanged += this.bitsPerTransferComboBox_SelectionChanged;
            this.clockBaseComboBox.SelectionChanged += this.clockBaseComboBox_SelectionChanged;
            this.clockSampleEdgeComboBox.SelectionChanged += this.clockSampleEdgeComboBox_SelectionChanged;
            this.enableActiveStateComboBox.SelectionChanged += this.enableActiveStateComboBox_SelectionChanged;
        }

        private void mosiComboBox_SelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            // SelectedIndex maps straight to the channel index: item 0 is channel 0, shown as
            // "(1)". Refreshing afterwards recomputes the labels and selections.
            this.settings.mosi = this.mosiComboBox.SelectedIndex;
            this.UpdateSignalComboBoxes();
        }

        private void misoComboBox_SelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            this.settings.miso = this.misoComboBox.SelectedIndex;
            this.UpdateSignalComboBoxes();
        }

        private void clockComboBox_SelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            this.settings.clock = this.clockComboBox.SelectedIndex;
            this.UpdateSignalComboBoxes();
        }

        private void enableComboBox_SelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            // The previous value is kept so the warning appears only when the selection moves to
            // None from a channel, and not again if None is re-selected.
            int previousEnable = this.settings.enable;

            this.settings.enable = this.enableComboBox.SelectedIndex;
            this.UpdateSignalComboBoxes();

            // Index 8 is the None item that InitSignalComboBoxes adds as the ninth entry of the
            // enable box.
            if( this.settings.enable == 8 && previousEnable != 8 )
            {
                string message = "\r\nSince there is no enable (slave select) line, Logic will act as though as the enable line toggled active just before the start of all data (including any pre-trigger data)." + Environment.NewLine + Environment.NewLine + "\r\nPlease note that data collection might start in the middle of an SPI transaction, which would cause all analyzed data to be displayed incorrectly (shifted).  Be sure to check the very beginning of the collected data to ensure this isn’t the case.";

                // The warning is modal, so the user must dismiss it before going back to the
                // dialog.
                CustomMessageBox messageBox = new CustomMessageBox( message, this.useGlass, this.Owner, 420, 220 );
                messageBox.ShowDialog();
            }
        }

        private void shiftOrderComboBox_SelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            // Writes every option box back at once rather than only the one that changed, then
            // redraws the diagram from the result.
            this.UpdateSettingsFromComboBoxes();
            this.UpdateVisuals();
        }

        private void bitsPerTransferComboBox_SelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            this.UpdateSettingsFromComboBoxes();
            this.UpdateVisuals();
        }

        private void clockBaseComboBox_SelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            this.UpdateSettingsFromComboBoxes();
            this.UpdateVisuals();
        }

        private void clockSampleEdgeComboBox_SelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            this.UpdateSettingsFromComboBoxes();
            this.UpdateVisuals();
        }

        private void enableActiveStateComboBox_SelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            this.UpdateSettingsFromComboBoxes();
            this.UpdateVisuals();
        }

        /// <summary>
        /// Converts each option box position into a setting. Index 0 is MSB first, clock base High,
        /// Leading edge and enable High; any other index gives the second choice. Display base is
        /// the only box that uses four positions.
        /// </summary>
        private void UpdateSettingsFromComboBoxes()
        {
            if( this.shiftOrderComboBox.SelectedIndex == 0 )
                this.settings.shiftOrder = ShiftOrder.MsbFirst;
            else
                this.settings.shiftOrder = ShiftOrder.LsbFirst;

            // The box starts at one bit, so index 7 gives bitsPerTransfer 8.
            this.settings.bitsPerTransfer = this.bitsPerTransferComboBox.SelectedIndex + 1;

            if( this.clockBaseComboBox.SelectedIndex == 0 )
                this.settings.clockBaseValue = Binary.High;
            else
                this.settings.clockBaseValue = Binary.Low;

            if( this.clockSampleEdgeComboBox.SelectedIndex == 0 )
                this.settings.clockSampleEdge = EdgeSide.Leading;
            else
                this.settings.clockSampleEdge = EdgeSide.Trailing;

            if( this.enableActiveStateComboBox.SelectedIndex == 0 )
                this.settings.enableActiveState = Binary.High;
            else
                this.settings.enableActiveState = Binary.Low;

            // Only positions 0 to 3 are accepted. Any other index, including -1 when nothing is
            // selected, throws.
            switch( this.displayBaseComboBox.SelectedIndex )
            {
            case 0:
                this.settings.displayBase = DisplayBase.Octal;
                break;
            case 1:
                this.settings.displayBase = DisplayBase.Hexadecimal;
                break;
            case 2:
                this.settings.displayBase = DisplayBase.Decimal;
                break;
            case 3:
                this.settings.displayBase = DisplayBase.ASCII;
                break;
            default:
                throw new Exception();
            }
        }

        /// <summary>
        /// Inverse of UpdateSettingsFromComboBoxes and uses the same index order; the two must be
        /// changed together or a round trip will move the selection.
        /// </summary>
        private void UpdateComboBoxesFromSettings()
        {
            if( this.settings.shiftOrder == ShiftOrder.MsbFirst )
                this.shiftOrderComboBox.SelectedIndex = 0;
            else
                this.shiftOrderComboBox.SelectedIndex = 1;

            // bitsPerTransfer 8 selects index 7. A value of 0 gives -1, which clears the
            // selection.
            this.bitsPerTransferComboBox.SelectedIndex = this.settings.bitsPerTransfer - 1;

            if( this.settings.clockBaseValue == Binary.High )
                this.clockBaseComboBox.SelectedIndex = 0;
            else
                this.clockBaseComboBox.SelectedIndex = 1;

            if( this.settings.clockSampleEdge == EdgeSide.Leading )
                this.clockSampleEdgeComboBox.SelectedIndex = 0;
            else
                this.clockSampleEdgeComboBox.SelectedIndex = 1;

            if( this.settings.enableActiveState == Binary.High )
                this.enableActiveStateComboBox.SelectedIndex = 0;
            else
                this.enableActiveStateComboBox.SelectedIndex = 1;

            // A displayBase outside these four cases leaves the box at its current selection.
            switch( this.settings.displayBase )
            {
            case DisplayBase.Octal:
                this.displayBaseComboBox.SelectedIndex = 0;
                break;
            case DisplayBase.Hexadecimal:
                this.displayBaseComboBox.SelectedIndex = 1;
                break;
            case DisplayBase.Decimal:
                this.displayBaseComboBox.SelectedIndex = 2;
                break;
            case DisplayBase.ASCII:
                this.displayBaseComboBox.SelectedIndex = 3;
                break;
            }
        }

        /// <summary>
        /// Redraws the timing diagram from the settings. Exactly one of the four clock images is
        /// made visible for each combination of clock base and sample edge, and the CPOL/CPHA text
        /// is set to match.
        /// </summary>
        private void UpdateVisuals()
        {
            // clock
            if( this.settings.clockBaseValue == Binary.Low && this.settings.clockSampleEdge == EdgeSide.Leading )
            {
                this.clockNormalHighValidOnLeadingEdge.Visibility = Visibility.Visible;
                this.clockNormalHighValidOnTrailingEdge.Visibility = Visibility.Collapsed;
                this.clockNormalLowValidOnLeadingEdge.Visibility = Visibility.Collapsed;
                this.clockNormalLowValidOnTrailingEdge.Visibility = Visibility.Collapsed;
                this.cpol.Text = "CPOL=1";
                this.cpha.Text = "CPHA=0";
            }

            if( this.settings.clockBaseValue == Binary.Low && this.settings.clockSampleEdge == EdgeSide.Trailing )
            {
                this.clockNormalHighValidOnLeadingEdge.Visibility = Visibility.Collapsed;
                this.clockNormalHighValidOnTrailingEdge.Visibility = Visibility.Visible;
                this.clockNormalLowValidOnLeadingEdge.Visibility = Visibility.Collapsed;
                this.clockNormalLowValidOnTrailingEdge.Visibility = Visibility.Collapsed;
                this.cpol.Text = "CPOL=1";
                this.cpha.Text = "CPHA=1";
            }

            if( this.settings.clockBaseValue == Binary.High && this.settings.clockSampleEdge == EdgeSide.Leading )
            {
                this.clockNormalHighValidOnLeadingEdge.Visibility = Visibility.Collapsed;
                this.clockNormalHighValidOnTrailingEdge.Visibility = Visibility.Collapsed;
                this.clockNormalLowValidOnLeadingEdge.Visibility = Visibility.Visible;
                this.clockNormalLowValidOnTrailingEdge.Visibility = Visibility.Collapsed;
                this.cpol.Text = "CPOL=0";
                this.cpha.Text = "CPHA=0";
            }

            if( this.settings.clockBaseValue == Binary.High && this.settings.clockSampleEdge == EdgeSide.Trailing )
            {
                this.clockNormalHighValidOnLeadingEdge.Visibility = Visibility.Collapsed;
                this.clockNormalHighValidOnTrailingEdge.Visibility = Visibility.Collapsed;
                this.clockNormalLowValidOnLeadingEdge.Visibility = Visibility.Collapsed;
                this.clockNormalLowValidOnTrailingEdge.Visibility = Visibility.Visible;
                this.cpol.Text = "CPOL=0";
                this.cpha.Text = "CPHA=1";
            }

            // enable
            if( this.settings.enableActiveState == Binary.High )
            {
                this.enableActiveLow.Visibility = Visibility.Visible;
                this.enableActiveHigh.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.enableActiveLow.Visibility = Visibility.Collapsed;
                this.enableActiveHigh.Visibility = Visibility.Visible;
            }

            // bits order
            if( this.settings.shiftOrder == ShiftOrder.MsbFirst )
            {
                this.mosiFirstBit.Text = (this.settings.bitsPerTransfer - 1).ToString();
                this.misoFirstBit.Text = (this.settings.bitsPerTransfer - 1).ToString();
                this.mosiLastBit.Text = "0";
                this.misoLastBit.Text = "0";
            }
            else
            {
                this.mosiFirstBit.Text = "0";
                this.misoFirstBit.Text = "0";
                this.mosiLastBit.Text = (this.settings.bitsPerTransfer - 1).ToString();
                this.misoLastBit.Text = (this.settings.bitsPerTransfer - 1).ToString();
            }
        }

        /// <summary>
        /// Creates empty items only; their text and enabled state come from UpdateSignalComboBoxes.
        /// MOSI and clock get 8 items, while MISO and enable get 9 so that index 8 can stand for
        /// None.
        /// </summary>
        private void InitSignalComboBoxes()
        {
            // init mosi
            this.mosiComboBox.Items.Clear();
            for( int i = 0; i < 8; i++ )
            {
                ComboBoxItem item = new ComboBoxItem();
                this.mosiComboBox.Items.Add( item );
            }

            // init miso
            this.misoComboBox.Items.Clear();
            for( int i = 0; i < 9; i++ )
            {
                ComboBoxItem item = new ComboBoxItem();
                this.misoComboBox.Items.Add( item );
            }

            // init clock
            this.clockComboBox.Items.Clear();
            for( int i = 0; i < 8; i++ )
            {
                ComboBoxItem item = new ComboBoxItem();
                this.clockComboBox.Items.Add( item );
            }

            // init enable
            this.enableComboBox.Items.Clear();
            for( int i = 0; i < 9; i++ )
            {
                ComboBoxItem item = new ComboBoxItem();
                this.enableComboBox.Items.Add( item );
            }
        }

        /// <summary>
        /// Rebuilds the label and enabled state of every channel item in all four signal boxes,
        /// then selects the channel stored in the settings. A channel used by another analyzer
        /// stays listed, with a note added, but is disabled so it cannot be picked.
        /// </summary>
        private void UpdateSignalComboBoxes()
        {
            // update mosi
            for( int i = 0; i < 8; i++ )
            {
                // This checks only the channels used by other analyzers, not the ones held by the
                // other inputs here, so two inputs can still choose the same channel until Save
                // checks it.
                bool available = this.IsSignalAvalible( i );

                int channel = i + 1;
                ComboBoxItem item = (ComboBoxItem)this.mosiComboBox.Items[i];
                item.IsEnabled = available;

                if( available == true )
                {
                    // Labels are one-based: index 0 is shown as "(1) " followed by signalNames[0].
                    item.Content = "(" + channel + ") " + this.signalNames[i];
                }
                else
                {
                    item.Content = "(" + channel + ") " + this.signalNames[i] + " (in use by other analyzer inputs)";
                }
            }

            // settings.mosi is an index, not a channel
            if( this.mosiComboBox.SelectedIndex != this.settings.mosi )
                this.mosiComboBox.SelectedIndex = this.settings.mosi;

            // update miso
            for( int i = 0; i < 8; i++ )
            {
                bool available = this.IsSignalAvalible( i );

                int channel = i + 1;
                ComboBoxItem item = (ComboBoxItem)this.misoComboBox.Items[i];
                item.IsEnabled = available;

                if( available == true )
                {
                    item.Content = "(" + channel + ") " + this.signalNames[i];
                }
                else
                {
                    item.Content = "(" + channel + ") " + this.signalNames[i] + " (in use by other analyzer inputs)";
                }
            }

            // none is always selectable
            {
                // Item 8 exists only in the nine-item MISO and enable boxes, so this block must
                // not be copied to the MOSI or clock boxes.
                ComboBoxItem item = (ComboBoxItem)this.misoComboBox.Items[8];
                item.IsEnabled = true;
                item.Content = "None";
            }

            // settings.miso is an index, not a channel
            if( this.misoComboBox.SelectedIndex != this.settings.miso )
                this.misoComboBox.SelectedIndex = this.settings.miso;

            // update clock
            for( int i = 0; i < 8; i++ )
            {
                bool available = this.IsSignalAvalible( i );

                int channel = i + 1;
                ComboBoxItem item = (ComboBoxItem)this.clockComboBox.Items[i];
                item.IsEnabled = available;

                if( available == true )
                {
                    item.Content = "(" + channel + ") " + this.signalNames[i];
                }
                else
                {
                    item.Content = "(" + channel + ") " + this.signalNames[i] + " (in use by other analyzer inputs)";
                }
            }

            // settings.clock is an index, not a channel
            if( this.clockComboBox.SelectedIndex != this.settings.clock )
                this.clockComboBox.SelectedIndex = this.settings.clock;

            // update enable
            for( int i = 0; i < 8; i++ )
            {
                bool available = this.IsSignalAvalible( i );

                int channel = i + 1;
                ComboBoxItem item = (ComboBoxItem)this.enableComboBox.Items[i];
                item.IsEnabled = available;

                if( available == true )
                {
                    item.Content = "(" + channel + ") " + this.signalNames[i];
                }
                else
                {
                    item.Content = "(" + channel + ") " + this.signalNames[i] + " (in use by other analyzer inputs)";
                }
            }

            // none is always selectable
            {
                ComboBoxItem item = (ComboBoxItem)this.enableComboBox.Items[8];
                item.IsEnabled = true;
                item.Content = "None";
            }

            // settings.enable is an index, not a channel
            if( this.enableComboBox.SelectedIndex != this.settings.enable )
                this.enableComboBox.SelectedIndex = this.settings.enable;
        }

        /// <summary>
        /// Shows the message owned by the parent window, because the dialog itself is not shown yet
        /// when this runs from the constructor. It then sets cantContinue.
        /// </summary>
        private void NotEnoughSignals()
        {
            string message = "We're sorry, but there aren’t enough unused input signals left to assign to this analyzer.  Try turning off other analyzers to free up some signals.";

            // The message box is given its owner in a separate step after it is built.
            CustomMessageBox messageBox = new CustomMessageBox( message, this.useGlass );
            messageBox.Owner = this.owner;
            messageBox.ShowDialog();

            this.cantContinue = true;
        }

        /// <summary>
        /// Checks MOSI, MISO, clock and enable in that order. Any input on a channel used by
        /// another analyzer moves to the lowest channel from 0 to 7 that is free and not held by
        /// the other three. For example, with in-use {0,1} and the other inputs on 2 and 3, MOSI
        /// moves to 4.
        /// </summary>
        private void ChangeSignalsIfNeeded()
        {
            bool foundSignal;

            // Each later input is checked against the settings already changed above it, so a
            // channel handed to MOSI is not handed to MISO as well.
            if( this.NumberInArray( this.settings.mosi, this.signalIndexesInUseForDrawing ) == true )
            {
                // find a new signal
                foundSignal = false;
                for( int i = 0; i < 8; i++ )
                {
                    if( this.IsSignalAvalibleForMosi( i ) == true )
                    {
                        this.settings.mosi = i;
                        foundSignal = true;
                        break;
                    }
                }

                // Returning here leaves the remaining inputs unchecked; the dialog is marked
                // unable to continue.
                if( foundSignal == false )
                {
                    this.NotEnoughSignals();
                    return;
                }
            }

            if( this.NumberInArray( this.settings.miso, this.signalIndexesInUseForDrawing ) == true )
            {
                // find a new signal
                foundSignal = false;
                // The search covers only channels 0 to 7, so an input that is moved is never set
                // to None (8).
                for( int i = 0; i < 8; i++ )
                {
                    if( this.IsSignalAvalibleForMiso( i ) == true )
                    {
                        this.settings.miso = i;
                        foundSignal = true;
                        break;
                    }
                }

                if( foundSignal == false )
                {
                    this.NotEnoughSignals();
                    return;
                }
            }

            if( this.NumberInArray( this.settings.clock, this.signalIndexesInUseForDrawing ) == true )
            {
                // find a new signal
                foundSignal = false;
                for( int i = 0; i < 8; i++ )
                {
                    if( this.IsSignalAvalibleForClock( i ) == true )
                    {
                        this.settings.clock = i;
                        foundSignal = true;
                        break;
                    }
                }

                if( foundSignal == false )
                {
                    this.NotEnoughSignals();
                    return;
                }
            }

            if( this.NumberInArray( this.settings.enable, this.signalIndexesInUseForDrawing ) == true )
            {
                // find a new signal
                foundSignal = false;
                for( int i = 0; i < 8; i++ )
                {
                    if( this.IsSignalAvalibleForEnable( i ) == true )
                    {
                        this.settings.enable = i;
                        foundSignal = true;
                        break;
                    }
                }

                if( foundSignal == false )
                {
                    this.NotEnoughSignals();
                    return;
                }
            }
        }

        /// <summary>
        /// True when the channel is not used by another analyzer. Conflicts with the other inputs
        /// of this analyzer are ignored here.
        /// </summary>
        private bool IsSignalAvalible( int signalIndex )
        {
            return !this.NumberInArray( signalIndex, this.signalIndexesInUseForDrawing );
        }

        /// <summary>
        /// Rejects a channel used by another analyzer or already held by MISO, clock or enable.
        /// There is no None case for MOSI.
        /// </summary>
        private bool IsSignalAvalibleForMosi( int signalIndex )
        {
            if( this.NumberInArray( signalIndex, this.signalIndexesInUseForDrawing ) == true )
                return false;

            // cannot be the same as other inputs
            if( signalIndex == this.settings.miso || signalIndex == this.settings.clock ||
                signalIndex == this.settings.enable )
                return false;

            return true;
        }

        /// <summary>
        /// Same test as for MOSI, except that None (8) is allowed even when MOSI, clock or enable
        /// also hold 8. It is still rejected if 8 is listed as in use.
        /// </summary>
        private bool IsSignalAvalibleForMiso( int signalIndex )
        {
            if( this.NumberInArray( signalIndex, this.signalIndexesInUseForDrawing ) == true )
                return false;

            // ignore NONE signal
            if( signalIndex == 8 )
                return true;

            // cannot be the same as other inputs
            if( signalIndex == this.settings.mosi || signalIndex == this.settings.clock ||
                signalIndex == this.settings.enable )
                return false;

            return true;
        }

        private bool IsSignalAvalibleForClock( int signalIndex )
        {
            if( this.NumberInArray( signalIndex, this.signalIndexesInUseForDrawing ) == true )
                return false;

            // cannot be the same as other inputs
            if( signalIndex == this.settings.mosi || signalIndex == this.settings.miso ||
                signalIndex == this.settings.enable )
                return false;

            return true;
        }

        /// <summary>
        /// Mirrors the MISO test, with the enable input compared against MOSI, MISO and clock.
        /// </summary>
        private bool IsSignalAvalibleForEnable( int signalIndex )
        {
            if( this.NumberInArray( signalIndex, this.signalIndexesInUseForDrawing ) == true )
                return false;

            // ignore NONE signal
            if( signalIndex == 8 )
                return true;

            // cannot be the same as other inputs
            if( signalIndex == this.settings.mosi || signalIndex == this.settings.miso ||
                signalIndex == this.settings.clock )
                return false;

            return true;
        }

        /// <summary>
        /// Linear scan that returns on the first match; an empty array gives false.
        /// </summary>
        private bool NumberInArray( int number, int[] array )
        {
            foreach( int element in array )
            {
                if( element == number )
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Closes without setting wasSuccessful. Changes already written to the shared settings by
        /// the selection handlers are not reverted.
        /// </summary>
        private void CancelButton_Click( object sender, RoutedEventArgs e )
        {
            this.Close();
        }

        private void SaveButton_Click( object sender, RoutedEventArgs e )
        {
            // Writes the option boxes back first so that the saved settings match what is on
            // screen; the channel fields are already current from their own handlers.
            this.UpdateSettingsFromComboBoxes();

            // Each input is checked against the in-use channels and against the other three
            // inputs. The first failure shows a message and keeps the dialog open, so the order
            // MOSI, MISO, clock decides which message is seen.
            if( this.IsSignalAvalibleForMosi( this.settings.mosi ) == false )
            {
                string message = "Oops, please make sure MOSI gets its own signal.";
                CustomMessageBox messageBox = new CustomMessageBox( message, this.useGlass );
                messageBox.Owner = this;
                messageBox.ShowDialog();
                return;
            }

            if( this.IsSignalAvalibleForMiso( this.settings.miso ) == false )
            {
                string message = "Oops, please make sure MISO gets its own signal.";
                CustomMessageBox messageBox = new CustomMessageBox( message, this.useGlass );
                messageBox.Owner = this;
                messageBox.ShowDialog();
                return;
            }

            if( this.IsSignalAvalibleForClock( this.settings.clock ) == false )
            {
                string message = "Oops, please make sure Clock gets its own signal.";
                CustomMessageBox messageBox = new CustomMessageBox( message, this.useGlass );
                messageBox.Owner = this;
                messageBox.ShowDialog();
                return;
            }

            // A conflict on the enable input throws instead of showing a message.
            if( this.IsSignalAvalibleForEnable( this.settings.enable ) == false )
            {
                throw new Exception();
            }

            // Set just before closing so that the caller can tell a confirmed save apart from a
            // cancel.
            this.wasSuccessful = true;

            this.Close();
        }

        /// <summary>
        /// Needs the window handle, which is why it runs from SourceInitialized. When glass is
        /// available, the background is hidden and glass is turned on, or the background is shown
        /// when glass is not used. When glass is unavailable, the background keeps its markup
        /// visibility.
        /// </summary>
        private void InitGlass()
        {
            bool glassAvailible = GlassHelper.GlassAvailible();
            if( glassAvailible == true )
            {
                if( this.useGlass == true )
                {
                    this.bg.Visibility = Visibility.Collapsed;
                    GlassHelper.EnableGlass( this );
                }
                else
                {
                    this.bg.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Unlike InitGlass, this does not check whether glass is available, and it turns glass off
        /// when useGlass is false.
        /// </summary>
        private void UpdateGlass()
        {
            if( this.useGlass == true )
            {
                this.bg.Visibility = Visibility.Collapsed;
                GlassHelper.EnableGlass( this );
            }
            else
            {
                this.bg.Visibility = Visibility.Visible;
                GlassHelper.DisableGlass( this );
            }
        }
    }
}

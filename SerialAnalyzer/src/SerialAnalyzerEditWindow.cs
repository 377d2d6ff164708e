/*
 * A WPF dialog that edits a shared SerialAnalyzerSettings object for one serial input chosen from
 * eight signals. The constructor checks that there are exactly eight signal names. Before any
 * control exists, it moves settings.serial off a signal that is already in use, and sets
 * CantContinue if no signal is free. Once the window source is initialized, it fills the signal
 * list, copies the settings into the controls, draws the frame diagram, and only then attaches
 * change handlers. Option changes write every control back into settings and redraw the diagram.
 * Save validates the bit rate, copies once more, sets WasSuccessful and closes.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;

namespace Logic
{
    public partial class SerialAnalyzerEditWindow : Window
    {
        /// <summary>
        /// Exposed through WasSuccessful. It becomes true only in SaveButton_Click, after the bit
        /// rate has parsed and passed the range check.
        /// </summary>
        bool wasSuccessful = false;
        public bool WasSuccessful { get { return wasSuccessful; } }

        /// <summary>
        /// Exposed through CantContinue. It is set only by NotEnoughSignals, when the constructor
        /// finds every one of the eight signals already in use.
        /// </summary>
        bool cantContinue = false;
        public bool CantContinue { get { return cantContinue; } }

        /// <summary>
        /// Also assigned to Owner. NotEnoughSignals uses this window, not the dialog, as owner of
        /// its message box, because it runs from the constructor before the dialog is shown.
        /// </summary>
        Window owner;

        /// <summary>
        /// Chooses between the glass frame and the opaque bg element, and is passed on to every
        /// CustomMessageBox this dialog opens.
        /// </summary>
        bool useGlass;

        /// <summary>
        /// The same instance the caller passed in. Handlers write into it while the user edits, not
        /// only when Save is pressed.
        /// </summary>
        SerialAnalyzerSettings settings;

        /// <summary>
        /// One name per signal, indexed 0 to 7, used to build the serial combo box labels.
        /// </summary>
        string[] signalNames;
        /// <summary>
        /// Zero-based indexes of signals taken by other analyzer inputs. For example, {0, 3}
        /// disables items "(1)" and "(4)" and makes ChangeSignalsIfNeeded move a serial setting of
        /// 0 or 3.
        /// </summary>
        int[] signalIndexesInUseForDrawing;

        /// <summary>
        /// Only decides whether simulationNotificationTextBlock is shown.
        /// </summary>
        bool inSimulationMode;

        public SerialAnalyzerEditWindow( Window _owner, bool _useGlass, SerialAnalyzerSettings _settings, string[] _signalNames, int[] _signalIndexesInUseForDrawing, bool _inSimulationMode )
        {
            owner = _owner;
            Owner = owner;

            useGlass = _useGlass;

            settings = _settings;
            signalNames = _signalNames;
            signalIndexesInUseForDrawing = _signalIndexesInUseForDrawing;

            inSimulationMode = _inSimulationMode;

            // Every loop below runs i from 0 to 7 and indexes signalNames and the combo box items.
            // Any other length is rejected up front instead of failing partway through.
            if( signalNames.Length != 8 )
                throw new Exception();

            // Runs before InitializeComponent, so it may only touch settings and fields, not
            // controls. It can show a message box and set cantContinue while the window is still
            // being constructed.
            ChangeSignalsIfNeeded();

            // Control setup waits until SourceInitialized, when the controls created by
            // InitializeComponent exist.
            SourceInitialized += new EventHandler( SerialAnalyzerEditWindow_SourceInitialized );

            InitializeComponent();
        }

        void SerialAnalyzerEditWindow_SourceInitialized( object sender, EventArgs e )
        {
            InitGlass();

            // Items must be created first, because UpdateSignalComboBoxes casts
            // serialComboBox.Items[i] for i from 0 to 7.
            InitSignalComboBoxes();

            UpdateSignalComboBoxes();

            // The controls are filled from settings while no change handlers are attached. These
            // programmatic selections therefore don't call UpdateSettingsFromComboBoxes or show
            // the AutoBaud message.
            UpdateComboBoxesFromSettings();
            UpdateVisuals();

            if( inSimulationMode == true )
            {
                simulationNotificationTextBlock.Visibility = Visibility.Visible;
            }
            else
            {
                simulationNotificationTextBlock.Visibility = Visibility.Hidden;
            }

            // Handlers are attached only after the controls hold their initial values.
            // displayBaseComboBox gets no handler here, so its value reaches settings only through
            // another option change or through Save.
            serialComboBox.SelectionChanged += new SelectionChangedEventHandler( serialComboBox_SelectionChanged );
            bitRateTextBox.TextChanged += new TextChangedEventHandler( bitRateTextBox_TextChanged );
            bitsPerTransferComboBox.SelectionChanged += new SelectionChangedEventHandler( bitsPerTransferComboBox_SelectionChanged );
            stopBitsComboBox.SelectionChanged += new SelectionChangedEventHandler( stopBitsComboBox_SelectionChanged );
            parityComboBox.SelectionChanged += new SelectionChangedEventHandler( parityComboBox_SelectionChanged );
            shiftOrderComboBox.SelectionChanged += new SelectionChangedEventHandler( shiftOrderComboBox_SelectionChanged );
            idleStateComboBox.SelectionChanged += new SelectionChangedEventHandler( idleStateComboBox_SelectionChanged );
            autobaudCheckBox.Checked += new RoutedEventHandler( autobaudCheckBox_Checked );
            autobaudCheckBox.Unchecked += new RoutedEventHandler( autobaudCheckBox_Unchecked );
            invertedSerialComboBox.SelectionChanged += new SelectionChangedEventHandler( invertedSerialComboBox_SelectionChanged );
        }

        void invertedSerialComboBox_SelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            UpdateSettingsFromComboBoxes();
            UpdateVisuals();
        }

        /// <summary>
        /// Only re-enables the text box. settings.useAutobaud changes on the next
        /// UpdateSettingsFromComboBoxes, which runs from another option change or from Save.
        /// </summary>
        void autobaudCheckBox_Unchecked( object sender, RoutedEventArgs e )
        {
            bitRateTextBox.IsEnabled = true;
        }

        /// <summary>
        /// Because this handler is attached after the initial load, the explanation appears only
        /// when the user ticks the box, not when settings already had autobaud on.
        /// </summary>
        void autobaudCheckBox_Checked( object sender, RoutedEventArgs e )
        {
            bitRateTextBox.IsEnabled = false;

            string str = "AutoBaud works by measuring the width of the shortest active pulse, and using that time as the serial bit time.";
            str += Environment.NewLine + Environment.NewLine;
            str += "You can see what bit rate AutoBaud has determined by returning to this dialog, and viewing the Bit Rate text box.";
            CustomMessageBox message = new CustomMessageBox( str, useGlass );
            message.Owner = this;
            message.ShowDialog();
        }

        /// <summary>
        /// Writes only the signal index and refreshes the item labels; the frame diagram does not
        /// depend on the signal. UpdateSignalComboBoxes finds SelectedIndex already equal to
        /// settings.serial, so no second SelectionChanged fires.
        /// </summary>
        void serialComboBox_SelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            settings.serial = serialComboBox.SelectedIndex;
            UpdateSignalComboBoxes();
        }

        /// <summary>
        /// Typing a bit rate changes nothing here. The text is read only by
        /// UpdateSettingsFromComboBoxes and SaveButton_Click.
        /// </summary>
        void bitRateTextBox_TextChanged( object sender, TextChangedEventArgs e )
        {

        }

        /// <summary>
        /// This handler and the stop bits, parity, shift order, idle state and inverted handlers do
        /// the same thing: copy every control into settings, then redraw so the diagram matches.
        /// </summary>
        void bitsPerTransferComboBox_SelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            UpdateSettingsFromComboBoxes();
            UpdateVisuals();
        }

        void stopBitsComboBox_SelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            UpdateSettingsFromComboBoxes();
            UpdateVisuals();
        }

        void parityComboBox_SelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            UpdateSettingsFromComboBoxes();
            UpdateVisuals();
        }

        void shiftOrderComboBox_SelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            UpdateSettingsFromComboBoxes();
            UpdateVisuals();
        }

        void idleStateComboBox_SelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            UpdateSettingsFromComboBoxes();
            UpdateVisuals();
        }

        /// <summary>
        /// Copies every control into settings, using index mappings that mirror
        /// UpdateComboBoxesFromSettings. In the stop bits, parity, shift order, idle state and
        /// inverted switches, an unmatched index leaves the old value in place. The display base
        /// switch throws instead.
        /// </summary>
        void UpdateSettingsFromComboBoxes()
        {
            settings.serial = serialComboBox.SelectedIndex;

            int bitRate;
            // A failed parse leaves bitRate at 0, so settings.bitRate becomes 0 rather than keeping
            // its old value. NumberStyles.Any with the invariant culture accepts group separators,
            // e.g. "9,600" gives 9600.
            int.TryParse( bitRateTextBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out bitRate );
            settings.bitRate = bitRate;

            // IsChecked is a nullable bool. Reading .Value throws if the check box is ever in its
            // null (indeterminate) state.
            settings.useAutobaud = autobaudCheckBox.IsChecked.Value;

            // Items are listed from one bit upward, so index 7 stores 8 bits per transfer.
            settings.bitsPerTransfer = bitsPerTransferComboBox.SelectedIndex + 1;

            // stopBits is fractional: index 1 stores 1.5, and indexes 0, 2 and 3 store 1, 2 and 3.
            switch( stopBitsComboBox.SelectedIndex )
            {
            case 0:
                settings.stopBits = 1;
                break;
            case 1:
                settings.stopBits = 1.5;
                break;
            case 2:
                settings.stopBits = 2;
                break;
            case 3:
                settings.stopBits = 3;
                break;
            }

            switch( parityComboBox.SelectedIndex )
            {
            case 0:
                settings.parity = Parity.None;
                break;
            case 1:
                settings.parity = Parity.Even;
                break;
            case 2:
                settings.parity = Parity.Odd;
                break;
            }

            switch( shiftOrderComboBox.SelectedIndex )
            {
            case 0:
                settings.shiftOrder = ShiftOrder.LsbFirst;
                break;
            case 1:
                settings.shiftOrder = ShiftOrder.MsbFirst;
                break;
            }

            switch( idleStateComboBox.SelectedIndex )
            {
            case 0:
                settings.idleState = Binary.High;
                break;
            case 1:
                settings.idleState = Binary.Low;
                break;
            }

            // This is the only switch with a default. A SelectedIndex of -1 here, meaning nothing
            // is selected, throws rather than keeping the old display base.
            switch( displayBaseComboBox.SelectedIndex )
            {
            case 0:
                settings.displayBase = DisplayBase.Octal;
                break;
            case 1:
                settings.displayBase = DisplayBase.Hexadecimal;
                break;
            case 2:
                settings.displayBase = DisplayBase.Decimal;
                break;
            case 3:
                settings.displayBase = DisplayBase.ASCII;
                break;
            default:
                throw new Exception();
            }

            switch( invertedSerialComboBox.SelectedIndex )
            {
            case 0:
                settings.inverted = false;
                break;
            case 1:
                settings.inverted = true;
                break;
            }
        }

        /// <summary>
        /// The inverse of UpdateSettingsFromComboBoxes; it turns stored values into control
        /// indexes. It runs once, before any change handler is attached.
        /// </summary>
        void UpdateComboBoxesFromSettings()
        {
            // set serial
            {
                serialComboBox.SelectedIndex = settings.serial;

                // The stored rate is shown even when autobaud is on; the box is only disabled in
                // that case.
                bitRateTextBox.Text = settings.bitRate.ToString();

                if( settings.useAutobaud == true )
                {
                    bitRateTextBox.IsEnabled = false;
                    autobaudCheckBox.IsChecked = true;
                }
                else
                {
                    bitRateTextBox.IsEnabled = true;
                    autobaudCheckBox.IsChecked = false;
                }
                
                // 8 bits per transfer selects index 7. Values outside the item range give an index
                // the combo box cannot select.
                bitsPerTransferComboBox.SelectedIndex = settings.bitsPerTransfer - 1;
                
                // Exact comparisons match the literals UpdateSettingsFromComboBoxes stores (1,
                // 1.5, 2, 3). Any other stored value throws here.
                if( settings.stopBits == 1 )
                {
                    stopBitsComboBox.SelectedIndex = 0;
                }
                else if( settings.stopBits == 1.5 )
                {
                    stopBitsComboBox.SelectedIndex = 1;
                }
                else if( settings.stopBits == 2 )
                {
                    stopBitsComboBox.SelectedIndex = 2;
                }
                else if( settings.stopBits == 3 )
                {
                    stopBitsComboBox.SelectedIndex = 3;
                }
                else
                {
                    throw new Exception();
                }

                switch( settings.parity )
                {
                case Parity.None:
                    parityComboBox.SelectedIndex = 0;
                    break;
                case Parity.Even:
                    parityComboBox.SelectedIndex = 1;
                    break;
                case Parity.Odd:
                    parityComboBox.SelectedIndex = 2;
                    break;
                }

                switch( settings.shiftOrder )
                {
                case ShiftOrder.LsbFirst:
                    shiftOrderComboBox.SelectedIndex = 0;
                    break;
                case ShiftOrder.MsbFirst:
                    shiftOrderComboBox.SelectedIndex = 1;
                    break;

                }

                switch( settings.idleState )
                {
                case Binary.High:
                    idleStateComboBox.SelectedIndex = 0;
                    break;
                case Binary.Low:
                    idleStateComboBox.SelectedIndex = 1;
                    break;
                }

                switch( settings.displayBase )
                {
                case DisplayBase.Octal:
                    displayBaseComboBox.SelectedIndex = 0;
                    break;
                case DisplayBase.Hexadecimal:
                    displayBaseComboBox.SelectedIndex = 1;
                    break;
                case DisplayBase.Decimal:
                    displayBaseComboBox.SelectedIndex = 2;
                    break;
                case DisplayBase.ASCII:
                    displayBaseComboBox.SelectedIndex = 3;
                    break;
                }

                if( settings.inverted == false )
                {
                    invertedSerialComboBox.SelectedIndex = 0;
                }
                else if( settings.inverted == true )
                {
                    invertedSerialComboBox.SelectedIndex = 1;
                }
            }
        }

        /// <summary>
        /// Redraws the frame diagram from settings, not from the controls, so callers must update
        /// settings first. The inverted option swaps the high-idle start and stop bit shapes for
        /// the low-idle ones.
        /// </summary>
        void UpdateVisuals()
        {
            if( settings.inverted == false )
            {
                startBitIdleHigh.Visibility = Visibility.Visible;
                startBitIdleLow.Visibility = Visibility.Collapsed;
                stopBitIdleHigh.Visibility = Visibility.Visible;
                stopBitIdleLow.Visibility = Visibility.Collapsed;
            }
            else
            {
                startBitIdleHigh.Visibility = Visibility.Collapsed;
                startBitIdleLow.Visibility = Visibility.Visible;
                stopBitIdleHigh.Visibility = Visibility.Collapsed;
                stopBitIdleLow.Visibility = Visibility.Visible;
            }

            // With MSB first, 8 bits and even parity, the labels read "7" … "0" "P". Without
            // parity, lastBit1 is blank and lastBit2 shows "0".
            if( settings.shiftOrder == ShiftOrder.MsbFirst )
            {
                firstBit.Text = ( settings.bitsPerTransfer - 1 ).ToString();

                if( settings.parity == Parity.None )
                {
                    lastBit1.Text = "";
                    lastBit2.Text = "0";
                }
                else
                {
                    lastBit1.Text = "0";
                    lastBit2.Text = "P";
                }

            }
            else
            {
                // With LSB first, 8 bits and no parity, the labels read "0" … "" "7". With parity,
                // they read "0" … "7" "P".
                firstBit.Text = "0";

                if( settings.parity == Parity.None )
                {
                    lastBit1.Text = "";
                    lastBit2.Text = ( settings.bitsPerTransfer - 1 ).ToString();
                }
                else
                {
                    lastBit1.Text = ( settings.bitsPerTransfer - 1 ).ToString();
                    lastBit2.Text = "P";
                }

            }

            // Concatenation formats the double with the current culture, so 1.5 is shown as
            // "(1.5)" or "(1,5)" depending on the system.
            stopBit.Text = "(" + settings.stopBits + ")";
        }

        /// <summary>
        /// Creates eight empty items, one per signal. Their text and enabled state are filled in by
        /// UpdateSignalComboBoxes.
        /// </summary>
        void InitSignalComboBoxes()
        {
            System.Windows.Controls.ComboBoxItem item;

            // serial

            serialComboBox.Items.Clear();
            for( int i = 0; i < 8; i++ )
            {
                item = new System.Windows.Controls.ComboBoxItem();
                serialComboBox.Items.Add( item );
            }


        }

        /// <summary>
        /// Labels are one-based. Index 2 named "A" shows "(3) A" when free. When the signal is in
        /// use by another input, the item is disabled and carries the suffix "(in use by other
        /// analyzer inputs)".
        /// </summary>
        void UpdateSignalComboBoxes()
        {
            for( int i = 0; i < 8; i++ )
            {
                bool avalible = IsSignalAvalible( i );
                int oneOffset = i + 1;

                ComboBoxItem item = (ComboBoxItem)serialComboBox.Items[i];
                item.IsEnabled = avalible;
                if( avalible == true )
                {
                    item.Content = "(" + oneOffset + ") " + signalNames[i];
                }
                else
                {
                    item.Content = "(" + oneOffset + ") " + signalNames[i] + " (in use by other analyzer inputs)";
                }
            }

            {
                // Restores the selection to settings.serial. The comparison avoids setting
                // SelectedIndex, and so raising SelectionChanged, when it already matches.
                if( serialComboBox.SelectedIndex != settings.serial )
                {
                    serialComboBox.SelectedIndex = settings.serial;
                }
            }


        }

        /// <summary>
        /// Called only from ChangeSignalsIfNeeded during construction. Setting cantContinue is the
        /// only way a caller can tell that no signal could be assigned.
        /// </summary>
        void NotEnoughSignals()
        {
            string str = "We're sorry, but there aren’t enough unused input signals left to assign to this analyzer.  Try turning off other analyzers to free up some signals.";
            CustomMessageBox message = new CustomMessageBox( str, useGlass );
            message.Owner = owner;
            message.ShowDialog();
            cantContinue = true;
        }

        /// <summary>
        /// Acts only when the current serial signal is in use, and then picks the lowest free
        /// index. For example, serial 0 with {0, 1} in use becomes 2. If all eight are taken,
        /// settings.serial keeps its value and NotEnoughSignals runs.
        /// </summary>
        void ChangeSignalsIfNeeded()
        {
            bool pass;

            // serial
            {
                pass = false;
                if( NumberInArray( settings.serial, signalIndexesInUseForDrawing ) == true )
                {
                    for( int i = 0; i < 8; i++ )
                    {
                        if( IsSignalAvalibleForSerial( i ) == true )
                        {
                            settings.serial = i;
                            pass = true;
                            break;
                        }
                    }

                    if( pass == false )
                    {
                        NotEnoughSignals();
                    }

                }

            }
        }

        /// <summary>
        /// True when the index is absent from signalIndexesInUseForDrawing.
        /// IsSignalAvalibleForSerial below applies the same test.
        /// </summary>
        bool IsSignalAvalible( int signalIndex )
        {
            return !NumberInArray( signalIndex, signalIndexesInUseForDrawing );
        }

        bool IsSignalAvalibleForSerial( int signalIndex )
        {
            if( NumberInArray( signalIndex, signalIndexesInUseForDrawing ) == true )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A linear scan. An empty array returns false, so every signal counts as free.
        /// </summary>
        bool NumberInArray( int number, int[] array )
        {
            foreach( var arrayNumber in array )
            {
                if( arrayNumber == number )
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Closes without a final copy and leaves WasSuccessful false. Changes already written by
        /// the option handlers remain in settings.
        /// </summary>
        void CancelButton_Click( object sender, RoutedEventArgs e )
        {
            Close();
        }

        void SaveButton_Click( object sender, RoutedEventArgs e )
        {
            int bitRate;
            // Parses before copying anything. Text such as "abc" is then reported to the user
            // instead of silently becoming a bit rate of 0, as it would in
            // UpdateSettingsFromComboBoxes.
            if( int.TryParse( bitRateTextBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out bitRate ) == false )
            {
                string str = "'" + bitRateTextBox.Text + "' does not appear to be a valid number.";
                CustomMessageBox message = new CustomMessageBox( str, useGlass );
                message.Owner = this;
                message.ShowDialog();
                return;
            }

            // Accepts values from 1 to 4000000 inclusive. Returning keeps the dialog open with
            // nothing more copied into settings.
            if( bitRate < 1 || bitRate > 4000000 )
            {
                string str = "The bit rate must be between 1 and 3000000";
                CustomMessageBox message = new CustomMessageBox( str, useGlass );
                message.Owner = this;
                message.ShowDialog();
                return;
            }

            // The final copy brings in the parsed bit rate, the autobaud box and the display base,
            // none of which triggers UpdateSettingsFromComboBoxes on its own.
            UpdateSettingsFromComboBoxes();
            wasSuccessful = true;
            Close();
        }

        /// <summary>
        /// Does nothing when glass isn't available, which leaves bg as the markup defines it. When
        /// glass is available, useGlass chooses between hiding bg and enabling glass, or showing
        /// bg.
        /// </summary>
        void InitGlass()
        {
            if( GlassHelper.GlassAvailible() == true )
            {
                if( useGlass == true )
                {
                    bg.Visibility = Visibility.Collapsed;
                    GlassHelper.EnableGlass( this );
                }
                else
                {
                    bg.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Unlike InitGlass, this does not check GlassAvailible, and it also turns glass off when
        /// useGlass is false.
        /// </summary>
        void UpdateGlass()
        {
            if( useGlass == true )
            {
                bg.Visibility = Visibility.Collapsed;
                GlassHelper.EnableGlass( this );
            }
            else
            {
                bg.Visibility = Visibility.Visible;
                GlassHelper.DisableGlass( this );
            }
        }


    }//class
}//namespace

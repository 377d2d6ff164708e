/*
 * Runs a modal dialog for an I2C analyzer where the user picks which of eight input signals carry
 * SDA and SCL, the number base for displayed values and the address display mode. The constructor
 * stores its inputs, requires exactly eight signal names, and moves SDA or SCL off any signal
 * already in use for drawing; if no free signal is left it shows a message and sets CantContinue.
 * When the window's native handle exists, SourceInitialized fills the combo boxes, labels and
 * disables the signals in use, and loads the current settings into them. Signal choices are
 * written to the settings object as soon as they change, while base and address mode are copied
 * only on Save. Save closes the window with WasSuccessful true only if SDA and SCL each have a
 * free signal that differs from the other.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Logic
{
    public partial class I2cAnalyzerEditWindow : Window
    {
        /// <summary>
        /// Set to true only by a Save that passes both signal checks; it starts false and is reset
        /// when the window's source is initialized.
        /// </summary>
        bool wasSuccessful;
        /// <summary>
        /// Set by NotEnoughSignals when no free signal can be found for SDA or SCL during
        /// construction.
        /// </summary>
        bool cantContinue;
        Window owner;
        bool useGlass;

        private I2cAnalyzerSettings settings;

        string[] signalNames;
        /// <summary>
        /// Signal indexes that other inputs already use for drawing; any index in this array is
        /// treated as unavailable for SDA and SCL.
        /// </summary>
        Int32[] signalIndexesInUseForDrawing;

        bool inSimulationMode;
        public bool WasSuccessful { get { return this.wasSuccessful; } }

        public bool CantContinue { get { return cantContinue; } }

        public I2cAnalyzerEditWindow(Window _owner, bool _useGlass, I2cAnalyzerSettings _settings, string[] _signalNames, Int32[] _signalIndexesInUseForDrawing, bool _inSimulationMode)
        {
            this.owner = _owner;
            this.Owner = owner;
            this.useGlass = _useGlass;
            this.settings = _settings;
            this.signalNames = _signalNames;
            this.signalIndexesInUseForDrawing = _signalIndexesInUseForDrawing;
            this.inSimulationMode = _inSimulationMode;

            // The combo boxes and the label loops assume exactly eight signals, indexed 0 to 7.
            if (this.signalNames.Length != 8) throw new Exception();

            // This runs before InitializeComponent, so it can change only the settings, not
            // controls. If it fails, the message box is shown and construction still finishes.
            ChangeSignalsIfNeeded();

            InitializeComponent();

            this.SourceInitialized += new EventHandler(I2cAnalyzerEditWindow_SourceInitialized);
        }

        /// <summary>
        /// Control setup waits for SourceInitialized because the glass helper works on the window
        /// itself.
        /// </summary>
        void I2cAnalyzerEditWindow_SourceInitialized(object sender, EventArgs e)
        {
            this.wasSuccessful = false;

            InitGlass();
            InitSignalComboBoxes();
            // Items must exist before this call, because it casts Items[i] for i from 0 to 7.
            UpdateSignalComboBoxes();
            this.UpdateComboBoxesFromSettings();

            UpdateVisuals();

            if (this.inSimulationMode == true)
            {
                this.simulationNotificationTextBlock.Visibility = Visibility.Visible;
            }
            else
            {
                this.simulationNotificationTextBlock.Visibility = Visibility.Hidden;
            }
        }
        /// <summary>
        /// Writes into the shared settings object as soon as the selection changes, before Save is
        /// pressed. Setting SelectedIndex from code in UpdateSignalComboBoxes also triggers this.
        /// </summary>
        private void sdaComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.settings.sda = this.sdaComboBox.SelectedIndex;
        }

        private void sclComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.settings.scl = this.sclComboBox.SelectedIndex;
        }

        /// <summary>
        /// Maps combo box positions to enum values. The order must match the XAML items and the
        /// reverse mapping in UpdateComboBoxesFromSettings. An index of -1 (nothing selected) or
        /// any position not listed throws.
        /// </summary>
        private void UpdateSettingsFromComboBoxes()
        {
            //address base
            int index = this.displayBaseComboBox.SelectedIndex;
            switch (index)
            {
                case 0:
                    this.settings.displayBase = DisplayBase.Octal;
                    break;
                case 1:
                    this.settings.displayBase = DisplayBase.Decimal;
                    break;
                case 2:
                    this.settings.displayBase = DisplayBase.ASCII;
                    break;
                case 3:
                    this.settings.displayBase = DisplayBase.Hexadecimal;
                    break;
                default:
                    throw new Exception();
            }

            //address display mode            
            switch (this.displayAddress8Bit.SelectedIndex)
            {
                case 0:
                    this.settings.addressDisplayMode = I2cAnalyzerSettings.AddressDisplayMode.Address8d;
                    break;
                case 1:
                    this.settings.addressDisplayMode = I2cAnalyzerSettings.AddressDisplayMode.Address8;
                    break;
                case 2:
                    this.settings.addressDisplayMode = I2cAnalyzerSettings.AddressDisplayMode.Address7;
                    break;
                default:
                    throw new Exception();
            }
        }

        /// <summary>
        /// Reverse of UpdateSettingsFromComboBoxes. A settings value not listed here leaves the
        /// combo box selection as it is.
        /// </summary>
        private void UpdateComboBoxesFromSettings()
        {
            //address base
            switch (this.settings.displayBase)
            {
                case DisplayBase.Octal:
                    this.displayBaseComboBox.SelectedIndex = 0;
                    break;

                case DisplayBase.Decimal:
                    this.displayBaseComboBox.SelectedIndex = 1;
                    break;

                case DisplayBase.ASCII:
                    this.displayBaseComboBox.SelectedIndex = 2;
                    break;

                case DisplayBase.Hexadecimal:
                    this.displayBaseComboBox.SelectedIndex = 3;
                    break;
            }

            //address display mode        
            switch (this.settings.addressDisplayMode)
            {
                case I2cAnalyzerSettings.AddressDisplayMode.Address8d:
                    this.displayAddress8Bit.SelectedIndex = 0;
                    break;

                case I2cAnalyzerSettings.AddressDisplayMode.Address8:
                    this.displayAddress8Bit.SelectedIndex = 1;
                    break;

                case I2cAnalyzerSettings.AddressDisplayMode.Address7:
                    this.displayAddress8Bit.SelectedIndex = 2;
                    break;
            }
        }

        private void UpdateVisuals()
        {
        }

        /// <summary>
        /// Adds eight empty items to each box; their text and enabled state are set later by
        /// UpdateSignalComboBoxes.
        /// </summary>
        private void InitSignalComboBoxes()
        {
            //SDA
            this.sdaComboBox.Items.Clear();
            for (int i = 0; i < 8; i++)
            {
                ComboBoxItem item = new ComboBoxItem();
                this.sdaComboBox.Items.Add(item);
            }

            //SCL
            this.sclComboBox.Items.Clear();
            for (int i = 0; i < 8; i++)
            {
                ComboBoxItem item = new ComboBoxItem();
                this.sclComboBox.Items.Add(item);
            }
        }

        /// <summary>
        /// Items for signals used for drawing are disabled and get a suffix. For example, index 2
        /// becomes "(3) " plus its name, because labels are one-based. This only checks drawing
        /// use, so SDA and SCL may still point at the same signal until Save checks them.
        /// </summary>
        private void UpdateSignalComboBoxes()
        {

            //SDA
            for (int i = 0; i < 8; i++)
            {
                bool signalIsAvalible = IsSignalAvalible(i);
                int humanReadableSignalNumber = i + 1;
                ComboBoxItem item = (ComboBoxItem)this.sdaComboBox.Items[i];
                item.IsEnabled = signalIsAvalible;
                if (signalIsAvalible == true)
                {
                    item.Content = "(" + humanReadableSignalNumber + ") " + this.signalNames[i];
                }
                else
                {
                    item.Content = "(" + humanReadableSignalNumber + ") " + this.signalNames[i] + " (in use by other analyzer inputs)";
                }
            }
            // Setting the index only when it differs keeps a SelectionChanged call from writing
            // the same value back.
            if (this.sdaComboBox.SelectedIndex != this.settings.sda)
                this.sdaComboBox.SelectedIndex = this.settings.sda;

            //SCL
            for (int i = 0; i < 8; i++)
            {
                bool signalIsAvalible = IsSignalAvalible(i);
                int humanReadableSignalNumber = i + 1;
                ComboBoxItem item = (ComboBoxItem)this.sclComboBox.Items[i];
                item.IsEnabled = signalIsAvalible;
                if (signalIsAvalible == true)
                {
                    item.Content = "(" + humanReadableSignalNumber + ") " + this.signalNames[i];
                }
                else
                {
                    item.Content = "(" + humanReadableSignalNumber + ") " + this.signalNames[i] + " (in use by other analyzer inputs)";
                }
            }
            if (this.sclComboBox.SelectedIndex != this.settings.scl)
                this.sclComboBox.SelectedIndex = this.settings.scl;
        }

        /// <summary>
        /// The dialog is owned by the caller's window, because during construction this window has
        /// not been shown yet.
        /// </summary>
        private void NotEnoughSignals()
        {
            string message = "We're sorry, but there aren’t enough unused input signals left to assign to this analyzer.  Try turning off other analyzers to free up some signals.";
            CustomMessageBox messageBox = new CustomMessageBox(message, this.useGlass);
            messageBox.Owner = this.owner;
            messageBox.ShowDialog();
            cantContinue = true;
        }

        /// <summary>
        /// Fixes SDA first, then SCL, each by taking the lowest free index that is not the other's
        /// signal. Example: signals 0 and 1 are used for drawing, sda is 0 and scl is 2. Indexes 0
        /// and 1 are in use and 2 is SCL, so sda becomes 3, and scl stays 2. After the first
        /// failure it returns, so SCL is not checked.
        /// </summary>
        private void ChangeSignalsIfNeeded()
        {
            if (NumberInArray(this.settings.sda, this.signalIndexesInUseForDrawing) == true)
            {
                //we need to change it to work
                bool success = false;
                for (int i = 0; i < 8; i++)
                {
                    if (this.IsSignalAvalibleForSda(i) == true)
                    {
                        this.settings.sda = i;
                        success = true;
                        break;
                    }
                }

                if (success == false)
                {
                    NotEnoughSignals();
                    return;
                }
            }

            if (NumberInArray(this.settings.scl, this.signalIndexesInUseForDrawing) == true)
            {
                //we need to change it to work
                bool success = false;
                for (int i = 0; i < 8; i++)
                {
                    if (IsSignalAvalibleForScl(i) == true)
                    {
                        this.settings.scl = i;
                        success = true;
                        break;
                    }
                }

                if (success == false)
                {
                    NotEnoughSignals();
                    return;
                }
            }
        }

        /// <summary>
        /// Used only for labelling and enabling combo box items. It ignores the SDA/SCL conflict
        /// that the two checks below also test.
        /// </summary>
        private bool IsSignalAvalible(int signalIndex)
        {
            //SDA and SCL

            if (NumberInArray(signalIndex, this.signalIndexesInUseForDrawing) == false)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True when the index is not used for drawing and is not the current SCL signal.
        /// </summary>
        private bool IsSignalAvalibleForSda(int signalIndex)
        {
            if (NumberInArray(signalIndex, this.signalIndexesInUseForDrawing) == true) return false;
            if (signalIndex == this.settings.scl) return false;

            return true;
        }

        /// <summary>
        /// The same test as the SDA check, with the roles of SDA and SCL swapped.
        /// </summary>
        private bool IsSignalAvalibleForScl(int signalIndex)
        {
            if (NumberInArray(signalIndex, this.signalIndexesInUseForDrawing) == true) return false;
            if (signalIndex == this.settings.sda) return false;

            return true;
        }

        /// <summary>
        /// Linear search. An empty array returns false, so every signal counts as free.
        /// </summary>
        private bool NumberInArray(int number, int[] array)
        {
            foreach (int i in array)
                if (i == number)
                    return true;

            return false;
        }

        /// <summary>
        /// Closes the window without setting wasSuccessful. Signal choices already written to the
        /// settings object by the SelectionChanged handlers stay there.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Base and address mode are copied to the settings before the signal checks. A failed
            // check returns without closing, and those copied values stay in the settings.
            this.UpdateSettingsFromComboBoxes();

            // Fails if SDA is on a signal used for drawing or shares its signal with SCL. The
            // dialog stays open so the user can pick again.
            if (IsSignalAvalibleForSda(this.settings.sda) == false)
            {
                string message = "Oops, please make sure SDA gets its own signal.";
                CustomMessageBox messageBox = new CustomMessageBox(message, this.useGlass);
                messageBox.Owner = this;
                messageBox.ShowDialog();
                return;
            }

            if (IsSignalAvalibleForScl(this.settings.scl) == false)
            {
                string message = "Oops, please make sure SCL gets its own signal.";
                CustomMessageBox messageBox = new CustomMessageBox(message, this.useGlass);
                messageBox.Owner = this;
                messageBox.ShowDialog();
                return;
            }

            this.wasSuccessful = true;
            this.Close();
        }

        #region Glass
        /// <summary>
        /// If glass is not available, neither branch runs and bg keeps the visibility set in the
        /// XAML.
        /// </summary>
        private void InitGlass()
        {
            bool glassIsAvailible = GlassHelper.GlassAvailible();
            if (glassIsAvailible == true)
            {
                if (this.useGlass == true)
                {
                    bg.Visibility = Visibility.Collapsed;
                    GlassHelper.EnableGlass(this);
                }
                else
                {
                    bg.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Unlike InitGlass, this does not check GlassAvailible and turns glass off when useGlass
        /// is false.
        /// </summary>
        private void UpdateGlass()
        {
            if (this.useGlass == true)
            {
                bg.Visibility = Visibility.Collapsed;
                GlassHelper.EnableGlass(this);
            }
            else
            {
                bg.Visibility = Visibility.Visible;
                GlassHelper.DisableGlass(this);
            }
        }
        #endregion
    }
}

/*
 * A dialog for editing a UNIOAnalyzerSettings object. It sets which of eight input signals carries
 * the analyzer's SCIO line, and the base used to display decoded values. The constructor requires
 * exactly eight signal names. If the stored SCIO signal is already used for drawing by other
 * analyzers, it moves it to the first free signal, or shows a message and sets CantContinue. The
 * combo boxes are built and loaded from the settings once the native window exists. Save writes
 * both choices back and sets WasSuccessful.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

using System.Diagnostics;

using AcquisitionEngine;

namespace Logic
{
    /// <summary>
    /// Interaction logic for UNIOAnalyzerEditWindow.xaml
    /// </summary>
    public partial class UNIOAnalyzerEditWindow : Window
    {
        /// <summary>
        /// True only after Save has copied the combo box values into the settings; Cancel or
        /// closing the window leaves it false.
        /// </summary>
        public bool WasSuccessful { get { return wasSuccessful; } }

        bool wasSuccessful = false;

        /// <summary>
        /// Set during construction by NotEnoughSignals when no free signal exists, so callers can
        /// check it before showing the dialog.
        /// </summary>
        public bool CantContinue { get { return cantContinue; } }

        bool cantContinue = false;

        Window owner;
        bool useGlass;

        UNIOAnalyzerSettings settings;

        string[] signalNames;

        /// <summary>
        /// Indexes 0–7 of signals used by other analyzer inputs; these are shown disabled and
        /// skipped when a replacement SCIO signal is picked.
        /// </summary>
        int[] signalIndexesInUseForDrawing;

        bool inSimulationMode;

        public UNIOAnalyzerEditWindow(Window _owner, bool _useGlass, UNIOAnalyzerSettings _settings, string[] _signalNames, int[] _signalIndexesInUseForDrawing, bool _inSimulationMode)
        {
            owner = _owner;
            this.Owner = owner;

            useGlass = _useGlass;

            settings = _settings;

            signalNames = _signalNames;

            signalIndexesInUseForDrawing = _signalIndexesInUseForDrawing;

            inSimulationMode = _inSimulationMode;

            // The combo box code indexes signalNames 0 to 7 directly, so any other length is
            // rejected here with a bare exception.
            if (signalNames.Length != 8)
            {
                throw new Exception();
            }

            // Runs before InitializeComponent, so it works only on the settings and may show the
            // message box before this window's controls exist.
            ChangeSignalsIfNeeded();

            // Control setup waits for SourceInitialized, which WPF raises once the window's native
            // handle exists, so it runs when the window is first shown.
            SourceInitialized += new EventHandler(UNIOAnalyzerEditWindow_SourceInitialized);

            InitializeComponent();
        }

        void UNIOAnalyzerEditWindow_SourceInitialized(object sender, EventArgs e)
        {
            InitGlass();

            InitSignalComboBoxes();

            UpdateSignalComboBoxes();

            UpdateComboBoxesFromSettings();

            if (inSimulationMode == true)
            {
                simulationNotificationTextBlock.Visibility = Visibility.Visible;
            }
            else
            {
                simulationNotificationTextBlock.Visibility = Visibility.Hidden;
            }

            // Subscribed only after the initial selection is loaded, so setup does not trigger the
            // handler.
            scioComboBox.SelectionChanged += new SelectionChangedEventHandler(scioComboBox_SelectionChanged);
       
        }

        void scioComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Stored at once so UpdateSignalComboBoxes compares against the new index; this writes
            // to the shared settings object even if the dialog is later cancelled.
            settings.scio = scioComboBox.SelectedIndex;

            UpdateSignalComboBoxes();
        }

        void UpdateSettingsFromComboBoxes()
        {
            // SelectedIndex maps straight to a signal index because InitSignalComboBoxes adds
            // exactly eight items in signal order.
            settings.scio = scioComboBox.SelectedIndex;

            // The item order in displayBaseComboBox must match these cases: 0 hex, 1 decimal, 2
            // octal, 3 ASCII. Any other index, including -1 for no selection, throws.
            switch(displayBaseComboBox.SelectedIndex)
            {
                case 0:
                    settings.displayBase = DisplayBase.Hexadecimal;
                    break;

                case 1:
                    settings.displayBase =  DisplayBase.Decimal;
                    break;

                case 2:
                    settings.displayBase = DisplayBase.Octal;
                    break;

                case 3:
                    settings.displayBase = DisplayBase.ASCII;
                    break;

                default:
                    throw new Exception();
            }
        }

        void UpdateComboBoxesFromSettings()
        {
            scioComboBox.SelectedIndex = settings.scio;

            // Inverse of the mapping in UpdateSettingsFromComboBoxes; a value outside these four
            // leaves the current selection unchanged.
            switch (settings.displayBase)
            {
                case DisplayBase.Hexadecimal:
                    displayBaseComboBox.SelectedIndex = 0;
                    break;

                case DisplayBase.Decimal:
                    displayBaseComboBox.SelectedIndex = 1;
                    break;

                case DisplayBase.Octal:
                    displayBaseComboBox.SelectedIndex = 2;
                    break;

                case DisplayBase.ASCII:
                    displayBaseComboBox.SelectedIndex = 3;
                    break;
            }
        }

        void InitSignalComboBoxes()
        {
            // Replaces any existing items with eight empty ones whose text is filled in by
            // UpdateSignalComboBoxes.
            scioComboBox.Items.Clear();

            for (int index = 0; index < 8; index++)
            {
                ComboBoxItem item = new ComboBoxItem();

                scioComboBox.Items.Add(item);
            }
        }

        void UpdateSignalComboBoxes()
        {
            for (int index = 0; index < 8; index++)
            {
                bool signalAvailable = IsSignalAvailable(index);

                // Labels are one-based, so index 2 named X is shown as "(3) X".
                int number = index + 1;

                ComboBoxItem item = (ComboBoxItem)scioComboBox.Items[index];

                item.IsEnabled = signalAvailable;

                if (signalAvailable == true)
                {
                    item.Content = "(" + number + ") " + signalNames[index];
                }
                else
                {
                    item.Content = "(" + number + ") " + signalNames[index] + " (in use by other analyzer inputs)";
                }
            }

            // Reselects the stored signal if the selection differs; setting SelectedIndex raises
            // SelectionChanged, which writes the same value back.
            if (scioComboBox.SelectedIndex != settings.scio)
            {
                scioComboBox.SelectedIndex = settings.scio;
            }
        }

        void NotEnoughSignals()
        {
            string message = "We're sorry, but there aren’t enough unused input signals left to assign to this analyzer.  Try turning off other analyzers to free up some signals.";
            
            CustomMessageBox box = new CustomMessageBox(message, useGlass);
            box.Owner = owner;
            box.ShowDialog();

            cantContinue = true;
        }

        void ChangeSignalsIfNeeded()
        {
            bool changedSignalsHere = false;

            // The signal is moved only when the stored one collides with another analyzer; for
            // example, with {0, 1} in use and scio 0, the loop picks 2.
            if (NumberInArray(settings.scio, signalIndexesInUseForDrawing) == true)
            {
                for (int index = 0; index < 8; index++)
                {
                    if (IsSignalAvailableForSCIO(index) == true)
                    {
                        settings.scio = index;
                        changedSignalsHere = true;

                        break;
                    }
                }

                if (changedSignalsHere == false)
                {
                    // Reached only when all eight indexes are in use; scio then keeps its
                    // colliding value.
                    NotEnoughSignals();
                }
            }
        }

        bool IsSignalAvailable(int signalIndex)
        {
            return !NumberInArray(signalIndex, signalIndexesInUseForDrawing);
        }

        bool IsSignalAvailableForSCIO(int signalIndex)
        {
            if(NumberInArray(signalIndex, signalIndexesInUseForDrawing) == true)
            {
                return false;
            }

            return true;
        }

        bool NumberInArray(int number, int[] array)
        {
            // Linear scan; an empty array means every signal is available.
            foreach(int n in array)
            {
                if(n == number)
                {
                    return true;
                }
            }

            return false;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateSettingsFromComboBoxes();

            wasSuccessful = true;

            this.Close();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Hands the link's address to Process.Start and marks the event handled, so the
            // Hyperlink does not navigate itself.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        void InitGlass()
        {
            // When glass is unavailable neither branch runs, so bg keeps the visibility set in
            // XAML.
            bool glassAvailible = GlassHelper.GlassAvailible();

            if (glassAvailible == true)
            {
                if (useGlass == true)
                {
                    this.bg.Visibility = Visibility.Collapsed;

                    GlassHelper.EnableGlass(this);
                }
                else
                {
                    this.bg.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Unlike InitGlass, this does not check GlassAvailible, and it calls DisableGlass when
        /// glass is off.
        /// </summary>
        void UpdateGlass()
        {
            if (useGlass == true)
            {
                this.bg.Visibility = Visibility.Collapsed;

                GlassHelper.EnableGlass(this);
            }
            else
            {
                this.bg.Visibility = Visibility.Visible;

                GlassHelper.DisableGlass(this);
            }
        }
    }
}

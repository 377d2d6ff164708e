/*
 * Dialog that lets the user choose which of eight input signals carries 1-Wire and which number
 * base values display in, writing both into the settings object it was given. The constructor
 * first moves settings.oneWire off any signal other analyzers already use, and sets CantContinue
 * if none is free. When the window handle exists, it builds the eight signal items, disables taken
 * ones and loads the current selections. The signal choice is stored as soon as it changes, but
 * the display base only on Save. After the dialog closes, callers read WasSuccessful to tell Save
 * from Cancel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Logic;

namespace Logic
{
    public partial class OneWireAnalyzerEditWindow : Window
    {
        /// <summary>
        /// Becomes true only when Save passes the signal check; Cancel or closing the window leaves
        /// it false.
        /// </summary>
        bool wasSuccessful = false;
        public bool WasSuccessful
        {
            get { return wasSuccessful; }
        }

        /// <summary>
        /// Set by NotEnoughSignals when the constructor finds no signal unused by other analyzers.
        /// </summary>
        bool cantContinue = false;
        public bool CantContinue
        {
            get { return cantContinue; }
        }

        Window owner;
        bool useGlass;
        OneWireAnalyzerSettings settings;
        string[] signalNames;
        /// <summary>
        /// Signal indexes 0–7 taken by other analyzers; any signal listed here cannot be chosen for
        /// 1-Wire.
        /// </summary>
        int[] signalIndexesInUseForDrawing;
        bool inSimulationMode;

        public OneWireAnalyzerEditWindow( Window _owner, bool _useGlass, OneWireAnalyzerSettings _settings, string[] _signalNames, int[] _signalIndexesInUseForDrawing, bool _inSimulationMode )
        {
            this.owner = _owner;
            this.Owner = this.owner;
            this.useGlass = _useGlass;
            this.settings = _settings;
            this.signalNames = _signalNames;
            this.signalIndexesInUseForDrawing = _signalIndexesInUseForDrawing;
            this.inSimulationMode = _inSimulationMode;

            // Every loop below assumes exactly eight signals, indexes 0 to 7.
            if( this.signalNames.Length != 8 )
                throw new Exception();

            // Runs before InitializeComponent, so it changes only settings; its possible message
            // box is owned by the caller's window.
            this.ChangeSignalsIfNeeded();

            this.InitializeComponent();
            this.SourceInitialized += new EventHandler( OneWireAnalyzerEditWindow_SourceInitialized );
        }

        /// <summary>
        /// The combo box items must be created before UpdateSignalComboBoxes casts and fills them,
        /// and they need their content before the selection is restored.
        /// </summary>
        void OneWireAnalyzerEditWindow_SourceInitialized( object sender, EventArgs e )
        {
            this.wasSuccessful = false;
            this.InitGlass();

            this.InitSignalComboBoxes();

            this.UpdateSignalComboBoxes();
            this.UpdateComboBoxesFromSettings();
            this.UpdateVisuals();

            if( this.inSimulationMode == true )
            {
                this.simulationNotificationTextBlock.Visibility = Visibility.Visible;
            }
            else
            {
                this.simulationNotificationTextBlock.Visibility = Visibility.Collapsed;
            }
        }

        private void oneWireComboBox_SelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            // Also fires when UpdateSignalComboBoxes sets SelectedIndex from code, which writes
            // back the same value.
            this.settings.oneWire = this.oneWireComboBox.SelectedIndex;
        }

        void UpdateSettingsFromComboBoxes()
        {
            // Index order must stay in step with the reverse mapping in
            // UpdateComboBoxesFromSettings; for example, index 1 maps to Hexadecimal. With no
            // selection the index is -1, which throws.
            switch( this.displayBaseComboBox.SelectedIndex )
            {
            case 0: this.settings.displayBase = DisplayBase.Octal; break;
            case 1: this.settings.displayBase = DisplayBase.Hexadecimal; break;
            case 2: this.settings.displayBase = DisplayBase.Signed; break;
            case 3: this.settings.displayBase = DisplayBase.Unsigned; break;
            default: throw new Exception();
            }
        }

        void UpdateComboBoxesFromSettings()
        {
            // A DisplayBase value not listed here leaves the current selection unchanged.
            switch( settings.displayBase )
            {
                case DisplayBase.Octal: this.displayBaseComboBox.SelectedIndex = 0; break;
                case DisplayBase.Hexadecimal: this.displayBaseComboBox.SelectedIndex = 1; break;
                case DisplayBase.Signed: this.displayBaseComboBox.SelectedIndex = 2; break;
                case DisplayBase.Unsigned: this.displayBaseComboBox.SelectedIndex = 3; break;
            }
        }

        void UpdateVisuals()
        {
        }

        /// <summary>
        /// The items start empty; UpdateSignalComboBoxes gives them their labels and enabled state.
        /// </summary>
        void InitSignalComboBoxes()
        {
            this.oneWireComboBox.Items.Clear();
            for( int i = 0; i < 8; ++i )
            {
                var comboItem = new ComboBoxItem();

                this.oneWireComboBox.Items.Add( comboItem );
            }
        }

        void UpdateSignalComboBoxes()
        {
            for( int i = 0; i < 8; ++i )
            {
                // Example: if index 2 is in use, item three reads "(3) " plus its name plus the
                // in-use note, and it cannot be picked.
                bool avalible = this.IsSignalAvalible( i );
                int number = i + 1;

                var comboItem = (ComboBoxItem)this.oneWireComboBox.Items[ i ];
                comboItem.IsEnabled = avalible;

                if( avalible == true )
                {
                    comboItem.Content = "(" + number + ") " +  this.signalNames[ i ];
                }
                else
                {
                    comboItem.Content = "(" + number + ") " + signalNames[i] + " (in use by other analyzer inputs)";
                }
            }

            // Assigning only when the values differ avoids raising SelectionChanged without need.
            if( this.oneWireComboBox.SelectedIndex != this.settings.oneWire )
            {
                this.oneWireComboBox.SelectedIndex = this.settings.oneWire;
            }
        }

        void NotEnoughSignals()
        {
            string message = "We're sorry, but there aren’t enough unused input signals left to assign to this analyzer.  Try turning off other analyzers to free up some signals.";
            CustomMessageBox box = new CustomMessageBox( message, this.useGlass );
            box.Owner = this.owner;
            box.ShowDialog();

            this.cantContinue = true;
        }

        void ChangeSignalsIfNeeded()
        {
            // The signal changes only when it collides, and the lowest free index wins; for
            // example, with {0, 1} in use and oneWire 0, it becomes 2.
            if( this.NumberInArray( this.settings.oneWire, this.signalIndexesInUseForDrawing ) == true )
            {
                bool found = false;
                for( int i=0; i<8; ++i )
                {
                    if( this.IsSignalAvalibleForOneWire( i ) == true )
                    {
                        this.settings.oneWire = i;
                        found = true;
                        break;
                    }
                }

                if( found == false )
                {
                    // settings.oneWire stays on the taken signal, so Save will later refuse it.
                    this.NotEnoughSignals();
                }
            }
        }

        bool IsSignalAvalible( int signalIndex )
        {
            return !NumberInArray( signalIndex, this.signalIndexesInUseForDrawing );
        }

        /// <summary>
        /// Gives the same answer as IsSignalAvalible: a signal is usable for 1-Wire only if no
        /// other analyzer uses it.
        /// </summary>
        bool IsSignalAvalibleForOneWire( int signalIndex )
        {
            if( NumberInArray( signalIndex, this.signalIndexesInUseForDrawing ) == true )
                return false;

           return true;
        }

        /// <summary>
        /// Linear scan that returns true at the first match; an empty array gives false.
        /// </summary>
        bool NumberInArray( int number, int[] array )
        {
            foreach( var temp in array )
            {
                if( temp == number )
                    return true;
            }

            return false;
        }

        private void CancelButton_Click( object sender, RoutedEventArgs e )
        {
            this.Close();
        }

        private void SaveButton_Click( object sender, RoutedEventArgs e )
        {
            this.UpdateSettingsFromComboBoxes();

            // Needed because the signal can still be a taken one when the constructor found
            // nothing free; the dialog then stays open.
            if( this.IsSignalAvalibleForOneWire( this.settings.oneWire ) == false )
            {
                string message = "Oops, please make sure 1-Wire gets its own signal.";
                CustomMessageBox box = new CustomMessageBox( message, useGlass );
                box.Owner = this;
                box.ShowDialog();
                return;
            }

            this.wasSuccessful = true;
            this.Close();
        }

        #region Glass
        /// <summary>
        /// Glass is turned on only when the system supports it and useGlass is set; when it is
        /// unsupported, bg keeps its declared visibility.
        /// </summary>
        void InitGlass()
        {
            bool isGlassAvailible = GlassHelper.GlassAvailible();
            if( isGlassAvailible == true )
            {
                if( this.useGlass == true )
                {
                    this.bg.Visibility = Visibility.Hidden;
                    GlassHelper.EnableGlass( this );
                }
                else
                {
                    this.bg.Visibility = Visibility.Visible;
                }
            }

           
        }

        /// <summary>
        /// Unlike InitGlass, this skips the availability check and also turns glass off when
        /// useGlass is false.
        /// </summary>
        void UpdateGlass()
        {
            if( this.useGlass == true )
            {
                this.bg.Visibility = Visibility.Hidden;
                GlassHelper.EnableGlass( this );
            }
            else
            {
                this.bg.Visibility = Visibility.Visible;
                GlassHelper.DisableGlass( this );
            }
        }
        #endregion

    }
}

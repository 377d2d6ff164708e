/*
 * Preferences dialog that loads four session settings into check boxes and writes them back,
 * saving the session, on OK. It also applies the glass setting to itself.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Logic
{
    public partial class Preferences : Window
    {
        public Preferences( Session _session, Window owner)
        {
            this.Owner = owner;
            this.session = _session;

            // Subscribed before InitializeComponent. The handler runs once the native window
            // exists, after the named controls have been created.
            this.SourceInitialized += new EventHandler( Preferences_SourceInitialized );

            InitializeComponent();
        }

        void Preferences_SourceInitialized( object sender, EventArgs e )
        {
            //
            // Glass
            //
            if( !GlassHelper.GlassAvailible() )
                glassStyleGroupBox.Visibility = Visibility.Collapsed;

            // update controls
            useGlassCheckBox.IsChecked = session.logicSettings.useGlass;
            // The check boxes start from the saved values, so pressing OK with no changes saves
            // the same settings.
            checkForUpdatesCheckBox.IsChecked = session.logicSettings.checkForUpdates;
            promptToChangeAnalyzerNamesCheckBox.IsChecked = session.logicSettings.promptToChangeAnalyzerNames;
            copyScreenshotsToClipboardCheckBox.IsChecked = session.logicSettings.copyScreenshotsToClipboard;

            InitGlass();
        }

        private void okButton_Click( object sender, RoutedEventArgs e )
        {
            // IsChecked.Value assumes no check box is left in the indeterminate state, which would
            // throw.
            session.logicSettings.useGlass = useGlassCheckBox.IsChecked.Value;
            session.logicSettings.checkForUpdates = checkForUpdatesCheckBox.IsChecked.Value;
            session.logicSettings.promptToChangeAnalyzerNames = promptToChangeAnalyzerNamesCheckBox.IsChecked.Value;
            session.logicSettings.copyScreenshotsToClipboard = copyScreenshotsToClipboardCheckBox.IsChecked.Value;

            session.Save();

            Close();
        }

        /// <summary>
        /// Closes without saving, so edits in the check boxes are dropped.
        /// </summary>
        private void cancelButton_Click( object sender, RoutedEventArgs e )
        {
            Close();
        }

        /// <summary>
        /// Does nothing where glass is unavailable. Otherwise it hides bg when glass is on and
        /// shows it when glass is off.
        /// </summary>
        private void InitGlass()
        {
            bool glassAvailible = GlassHelper.GlassAvailible();

            if( glassAvailible )
            {
                if( session.logicSettings.useGlass )
                {
                    this.bg.Visibility = Visibility.Collapsed;
                    GlassHelper.EnableGlass( this );
                }
                else
                    this.bg.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Unlike InitGlass, this also turns glass off on the window when the setting is off, and
        /// it does not check availability.
        /// </summary>
        private void UpdateGlass()
        {
            if( session.logicSettings.useGlass )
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

        #region vars
        private Session session;
        #endregion
    }
}

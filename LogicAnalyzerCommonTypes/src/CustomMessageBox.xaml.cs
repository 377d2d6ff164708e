/*
 * A WPF window that shows a caller-supplied message, with an optional glass effect, an optional
 * fixed size and an optional "don't show again" checkbox. The constructors only store these
 * settings and hook SourceInitialized. The settings are applied when the window handle is created
 * on showing, so ShowDontShowAgainCheckBox must be set before that. The OK button closes the
 * window, and DontShowAgain reports the checkbox state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;


namespace Logic
{
    /// <summary>
    /// Interaction logic for CustomMessageBox.xaml
    /// </summary>
    public partial class CustomMessageBox : Window
    {
        private string displayText;
        private bool useGlass;
        private bool showDontShowAgainCheckBox = false;

        /// <summary>
        /// Reads and writes the checkbox itself, with no backing field.
        /// </summary>
        public bool DontShowAgain
        {
            get
            {
                return (bool)this.dontShowAgainCheckBox.IsChecked;
            }
            set
            {
                this.dontShowAgainCheckBox.IsChecked = value;
            }
        }

        public bool ShowDontShowAgainCheckBox
        {
            get { return showDontShowAgainCheckBox; }
            set { showDontShowAgainCheckBox = value; }
        }

        /// <summary>
        /// The value -1 means no custom size. Only the five-argument constructor replaces it, and
        /// it always sets width and height together.
        /// </summary>
        private int width = -1;
        private int height = -1;

        public CustomMessageBox(string _displayText, bool _useGlass)
        {
            this.displayText = _displayText;
            this.useGlass = _useGlass;
            // The handler runs when the window handle is created on showing. By then
            // InitializeComponent has built the named controls it uses.
            this.SourceInitialized += CustomMessageBox_SourceInitialized;
            InitializeComponent();
        }

        public CustomMessageBox(string _displayText, bool _useGlass, Window owner)
        {
            this.displayText = _displayText;
            this.useGlass = _useGlass;
            this.Owner = owner;
            this.SourceInitialized += CustomMessageBox_SourceInitialized;
            InitializeComponent();
        }

        public CustomMessageBox(string _displayText, bool _useGlass, Window owner, int _width, int _height)
        {
            this.displayText = _displayText;
            this.useGlass = _useGlass;
            this.Owner = owner;
            this.width = _width;
            this.height = _height;
            this.SourceInitialized += CustomMessageBox_SourceInitialized;
            InitializeComponent();
        }

        private void CustomMessageBox_SourceInitialized(object sender, EventArgs e)
        {
            this.InitGlass();
            this.text.Text = this.displayText;

            // Only width is tested because both values are assigned as a pair. For example, 400
            // and 200 give a 400x200 window, while the default -1 keeps the XAML size.
            if (width != -1)
            {
                this.Width = width;
                this.Height = height;
            }

            // Set ShowDontShowAgainCheckBox before showing; changing it after SourceInitialized has
            // no effect on the checkbox.
            if (showDontShowAgainCheckBox)
            {
                this.dontShowAgainCheckBox.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Glass is enabled only when GlassHelper reports it available and the caller asked for it.
        /// Otherwise the window is left unchanged.
        /// </summary>
        private void InitGlass()
        {
            bool showGlass = GlassHelper.GlassAvailible();

            if (showGlass && useGlass)
                GlassHelper.EnableGlass(this);
        }

        /// <summary>
        /// Unlike InitGlass, this skips the availability check and also disables glass when
        /// useGlass is false.
        /// </summary>
        private void UpdateGlass()
        {
            if (useGlass)
                GlassHelper.EnableGlass(this);
            else
                GlassHelper.DisableGlass(this);
        }
    }
}

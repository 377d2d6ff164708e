/*
 * Marker control whose border left-press handler raises a parameterless OnClicked event, so
 * listeners get no position or button details.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Logic
{
    public partial class TimeMarkerUserControl : UserControl
    {
        public delegate void OnClickedDelegate();
        public event OnClickedDelegate OnClicked;

        public TimeMarkerUserControl()
        {
            InitializeComponent();
        }

        private void border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (OnClicked != null)
                OnClicked();
        }
    }
}

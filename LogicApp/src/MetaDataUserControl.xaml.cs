/*
 * User control with no code of its own; its content comes from its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Logic
{
    public partial class MetaDataUserControl : UserControl
    {
        public MetaDataUserControl()
        {
            InitializeComponent();
        }
    }
}

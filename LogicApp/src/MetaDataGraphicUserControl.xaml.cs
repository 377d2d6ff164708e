/*
 * Code-behind that only loads the control's markup and adds no behaviour of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Logic
{
    public partial class MetaDataGraphicUserControl : UserControl
    {
        public MetaDataGraphicUserControl()
        {
            InitializeComponent();
        }
    }
}

using System.Windows.Controls;

namespace Logic
{
    public partial class TimingMarkUserControl : UserControl
    {
        /// <summary>
        /// One label of the time ruler. GraphUserControl centres it on its mark by half its Width,
        /// so the Width set in XAML must stay.
        /// </summary>
        public TimingMarkUserControl()
        {
            InitializeComponent();
        }
    }
}

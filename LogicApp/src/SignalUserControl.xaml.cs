/*
 * Code-behind for one signal row. Its number, name and colour are dependency properties, and four
 * combo boxes hold the condition for four trigger bits. The TriggerBit properties map each combo's
 * selected index to a BitState and back: index 0 is High, 1 is DontCare and 2 is Low. Each combo's
 * selection handler raises TriggerChanged without saying which bit changed. The name box's handler
 * updates SignalName and raises SignalNameChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Logic
{
    public partial class SignalUserControl : UserControl
    {
        public delegate void TriggerChangedDelegate();
        public event TriggerChangedDelegate TriggerChanged;

        public delegate void SignalNameChangedDelegate();
        public event SignalNameChangedDelegate SignalNameChanged;

        /// <summary>
        /// These properties are registered without metadata, so each defaults to null and runs no
        /// change callback here.
        /// </summary>
        public static readonly DependencyProperty NumberProperty = DependencyProperty.Register("Number", typeof(string), typeof(SignalUserControl));
        public static readonly DependencyProperty SignalNameProperty = DependencyProperty.Register("SignalName", typeof(string), typeof(SignalUserControl));
        public static readonly DependencyProperty SignalColorProperty = DependencyProperty.Register("SignalColor", typeof(string), typeof(SignalUserControl));

        public string Number { get { return (string)GetValue(NumberProperty); } set { SetValue(NumberProperty, value); } }
        public string SignalName { get { return (string)GetValue(SignalNameProperty); } set { SetValue(SignalNameProperty, value); } }
        public string SignalColor { get { return (string)GetValue(SignalColorProperty); } set { SetValue(SignalColorProperty, value); } }

        /// <summary>
        /// The numbering is offset by one: TriggerBit0 reads trigger1ComboBox, so bit n uses combo
        /// n+1.
        /// </summary>
        public BitState TriggerBit0 { get { return GetBitStateFromCombo(ref trigger1ComboBox); } set { SetComboFromBitState(ref trigger1ComboBox, value); } }
        public BitState TriggerBit1 { get { return GetBitStateFromCombo(ref trigger2ComboBox); } set { SetComboFromBitState(ref trigger2ComboBox, value); } }
        public BitState TriggerBit2 { get { return GetBitStateFromCombo(ref trigger3ComboBox); } set { SetComboFromBitState(ref trigger3ComboBox, value); } }
        public BitState TriggerBit3 { get { return GetBitStateFromCombo(ref trigger4ComboBox); } set { SetComboFromBitState(ref trigger4ComboBox, value); } }

        public SignalUserControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The four handlers are identical. A listener must reread all four TriggerBit properties
        /// to learn the new condition.
        /// </summary>
        private void trigger1ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TriggerChanged != null)
                TriggerChanged();
        }

        private void trigger2ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TriggerChanged != null)
                TriggerChanged();
        }

        private void trigger3ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TriggerChanged != null)
                TriggerChanged();
        }

        private void trigger4ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TriggerChanged != null)
                TriggerChanged();
        }

        BitState GetBitStateFromCombo(ref ComboBox box)
        {
            // Any index outside 0 to 2 throws, including -1 for no selection. Reading a TriggerBit
            // before its combo has a selection therefore fails.
            switch (box.SelectedIndex)
            {
                case 0:
                    return BitState.High;
                case 1:
                    return BitState.DontCare;
                case 2:
                    return BitState.Low;
                default:
                    throw new Exception();
            }
        }

        /// <summary>
        /// A state other than High, DontCare or Low leaves the selection unchanged.
        /// </summary>
        void SetComboFromBitState(ref ComboBox box, BitState state)
        {
            switch (state)
            {
                case BitState.High:
                    box.SelectedIndex = 0;
                    break;
                case BitState.DontCare:
                    box.SelectedIndex = 1;
                    break;
                case BitState.Low:
                    box.SelectedIndex = 2;
                    break;
            }
        }

        private void nameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Marking the event handled keeps the text change from bubbling to parent elements.
            // SignalName is set before the event is raised, so handlers read the new name.
            e.Handled = true;
            SignalName = nameTextBox.Text;
            if (SignalNameChanged != null)
                SignalNameChanged();
        }
    }
}

using System.Windows.Controls;

namespace Logic
{
    public partial class EditSignalNameUserControl : UserControl
    {
        /// <summary>
        /// The name the box holds when OK is pressed; it starts as the suggested name.
        /// </summary>
        public string NewName { get { return newNameTextBox.Text; } }

        /// <summary>
        /// One row of SuggestSignalNames: the analyzer's label for the signal, its current name,
        /// and a box holding the suggested name.
        /// </summary>
        public EditSignalNameUserControl(string signalLabel, string currentName, string suggestedName)
        {
            InitializeComponent();
            labelTextBlock.Text = signalLabel;
            currentNameTextBlock.Text = currentName;
            newNameTextBox.Text = suggestedName;
        }
    }
}

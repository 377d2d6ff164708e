/*
 * Dialog that lists a chosen set of signals, each with its current name beside a suggested one,
 * and lets the user edit them. The three arrays run in parallel: entry i of signalsToChange
 * indexes session.logicSettings.signalNames, and entry i of the label and suggestion arrays
 * belongs to that same signal. DifferencesExist returns true once any suggestion differs from its
 * stored name, and false when all match or the list is empty. OK writes each row's NewName back
 * and Cancel does not. Both store the inverse of the checkbox in promptToChangeAnalyzerNames and
 * save the session.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Logic
{
    public partial class SuggestSignalNames : Window
    {
        Session session;
        int[] signalsToChange;
        string[] signalLabels;
        string[] suggestedSignalNames;

        public SuggestSignalNames(Window owner, Session _session, int[] _signalsToChange, string[] _signalLabels, string[] _suggestedSignalNames)
        {
            Owner = owner;
            session = _session;
            signalsToChange = _signalsToChange;
            signalLabels = _signalLabels;
            suggestedSignalNames = _suggestedSignalNames;

            SourceInitialized += new EventHandler(SuggestSignalNames_SourceInitialized);

            InitializeComponent();
        }

        public bool DifferencesExist()
        {
            int numSignals = signalsToChange.Length;
            bool differencesExist = false;
            for (int i = 0; i < numSignals; i++)
            {
                // The string comparison is ordinal and case-sensitive, so a stored clk against a
                // suggested CLK counts as a difference.
                if (session.logicSettings.signalNames[signalsToChange[i]] != suggestedSignalNames[i])
                {
                    differencesExist = true;
                    break;
                }
            }
            return differencesExist;
        }

        void SuggestSignalNames_SourceInitialized(object sender, EventArgs e)
        {
            int numSignals = signalsToChange.Length;

            InitGlass();

            // Rows are added in array order, and okButton_Click relies on this when it maps child
            // i back to signal i.
            for (int i = 0; i < numSignals; i++)
            {
                stackPanel.Children.Add(new EditSignalNameUserControl(
                    signalLabels[i],
                    session.logicSettings.signalNames[signalsToChange[i]],
                    suggestedSignalNames[i]));
            }
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            int numSignals = signalsToChange.Length;
            for (int i = 0; i < numSignals; i++)
            {
                // The cast and the index assume the stack panel holds only these rows, in the
                // order they were added.
                session.logicSettings.signalNames[signalsToChange[i]] = ((EditSignalNameUserControl)(stackPanel.Children[i])).NewName;
            }
            // A checked box turns prompting off.
            session.logicSettings.promptToChangeAnalyzerNames = !promptToChangeAnalyzerNamesCheckBox.IsChecked.Value;
            session.Save();
            Close();
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            session.logicSettings.promptToChangeAnalyzerNames = !promptToChangeAnalyzerNamesCheckBox.IsChecked.Value;
            session.Save();
            Close();
        }

        void InitGlass()
        {
            // When glass is unavailable nothing changes here, so the background keeps the
            // visibility set in the markup.
            bool glassAvailible = GlassHelper.GlassAvailible();
            if (glassAvailible == true)
            {
                if (session.logicSettings.useGlass) //glass
                {
                    this.bg.Visibility = Visibility.Collapsed;
                    GlassHelper.EnableGlass(this);
                }
                else //classic view
                {
                    this.bg.Visibility = Visibility.Visible;
                }
            }
        }

        private void UpdateGlass()
        {
            if (session.logicSettings.useGlass) //glass
            {
                this.bg.Visibility = Visibility.Collapsed;
                GlassHelper.EnableGlass(this);
            }
            else //classic view
            {
                this.bg.Visibility = Visibility.Visible;
                GlassHelper.DisableGlass(this);
            }
        }
    }
}

/*
 * Debug output window whose WriteLine can be called from any thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Logic
{
    public partial class DebugWindow : Window
    {
        public DebugWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Called off the UI thread, this re-posts itself asynchronously through the dispatcher and
        /// returns before the text appears. The newline is added only on the UI-thread pass, so
        /// each line gets exactly one.
        /// </summary>
        public void WriteLine( string text )
        {
            // thread safe:
            if( this.CheckAccess() )
            {
                // "this" thread is OK
                text = text + Environment.NewLine; // add a new line
                textBox.Text = textBox.Text + text;
            }
            else
            {
                // use the dispatcher thread
                this.Dispatcher.BeginInvoke( System.Windows.Threading.DispatcherPriority.Normal, new WriteLineDelegate( WriteLine ), text );
            }
        }

        // thread safety:
        private delegate void WriteLineDelegate( string text );
    }
}

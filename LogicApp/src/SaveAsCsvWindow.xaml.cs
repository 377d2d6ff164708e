/*
 * Writes a capture's samples to a CSV file on a worker thread, which starts once the window is
 * initialized and shows its progress on the window's bar. The worker reaches the window only
 * through OnUpdate, OnClose and OnError, each of which reruns itself on the UI thread when called
 * from elsewhere. The Cancel button and closing the window set a shared volatile flag, which the
 * worker polls at its progress points. The worker then deletes the partial file and closes the
 * window.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Threading;

namespace Logic
{
    public partial class SaveAsCsvWindow : Window
    {
        public SaveAsCsvWindow( CompressedDataSource _data, string _filePath )
        {
            this.data = _data;
            this.filePath = _filePath;

            // Subscribed before InitializeComponent, since that call ends the window's
            // initialization and so raises Initialized, which starts the worker.
            this.Initialized += new EventHandler( SaveAsCsvWindow_Initialized );

            InitializeComponent();
        }

        /// <summary>
        /// The same range as SaveAsBinWindow: end minus begin samples from begin.
        /// </summary>
        public SaveAsCsvWindow( CompressedDataSource _data, string _filePath, int firstSample, int lastSample )
        {
            this.data = _data;
            this.filePath = _filePath;

            // With firstSample 100 and lastSample 150, samples 100 to 149 are written, 50 in all.
            this.useSpecialRangeOfSamples = true;
            this.firstSampleToUse = firstSample;
            this.lastSampleToUse = lastSample;

            this.Initialized += new EventHandler( SaveAsCsvWindow_Initialized );

            InitializeComponent();
        }

        private void SaveAsCsvWindow_Initialized( object sender, EventArgs e )
        {
            // run work thread
            workerThread = new Thread( new ThreadStart( WorkerThread ) );
            workerThread.Priority = System.Threading.ThreadPriority.Normal;
            workerThread.Start();
        }

        private void OnUpdate( double progress )
        {
            // thread safe:
            if( this.CheckAccess() )
            {
                // Maps the 0 to 1 fraction onto the bar's range: with Minimum 0, Maximum 100 and
                // progress 0.25, Value becomes 25.
                savingProgressBar.Value = ( savingProgressBar.Maximum - savingProgressBar.Minimum ) * progress + savingProgressBar.Minimum;
            }
            else
            {
                // Queued rather than invoked, so the worker goes on writing without waiting for
                // the UI thread.
                this.Dispatcher.BeginInvoke( System.Windows.Threading.DispatcherPriority.Normal, new OnUpdateDelegate( OnUpdate ), progress );
            }
        }

        private void OnClose()
        {
            // thread safe:
            if( this.CheckAccess() )
            {
                this.Close();
            }
            else
            {
                this.Dispatcher.BeginInvoke( System.Windows.Threading.DispatcherPriority.Normal, new OnCloseDelegate( OnClose ) );
            }
        }

        private void OnError( string message )
        {
            // thread safe:
            if( this.CheckAccess() )
            {
                CustomMessageBox box = new CustomMessageBox( "The file could not be saved: " + message, false );
                box.Owner = this;
                box.ShowDialog();
                // ShowDialog blocks until the message is dismissed, so the window closes only
                // afterwards.
                this.Close();
            }
            else
            {
                this.Dispatcher.BeginInvoke( System.Windows.Threading.DispatcherPriority.Normal, new OnErrorDelegate( OnError ), message );
            }
        }

        private void cancelButton_Click( object sender, RoutedEventArgs e )
        {
            // Only sets the flag; the worker notices it at its next progress point, up to 50000
            // samples later.
            endWorkerThread = true;
        }

        private void Window_Closing( object sender, System.ComponentModel.CancelEventArgs e )
        {
            // Closing the window also cancels the write, so the worker deletes its partial file
            // instead of finishing it.
            endWorkerThread = true;
        }

        /// <summary>
        /// Volatile so that the worker thread sees writes made on the UI thread.
        /// </summary>
        private volatile bool endWorkerThread = false;
        private Thread workerThread;
        /// <summary>
        /// Writes a header line naming the channels, then one line per sample with the level (0 or
        /// 1) of channels 1 to 8, which are bits 0 to 7. Progress is reported every 50000 samples;
        /// on cancel, the partial file is deleted, and so it is when a write fails, which is reported.
        /// </summary>
        private void WorkerThread()
        {
            StreamWriter writer = null;
            try
            {
                writer = new StreamWriter( filePath, false );

                int sampleIncrement = 50000;
                int begin, length;

                if( !useSpecialRangeOfSamples )
                {
                    // save the entire file
                    begin = 0;
                    length = data.Length;
                }
                else
                {
                    // save a range of samples
                    begin = firstSampleToUse;
                    // The range end is excluded, so lastSample equal to firstSample writes only
                    // the header.
                    length = lastSampleToUse - firstSampleToUse;
                }

                writer.WriteLine( "Channel 1,Channel 2,Channel 3,Channel 4,Channel 5,Channel 6,Channel 7,Channel 8" );

                StringBuilder line = new StringBuilder();
                for( int i = 0; i < length; i++ )
                {
                    byte sample = data[begin + i];
                    // Resetting the length reuses one builder for every line instead of making a
                    // new one per sample.
                    line.Length = 0;
                    for( int channel = 0; channel < 8; channel++ )
                    {
                        if( channel > 0 )
                            line.Append( ',' );
                        // Bit n of the sample is channel n+1: sample 0x05 gives "1,0,1,0,0,0,0,0".
                        line.Append( ( sample >> channel ) & 1 );
                    }
                    writer.WriteLine( line.ToString() );

                    // Holds at i = 0, 50000, 100000 and so on, so a cancel is seen at least this
                    // often.
                    if( i % sampleIncrement == 0 )
                    {
                        OnUpdate( (double)i / length );

                        if( endWorkerThread )
                        {
                            // The writer holds the file open, so it is closed before the delete.
                            writer.Close();

                            // delete the bad file
                            File.Delete( filePath );

                            OnClose();
                            return;
                        }
                    }
                }

                writer.Close();
                OnClose();
            }
            catch( Exception ex )
            {
                // A failed write leaves no partial file. Close still releases the handle when it
                // can't write what the writer holds.
                if( writer != null )
                {
                    // An IOException from Close is ignored, so the file is still deleted and the
                    // original error is still reported.
                    try { writer.Close(); } catch( IOException ) { }
                    File.Delete( filePath );
                }
                OnError( ex.Message );
            }
        }

        // thread stuff
        private delegate void OnCloseDelegate();
        private delegate void OnUpdateDelegate( double progress );
        private delegate void OnErrorDelegate( string message );
        // class vars
        private CompressedDataSource data;
        private string filePath;

        // saving a range of samples
        bool useSpecialRangeOfSamples;
        int firstSampleToUse;
        int lastSampleToUse;
    }
}

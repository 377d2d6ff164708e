using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Threading;

namespace Logic
{
    public partial class SaveAsBinWindow : Window
    {
        /// <summary>
        /// The worker starts from Initialized, after construction. It always writes to filePath,
        /// replacing any existing file there.
        /// </summary>
        public SaveAsBinWindow(CompressedDataSource _data, string _filePath)
        {
            this.data = _data;
            this.filePath = _filePath;

            this.Initialized += new EventHandler( SaveAsBinWindow_Initialized );

            InitializeComponent();
        }

        /// <summary>
        /// The range is begin to end inclusive, but only end minus begin bytes are written.
        /// Example: 10 to 19 writes 10 bytes.
        /// </summary>
        public SaveAsBinWindow( CompressedDataSource _data, string _filePath, int firstSample, int lastSample )
        {
            this.data = _data;
            this.filePath = _filePath;

            this.useSpecialRangeOfSamples = true;
            this.firstSampleToUse = firstSample;
            this.lastSampleToUse = lastSample;

            this.Initialized += new EventHandler( SaveAsBinWindow_Initialized );

            InitializeComponent();
        }

        private void SaveAsBinWindow_Initialized( object sender, EventArgs e )
        {
            // run work thread
            workerThread = new Thread( new ThreadStart( WorkerThread ) );
            workerThread.Priority = System.Threading.ThreadPriority.Normal;
            workerThread.Start();
        }

        /// <summary>
        /// Progress is a fraction from 0 to 1, scaled to the bar's range. Example: 0.25 on a 0 to
        /// 100 bar gives 25. Calls made off the UI thread are queued to the dispatcher.
        /// </summary>
        private void OnUpdate( double progress )
        {
            // thread safe:
            if( this.CheckAccess() )
            {
                // "this" thread is OK
                savingProgressBar.Value = ( savingProgressBar.Maximum - savingProgressBar.Minimum ) * progress + savingProgressBar.Minimum;
            }
            else
            {
                // use the dispatcher thread
                this.Dispatcher.BeginInvoke( System.Windows.Threading.DispatcherPriority.Normal, new OnUpdateDelegate( OnUpdate ), progress );
            }
        }

        private void OnClose()
        {
            // thread safe:
            if( this.CheckAccess() )
            {
                // "this" thread is OK
                this.Close();
            }
            else
            {
                // use the dispatcher thread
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
                this.Close();
            }
            else
            {
                // use the dispatcher thread
                this.Dispatcher.BeginInvoke( System.Windows.Threading.DispatcherPriority.Normal, new OnErrorDelegate( OnError ), message );
            }
        }

        private void cancelButton_Click( object sender, RoutedEventArgs e )
        {
            // The flag is only checked after each block is written, so cancelling takes effect at
            // the next block boundary.
            endWorkerThread = true;
        }

        private void Window_Closing( object sender, System.ComponentModel.CancelEventArgs e )
        {
            endWorkerThread = true;
        }

        private volatile bool endWorkerThread = false;
        private Thread workerThread;
        /// <summary>
        /// Writes one byte per sample in blocks of 50000 and reports progress after each block. The
        /// last block is cut short at begin plus length. On cancel, the partial file is deleted, and
        /// so it is when a write fails, which is reported.
        /// </summary>
        private void WorkerThread()
        {
            FileStream fs = null;
            try
            {
                fs = new FileStream( filePath, FileMode.Create );

                int sampleIncrement = 50000;
                int begin, end, length;

                if( !useSpecialRangeOfSamples )
                {
                    // save the entire file
                    begin = 0;
                    end = data.Length - 1;
                    length = data.Length;
                }
                else
                {
                    // save a range of samples
                    begin = firstSampleToUse;
                    end = lastSampleToUse;
                    length = end - begin;
                }

                for( int i = begin; i <= end; i += sampleIncrement )
                {
                    int length2 = sampleIncrement;
                    if( i + sampleIncrement > begin + length )
                        length2 = begin + length - i;

                    for( int j = 0; j < length2; j++ )
                        fs.WriteByte( data[i + j] );

                    // This reports the fraction done before the current block. Example: with 120000
                    // samples, the reports are 0, 0.42 and 0.83.
                    OnUpdate( (double)( i - begin ) / length );

                    if( endWorkerThread )
                    {
                        fs.Close();

                        // delete the bad file
                        File.Delete( filePath );

                        OnClose();
                        return;
                    }
                }

                fs.Close();
                OnClose();
            }
            catch( Exception ex )
            {
                // A failed write leaves no partial file. Close still releases the handle when it
                // can't write what the stream holds.
                if( fs != null )
                {
                    try { fs.Close(); } catch( IOException ) { }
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

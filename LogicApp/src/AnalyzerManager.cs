/*
 * Runs a fixed set of analyzer slots, each an AnalyzerInfo with its own submenu under the options
 * menu, and fans slot-wide operations out to them. The constructor inserts the submenus at a given
 * position, and Click and UpdateMenu find them again by that same position, so no items may be
 * inserted before them afterwards. Settings round-trip as one analyzer name per slot. Analysis
 * runs one active slot at a time: ResetReRunAnalyzer sets the callbacks and restarts the sequence,
 * and each RunAnalyzer call starts the next active slot until it reports that all are done.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LogicInterfaceNamespace;

namespace Logic
{
    // For dealing with multiple analyzers
    public class AnalyzerManager
    {
        /// <summary>
        /// Field initializers have already set the slot count and created the list. Slot i gets
        /// analyzer number i but is labelled "Analyzer i+1".
        /// </summary>
        public AnalyzerManager( MenuItem optionsMenu, int insertIndex, RoutedEventHandler callback, string fileSavePath, Color[] wireColors )
        {
            this.menuInsertionIndex = insertIndex;

            // make the analyzers
            for( int i=0; i<numberOfAnalyzers; i++ )
                analyzers.Add( new AnalyzerInfo( fileSavePath, i, wireColors ) );

            // add the menus
            List<MenuItem> analyzerMenus = new List<MenuItem>();
            for( int i=0; i<numberOfAnalyzers; i++ )
            {
                MenuItem m = new MenuItem();
                m.IsEnabled = true;
                m.Header = "Analyzer " + (i+1).ToString();

                m.Items.Clear();
                List<MenuItem> menuItems = analyzers[i].GetMenuItems( callback );
                foreach( MenuItem j in menuItems )
                    m.Items.Add( j );

                analyzerMenus.Add( m );
            }

            for( int i=0; i<numberOfAnalyzers; i++ )
                optionsMenu.Items.Insert( insertIndex + i, analyzerMenus[i] );
        }

        public bool Click( MenuItem optionsMenu, object sender, Window owner, Session session, bool simulationMode )
        {
            // determine which menu was called
            int analyzer = -1;
            int index = -1;
            for( int i=0; i<numberOfAnalyzers; i++ )
            {
                // The sender is looked up by reference in each slot's submenu, and its position
                // there is the analyzer index passed on.
                MenuItem m = (MenuItem)optionsMenu.Items[ menuInsertionIndex + i ];
                index = m.Items.IndexOf( sender );

                if( index != -1 )
                {
                    analyzer = i;
                    break;
                }
            }

            // A sender that is not one of the analyzer items throws.
            if( analyzer == -1 )
                throw new Exception();

            // The clicked slot is excluded, so its settings dialog sees only the wires that other
            // slots already use.
            int[] wiresInUse = GetWiresInUse( analyzer ).ToArray();
            return analyzers[analyzer].Click( index, sender, owner, session, wiresInUse, simulationMode );
        }

        public void SaveSettings( Session session )
        {
            // Replaces the stored list with one name per slot, using "Off" for empty slots, then
            // saves the session immediately.
            session.logicSettings.analyzerNames = new List<string>();
            for( int i = 0; i < numberOfAnalyzers; i++ )
                session.logicSettings.analyzerNames.Add( analyzers[i].Name );

            session.Save();
        }

        public void SetupFromSettings( Session session )
        {
            // make sure we have enough entries in analyzer settings
            if( session.logicSettings.analyzerNames.Count != numberOfAnalyzers )
            {
                session.logicSettings.analyzerNames.Clear();

                for( int i = 0; i < numberOfAnalyzers; i++ )
                    session.logicSettings.analyzerNames.Add( "Off" );
            }

            // load in settings
            for( int i = 0; i < numberOfAnalyzers; i++ )
                analyzers[i].SetupFromName( session.logicSettings.analyzerNames[i] );
        }

        public void UpdateMenu( MenuItem optionsMenu )
        {
            for( int i=0; i<numberOfAnalyzers; i++ )
            {
                analyzers[i].UpdateMenu( optionsMenu, menuInsertionIndex + i );
            }
        }

        /// <summary>
        /// Off slots are skipped, so the list can hold fewer entries than there are slots, and its
        /// positions do not match slot numbers.
        /// </summary>
        public List<string> GetDataFilesInUse()
        {
            List<string> dataFilePaths = new List<string>();

            for( int i=0; i<numberOfAnalyzers; i++ )
            {
                IAnalyzer a = analyzers[i].ActiveAnalyzer;
                if( a != null )
                {
                    dataFilePaths.Add( a.SettingsFileInUse );
                }
            }

            return dataFilePaths;
        }

        #region Analyzer Manager Private

        /// <summary>
        /// Wires used by two other slots appear twice, because the list is not deduplicated.
        /// </summary>
        private List<int> GetWiresInUse( int analyzerToExclude )
        {
            List<int> wiresInUse = new List<int>();
            for( int i = 0; i < numberOfAnalyzers; i++ )
            {
                if( i != analyzerToExclude )
                    wiresInUse = analyzers[i].AddWiresInUse( wiresInUse );
            }

            return wiresInUse;
        }

        private int menuInsertionIndex;
        private int numberOfAnalyzers = 4; // note: changing this will break current compatibility with files!
        private List<AnalyzerInfo> analyzers = new List<AnalyzerInfo>();

        #endregion
        #region New "simulated data" stuff

        public int Count
        {
            get
            {
                return numberOfAnalyzers;
            }
        }

        /// <summary>
        /// Returns the largest of the active analyzers' minimum simulation rates, which is the
        /// lowest rate that satisfies all of them. It is 0 when every slot is off. Example:
        /// minimums of 1000 and 4000 give 4000.
        /// </summary>
        public int MinSampleRate
        {
            get
            {
                int min = 0;
                for( int i=0; i<numberOfAnalyzers; i++ )
                {
                    IAnalyzer a = analyzers[i].ActiveAnalyzer;
                    if( a != null )
                    {
                        int minrate = a.GetMinimumSimulationRate();
                        if( minrate > min )
                            min = minrate;
                    }
                }

                return min;
            }
        }

        public List<GenerateSimulatedDataDelegate> GetSimulatedDataDelegateList()
        {
            List<GenerateSimulatedDataDelegate> callbacks = new List<GenerateSimulatedDataDelegate>();
            for( int i = 0; i < numberOfAnalyzers; i++ )
            {
                IAnalyzer a = analyzers[i].ActiveAnalyzer;
                if( a != null )
                {
                    callbacks.Add( new GenerateSimulatedDataDelegate( a.GenerateSimulatedData ) );
                }
            }

            return callbacks;
        }

        public void SetupForSimualtedData( int sampleRate )
        {
            for( int i = 0; i < numberOfAnalyzers; i++ )
            {
                IAnalyzer a = analyzers[i].ActiveAnalyzer;
                if( a != null )
                {
                    a.SetupForSimualtedData( sampleRate );
                }
            }
        }

        public void RenderTops( DrawingContext[] dcs, GraphParamaters graphParamaters )
        {
            for( int i=0; i<numberOfAnalyzers; i++)
                analyzers[i].RenderTop( dcs, graphParamaters );
        }

        public void RenderBottoms( DrawingContext[] dcs, GraphParamaters graphParamaters )
        {
            for( int i = 0; i < numberOfAnalyzers; i++ )
                analyzers[i].RenderBottom( dcs, graphParamaters );
        }
        #endregion

        #region Cool multi-threaded analyzer running stuff now
        private int lastRunningAnalyzerIndex = -1;
        private int currentAnalyzerToRun;
        private OnAnalyzerProgressDelegate onProgress;
        private OnAnalyzerCompleteDelegate onComplete;

        /// <summary>
        /// Must be called before the first RunAnalyzer of a pass. Handlers still attached to a
        /// previously started analyzer are removed by the next RunAnalyzer call.
        /// </summary>
        public void ResetReRunAnalyzer( OnAnalyzerProgressDelegate _onProgress, OnAnalyzerCompleteDelegate _onComplete )
        {
            currentAnalyzerToRun = 0;
            onProgress = _onProgress;
            onComplete = _onComplete;
        }

        /// <summary>
        /// Each call first unsubscribes the callbacks from the analyzer started by the previous
        /// call. It then starts the next active slot and returns false, or returns true once no
        /// slots remain. Example with slots Off, A, Off, B: the first call skips slot 0 and starts
        /// A; the second detaches A, skips slot 2 and starts B; the third detaches B and returns
        /// true.
        /// </summary>
        public bool RunAnalyzer( global::AcquisitionEngine.AcquisitionResults results)
        {
            if( currentAnalyzerToRun > numberOfAnalyzers )
                throw new Exception();

            // kill analyzer if its already running
            if( lastRunningAnalyzerIndex != -1 )
            {
                analyzers[lastRunningAnalyzerIndex].ActiveAnalyzer.OnAnalyzerComplete -= onComplete;
                analyzers[lastRunningAnalyzerIndex].ActiveAnalyzer.OnAnalyzerProgress -= onProgress;
                lastRunningAnalyzerIndex = -1;
            }

            // check if analyzers are done
            if( currentAnalyzerToRun == numberOfAnalyzers )
                return true;

            // find the next active analyzer
            IAnalyzer a = analyzers[currentAnalyzerToRun].ActiveAnalyzer;
            while( a == null )
            {
                currentAnalyzerToRun++;
                if( currentAnalyzerToRun == numberOfAnalyzers )
                    return true;
                a = analyzers[currentAnalyzerToRun].ActiveAnalyzer;
            }

            // run an analyzer
            a.OnAnalyzerComplete += onComplete;
            a.OnAnalyzerProgress += onProgress;
            a.StartAnalysis( results );
            lastRunningAnalyzerIndex = currentAnalyzerToRun;
            currentAnalyzerToRun++;
            return false;
        }

        /// <summary>
        /// Returns a slot's active analyzer, or null when the slot is off. Indexes at or above the
        /// slot count throw here, and negative ones throw from the list.
        /// </summary>
        public IAnalyzer this[int index]
        {
            // c#'s equivilant of property functions
            get
            {
                if( index >= numberOfAnalyzers )
                    throw new Exception();

                return analyzers[index].ActiveAnalyzer;
            }
        }
        #endregion
    }
}

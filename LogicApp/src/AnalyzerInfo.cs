/*
 * Loads the IAnalyzer implementations found in analyzer DLLs beside the executable and tracks
 * which one is active for one analyzer slot. The choice is a single index where 0 means off and k
 * means loaded analyzer k-1. GetMenuItems builds its menu in the same numbering, so a clicked
 * item's position serves directly as the new index. Click commits a choice only after the
 * analyzer's settings dialog succeeds, and SetupFromName restores a choice from a saved name. The
 * render and wire methods forward to the active analyzer, or do nothing when the slot is off.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using System.Reflection;

namespace Logic
{
    public class AnalyzerInfo // contains all exsisting analyzers and current active analyzer
    {
        /// <summary>
        /// Every slot creates its own analyzer instances. The load order, files first and then
        /// types within each DLL, fixes each analyzer's index and menu position.
        /// </summary>
        public AnalyzerInfo( string _fileSavePath, int _analyzerNumber, Color[] _signalColors )
        {
            this.fileSavePath = _fileSavePath;
            this.analyzerNumber = _analyzerNumber;
            this.signalColors = _signalColors;

            analyzers = new List<IAnalyzer>();

            // grab all the analyzers
            string dir = System.Windows.Forms.Application.StartupPath;
            string[] fileNames = Directory.GetFiles( dir, "*Analyzer.DLL" );
            foreach( string f in fileNames )
            {
                Assembly lDll = Assembly.LoadFrom( f );
                if( lDll != null )
                {
                    // search any assemblies for IAnalyzer implementations
                    Type[] types = lDll.GetTypes();
                    foreach( Type type in types )
                    {
                        // Types are matched by the interface's full name and created through a
                        // public parameterless constructor. Each is then given this slot's save
                        // path, number and colors.
                        Type iAnalyzer = type.GetInterface( typeof( IAnalyzer ).ToString() );

                        if( iAnalyzer != null )
                        {
                            IAnalyzer a = (IAnalyzer)Activator.CreateInstance( type );
                            a.Setup( fileSavePath, analyzerNumber, signalColors );
                            analyzers.Add( a );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// All items share one callback, which has to work out the slot and the item position from
        /// the sender.
        /// </summary>
        public List<MenuItem> GetMenuItems( RoutedEventHandler callback )
        {
            List<MenuItem> menuItems = new List<MenuItem>();

            MenuItem off = new MenuItem();
            off.Header = "Off";
            off.IsEnabled = true;
            off.Click += callback;
            menuItems.Add( off );

            for( int i = 0; i < analyzers.Count; i++ )
            {
                MenuItem m = new MenuItem();
                m.IsEnabled = true;
                m.Header = analyzers[i].Name;
                m.ToolTip = analyzers[i].ToolTip;
                m.Click += callback;
                menuItems.Add( m );
            }

            return menuItems;
        }

        /// <summary>
        /// Used to gather the wires claimed by other slots. An off slot returns the list unchanged;
        /// otherwise the active analyzer's signal indexes are appended to that same list.
        /// </summary>
        public List<int> AddWiresInUse( List<int> wiresInUse )
        {
            if( analyzerIndex == 0 )
                return wiresInUse;

            IAnalyzer a = analyzers[analyzerIndex - 1];
            int[] wire = a.GetSignalIndexesInUse();
            foreach( int i in wire )
                wiresInUse.Add( i );

            return wiresInUse;
        }

        /// <summary>
        /// Choosing an analyzer, even the current one, opens its settings dialog first. If that
        /// fails, the index stays as it was and the clicked item is unchecked unless it was already
        /// active. Returns true for any accepted analyzer choice or for a switch to Off from an
        /// analyzer; choosing Off while already off returns false.
        /// </summary>
        public bool Click( int newAnalyzerIndex, object sender, Window owner, Session session, int[] signalsInUse, bool simulationMode )
        {
            bool changed = false;

            if( newAnalyzerIndex != 0 )
            {
                bool success = analyzers[newAnalyzerIndex - 1].EditSettings( owner, session.logicSettings.useGlass, session.logicSettings.signalNames, signalsInUse, simulationMode );
                if( ! success )
                {
                    // cancel this action
                    if( analyzerIndex != newAnalyzerIndex )
                    {
                        ((MenuItem)sender).IsChecked = false;
                    }

                    return changed;
                }
            }

            if( analyzerIndex != newAnalyzerIndex || newAnalyzerIndex != 0 )
            {
                changed = true;

                if( newAnalyzerIndex != 0 )
                {
                    IAnalyzer a = analyzers[newAnalyzerIndex - 1];

                    if( session.logicSettings.promptToChangeAnalyzerNames )
                    {
                        //popup suggested names window
                        SuggestSignalNames win = new SuggestSignalNames( owner, session, a.GetSignalIndexesInUse(), a.GetProtocolLabels(), a.GetSuggestedSignalNames() );
                        // The window is only shown when its suggested names differ from the
                        // current ones.
                        if( win.DifferencesExist() )
                            win.ShowDialog();
                    }
                }
            }

            analyzerIndex = newAnalyzerIndex;

            return changed;
        }

        public string Name
        {
            get
            {
                if( analyzerIndex == 0 )
                    return "Off";

                return analyzers[analyzerIndex - 1].Name;
            }
        }

        /// <summary>
        /// Unknown names fall back to Off. The loop does not stop at a match, so if two analyzers
        /// report the same name the later one is chosen.
        /// </summary>
        public void SetupFromName( string name )
        {
            if( name == "Off" )
            {
                analyzerIndex = 0;
                return;
            }

            bool success = false;
            for( int i = 0; i < analyzers.Count; i++ )
            {
                if( name == analyzers[i].Name )
                {
                    analyzerIndex = i + 1;
                    success = true;
                }
            }

            // make sure theres no error loading the analyzer
            if( success == false )
                analyzerIndex = 0; // off
        }

        /// <summary>
        /// Example: with analyzerIndex 2, item 2 is checked and titled analyzers[1].Name plus "
        /// (click to edit)". All other items are unchecked and get their plain names back, and item
        /// 0 keeps its Off header.
        /// </summary>
        public void UpdateMenu( MenuItem optionsMenu, int index )
        {
            MenuItem m = (MenuItem)optionsMenu.Items[index];
            for( int i = 0; i < m.Items.Count; i++ )
            {
                MenuItem j = (MenuItem)m.Items[i];
                if( analyzerIndex == i )
                {
                    // set checked & name
                    j.IsChecked = true;
                    if( analyzerIndex != 0 )
                    {
                        j.Header = analyzers[i - 1].Name + " (click to edit)";
                    }
                }
                else
                {
                    // set unchecked & clear name
                    j.IsChecked = false;
                    if( i != 0 ) // first analyzer name is always "Off"
                    {
                        j.Header = analyzers[i - 1].Name;
                    }
                }
            }
        }

        /// <summary>
        /// Null when the slot is off.
        /// </summary>
        public IAnalyzer ActiveAnalyzer
        {
            get
            {
                if( analyzerIndex == 0 )
                    return null;

                return analyzers[analyzerIndex - 1];
            }
        }

        public void RenderTop( DrawingContext[] dcs, GraphParamaters graphParamaters )
        {
            if( analyzerIndex == 0 )
                return;

            analyzers[analyzerIndex - 1].RenderTop( dcs, graphParamaters );
        }

        public void RenderBottom( DrawingContext[] dcs, GraphParamaters graphParamaters )
        {
            if( analyzerIndex == 0 )
                return;

            analyzers[analyzerIndex - 1].RenderBottom( dcs, graphParamaters );
        }

        private List<IAnalyzer> analyzers;
        private int analyzerIndex; // 0 is off
        private int analyzerNumber;
        private string fileSavePath;
        private Color[] signalColors;
    }
}

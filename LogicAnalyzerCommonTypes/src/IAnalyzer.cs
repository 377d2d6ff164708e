using AcquisitionEngine;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Logic
{
    /// <summary>
    /// Contract between the host program and one protocol decoder. The host calls Setup first, then
    /// edits settings, runs StartAnalysis for each capture and asks for drawing and CSV output. The
    /// decoder talks back only through the two events below.
    /// </summary>
    public interface IAnalyzer 
    {

        //PATH IN FILE SYSTEM
        //  path - base path to where we are allowed to write files to the hard disk
        //  Your program's working directory IS NOT setup porperly.
        //    
        // ANALYZER NUMBER
        //    Your class may have multiple instances all running on at the same time.  However, each instances will have it's own
        //    path.  The analyzerNumber should be used in the creation of it's settings file so that these settings files are distinct from one another.
        void Setup(String path, int analyzerNumber, Color[] signalColors);

        /// <summary>
        /// Raised with the fraction of samples handled so far, from 0 toward 1. The analysis runs
        /// on a background thread, so handlers are called from that thread and must marshal to the
        /// UI thread themselves.
        /// </summary>
        event OnAnalyzerProgressDelegate OnAnalyzerProgress;
        /// <summary>
        /// Raised once the background analysis has finished and its frames can be drawn or
        /// exported. The serial implementation throws if StartAnalysis is called again while the
        /// previous analysis thread is still running.
        /// </summary>
        event OnAnalyzerCompleteDelegate OnAnalyzerComplete;

        //NAME
        //   eg "I2C Analyzer"
        String Name { get; }

        //TOOLTIP
        //   eg "Use this analyzer to decode I2C information in your data."
        String ToolTip { get; }

        //SETTING FILE
        String SettingsFileInUse { get; }
        /// <summary>
        /// Returns the whole file as one string: the header line plus one line per result, each
        /// ending in a newline.
        /// </summary>
        String GetCsvData();    //this function will be used to save your data to CSV files when the user saves in that format
        
        
        //EDIT SETTINGS
        //   This funciton should show a window for the user so that they can change your programs settings.
        //       
        //parameters
        //    owner             - the owner window for your settings edit window that you are creating here
        //    useGlass          - is the OS visual theme glass or not?
        //    signalNames       - these are what the user has named each of their channels in the main program.
        //    signalIndexesAlreadyInUse - this is an array of channel numbers in use by other analyzer's at this time.  You should check and make sure you
        //                        don't enter the same index already in use by another analyzer.  some analyzers may be okay with an index already in use
        //    inSimulationMode  - true if Logic is in Simulation mode, false otherwise
        //return true if the user OK'd the settings, false otherwise
        bool EditSettings(Window owner, bool useGlass, String[] signalNames, int[] signalIndexesAlreadyInUse, bool inSimulationMode );


        //GET SIGNAL INDEXES IN USE
        //returns an int array of all of the signal indexes we are currently using
        int[] GetSignalIndexesInUse();


        //GET SUGGESTED SIGNAL NAMES
        //   There may be more indexes in use than suggestion.  This function can return null if there are no suggestions
        //is used on the even of a new analyzer instance to set tell Logic's main program what to set the sig names to
        String[] GetSuggestedSignalNames();


        //GET PROTOCOL LABELS
        //we return the same number of labels as we return indexes for signals in use since each alternative set would be it's own anaylzer
        //eg: return new string[1]{ "I2C" };
        String[] GetProtocolLabels();

        //RETURN THE MINIMUM SIMULATION RATE IN hZ
        //   the user won't be able to select a simulation rate below what we return here, so you can be assured you are receiving
        //       this data at an interval exactly equal to (or slower) than this number in hZ
        int GetMinimumSimulationRate();

        //GENERATE SIMULATED DATA
        //  ALL BYTES arrive at exactly the rate we return when calling GetMinimumSimulationRate.  You are garunteed
        //  to receive it at exactlhy that rate or faster.
        //IMPORTANT: this functin WILL be called from a different thread from your settings window that Logic generated
        void SetupForSimualtedData(int samplesPerS);
        
        //      example:
        //        Samples come in at a rate of 1M per second, so I set I2C SCL at bit 0 (mask of 1),
        //        and SDA at bit 1 (mask of 2), then the following algro might be a way to generate a byte that toggles
        //        the SCL and SDA bits at a rate of 10kHz each:
        //            existingData &= 0xFFFFFFFC; //clear SCL and SDA bits
        //            static int count = 0;
        //            static bool bit = false;
        //            count++;
        //            if( count == 50 )           //every 50 samples
        //            {
        //                bit = !bit;             //flip the bit
        //                count = 0;              //clear the counter
        //            }
        //            if( bit )
        //                existingData |= 0x01;   //set SCL if bit is true
        //            if( bit )
        //                existingData |= 0x02;   //set SDA if bit is true
        void GenerateSimulatedData( ref byte existingData);   //simulator data - as a list of 8 bits, 

        //START THE ANALYSIS
        //   This funciton should start an analysis of the aquired data
        //   Whenever the function is called by Logic's main program, it means that the user should either view that
        //   your data in the new location in memory, or they have changed settings and we are re-analyzing a 
        //   previously analyzed sample.
        //   Your analyzer must clear any visuals from the last time we were analyzed on the last acquired data
        //   and start over.
        //   This is called from the main thread - you should start your analyzer on a background thread.  When it
        //   is complete you should call the on complete delegate you have received
        //   There will be an implied Clear Analysis call whenever this is called, so we won't call that function
        //   before calling this one
        void StartAnalysis(AcquisitionResults results);


        //DRAW TOP
        // eg: make a square wave showing the clock toggling back and forth
        // e.g. highlight the I2C data bits with a green box drawn over them
        //DrawingContext[] will either be an array of 8 or 16, with index correlating to the bit, and that is the drawing context
        //you must draw on based on the signals you've been assigned
        void RenderTop(System.Windows.Media.DrawingContext[] dcs, GraphParamaters graphParamaters);


        //DRAW BOTTOM
        // e.g markerings of edge crossings foreach bit saccessed
        void RenderBottom(System.Windows.Media.DrawingContext[] dcs, GraphParamaters graphParamaters);


    }
}

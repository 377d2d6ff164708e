using AcquisitionEngine;

namespace Logic
{
    /// <summary>
    /// Contract for a protocol decoder that plugs into the graph view and CSV export.
    /// </summary>
    public interface IAnalyzer
    {
        event OnAnalyzerProgressDelegate OnAnalyzerProgress;
        event OnAnalyzerCompleteDelegate OnAnalyzerComplete;

        // setup interface
        void Setup(string path, int analyzerNumber, System.Windows.Media.Color[] signalColors);
        string Name { get; }
        string ToolTip { get; }
        string SettingsFileInUse { get; }
        /// <summary>
        /// Returns whether the user accepted the changed settings.
        /// </summary>
        bool EditSettings(System.Windows.Window owner, bool useGlass, string[] signalNames, int[] signalIndexesInUseForDrawing, bool inSimulationMode);
        /// <summary>
        /// Indexes of captured channels this decoder reads; they refer to the same channels as the
        /// names passed to EditSettings.
        /// </summary>
        int[] GetSignalIndexesInUse();
        string[] GetSuggestedSignalNames();
        string[] GetProtocolLabels();
        int GetMinimumSimulationRate();
        void SetupForSimualtedData(int samplesPerS);
        /// <summary>
        /// The existing simulated sample is passed by reference so the decoder can set its own
        /// signal bits in it.
        /// </summary>
        void GenerateSimulatedData(ref byte existingSimulatedData);

        // process capture
        void StartAnalysis(AcquisitionResults _results);
        void RenderTop(System.Windows.Media.DrawingContext[] dcs, GraphParamaters graphParamaters);
        void RenderBottom(System.Windows.Media.DrawingContext[] dcs, GraphParamaters graphParamaters);
        string GetCsvData();
    }
}

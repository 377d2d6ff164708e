/*
 * Delegate types for a percent-progress callback and a parameterless completion callback.
 */
namespace Logic
{
    public delegate void OnAnalyzerProgressDelegate(double percentComplete);
    public delegate void OnAnalyzerCompleteDelegate();
}

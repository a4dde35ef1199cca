/*
 * Enumerates the two FFT color schemes, mono and blue-yellow.
 */
namespace VisualSpectrumView
{
    public enum FFTColorScheme
    {
        eFFTSchemeMono,
        eFFTSchemeBlueYellow,
    }

}

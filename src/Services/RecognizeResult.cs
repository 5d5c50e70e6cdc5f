/*
 * Mutable container for one recognition result: width, height, optional box, match and best score.
 */
using SkiaSharp;
using ZENVIRIX.MAUIMobile.Models;

namespace ZENVIRIX.MAUIMobile.Services;

public class RecognizeResult
{
    public int Width;
    public int Height;
    public SKRect? Box;
    public FaceMatch Match = null!;
    /// <summary>
    /// Starts at -1 until a score is assigned.
    /// </summary>
    public double BestScore = -1d;
}

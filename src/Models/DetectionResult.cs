/*
 * Bundles a frame's detections with processing and inference times in milliseconds, a dropped
 * frame count and whether inference is running.
 */
using System.Collections.Generic;
namespace ZENVIRIX.MAUIMobile.Models;
public class DetectionResult
{
    public IList<Detection> Detections { get; set; } = new List<Detection>();
    public double ProcessingTimeMs { get; set; }
    public double InferenceTimeMs { get; set; }
    public int DroppedFrames { get; set; }
    public bool InferenceRunning { get; set; }
}

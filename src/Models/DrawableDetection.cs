/*
 * A labelled detection with its confidence and a box held as the float coordinates X1, Y1, X2 and
 * Y2.
 */
namespace ZENVIRIX.MAUIMobile.Models;
public class DrawableDetection
{
    public string Label { get; set; } = "";
    public float Confidence { get; set; }
    public float X1 { get; set; }
    public float Y1 { get; set; }
    public float X2 { get; set; }
    public float Y2 { get; set; }
}

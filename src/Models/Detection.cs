/*
 * One detected object with an id, a bounding rectangle, a confidence score and a text label.
 */
using Microsoft.Maui.Graphics;
namespace ZENVIRIX.MAUIMobile.Models;
public class Detection
{
    public int Id { get; set; }
    public RectF Rect { get; set; }
    public float Confidence { get; set; }
    public string Label { get; set; } = "";
}

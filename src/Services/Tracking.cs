/*
 * Keeps detections stable across frames by matching each frame's boxes to existing tracks and
 * returning one box per live track, tagged with that track's id. For each frame, Tracker ages
 * every track. Each confident detection then claims the best unmatched track by overlap and center
 * distance, or starts a new one. Tracks unmatched too long are dropped and the rest are reported.
 * Track.Update sets MatchedThisFrame, and Tracker clears it again before returning.
 */
using ZENVIRIX.MAUIMobile.Models;
using Microsoft.Maui.Graphics;

namespace ZENVIRIX.MAUIMobile.Services
{
    public class Tracker
    {
        private const bool EnablePerFrameDebugLogs = false;


        // Tune these
        private const float IoUThreshold = 0.3f;
        private const float MaxCenterDistance = 80f;   // pixels
        private const int MaxMissedFrames = 10;
        private const float MinTrackConfidence = 0.50f;

        private int _nextId = 1;
        private readonly List<Track> _tracks = new();

        public void Reset()
        {
            _tracks.Clear();
        }

        /// <summary>
        /// Detections below 0.5 confidence neither match nor create tracks. Unmatched tracks still
        /// appear in the result with their last box, so a track lingers for up to 10 unmatched
        /// frames after its object vanishes.
        /// </summary>
        public List<Detection> Update(List<Detection> detections)
        {
            var confident = detections
                .Where(d => d.Confidence >= MinTrackConfidence)
                .ToList();

            // Mark all old tracks as missed first
            foreach (var t in _tracks)
            {
                // Every track is counted as missed up front. Track.Update resets the count for the
                // ones matched below, so only unmatched tracks keep the increment.
                t.MarkMissed();
            }




            // Matching is greedy in list order: an earlier detection takes its best track first,
            // and later ones pick only from tracks still unmatched.
            foreach (var det in confident)
            {
                Track best = null;
                float bestScore = 0f;

                foreach (var tr in _tracks)
                {
                    if (tr.MatchedThisFrame) continue; // one detection per track per frame

                    float iou = IoU(tr.Rect, det.Rect);
                    float dist = CenterDistance(tr.Rect, det.Rect);

                    // require BOTH IoU and center distance to be acceptable
                    if (iou >= IoUThreshold && dist <= MaxCenterDistance)
                    {
                        // simple score: prefer higher IoU, break ties by smaller distance
                        float score = iou - (dist / MaxCenterDistance) * IoUThreshold;

                        // Example: IoU 0.6 at 40 px scores 0.6 - 0.5 * 0.3 = 0.45. Inside the gate
                        // the score is never negative. Because the comparison is strict, a pair at
                        // exactly IoU 0.3 and 80 px (score 0) is never chosen.
                        if (score > bestScore)
                        {
                            bestScore = score;
                            best = tr;
                        }
                    }
                }

                if (best != null)
                {
                    best.Update(det);
                }
                else
                {
                    // Track ids only ever grow; Reset clears the tracks but not the counter, so
                    // ids are not reused after a reset.
                    // Marked matched, so a second detection of the same object doesn't update it too.
                    var newTrack = new Track(_nextId++, det) { MatchedThisFrame = true };
                    _tracks.Add(newTrack);
                }
            }

            // Remove stale
            _tracks.RemoveAll(t =>
            {
                // A track is dropped on its 11th consecutive unmatched frame. New tracks start at
                // 0 misses and pass.
                return t.Missed > MaxMissedFrames;
            });

            var result = new List<Detection>(_tracks.Count);
            foreach (var tr in _tracks)
            {
                result.Add(tr.ToDetection());
            }



            // Cleared after the result is built, so the next call starts with every track
            // matchable.
            foreach (var tr in _tracks)
            {
                tr.MatchedThisFrame = false;
            }
            return result;
        }

        // ---------------- IoU / Distance helpers ----------------
        private float IoU(RectF a, RectF b)
        {
            // Disjoint boxes give x2 < x1 or y2 < y1, and the clamps below turn that into zero
            // intersection. Example: two 10x10 boxes 5 px apart horizontally share 50, with union
            // 150, giving IoU 0.33.
            float x1 = Math.Max(a.Left, b.Left);
            float y1 = Math.Max(a.Top, b.Top);
            float x2 = Math.Min(a.Right, b.Right);
            float y2 = Math.Min(a.Bottom, b.Bottom);

            float w = Math.Max(0, x2 - x1);
            float h = Math.Max(0, y2 - y1);
            float inter = w * h;

            float areaA = a.Width * a.Height;
            float areaB = b.Width * b.Height;

            float denom = areaA + areaB - inter;
            // Zero-area boxes never pass the IoU gate.
            if (denom <= 0) return 0;

            return inter / denom;
        }

        private float CenterDistance(RectF a, RectF b)
        {
            float acx = a.Left + a.Width * 0.5f;
            float acy = a.Top + a.Height * 0.5f;
            float bcx = b.Left + b.Width * 0.5f;
            float bcy = b.Top + b.Height * 0.5f;

            float dx = acx - bcx;
            float dy = acy - bcy;

            return MathF.Sqrt(dx * dx + dy * dy);
        }
    }

    public class Track
    {
        public int Id { get; }
        public RectF Rect { get; private set; }
        public int Missed { get; private set; }
        public int Age { get; private set; }
        public float LastConfidence { get; private set; }

        public string Label { get; private set; } = "avocado";

        // Motion estimate (pixels/frame)
        public float Vx { get; private set; }
        public float Vy { get; private set; }

        private float _lastCx;
        private float _lastCy;

        // used to prevent multiple detections updating the same track in one frame
        public bool MatchedThisFrame { get; set; }

        public Track(int id, Detection d)
        {
            Id = id;
            Rect = d.Rect;
            LastConfidence = d.Confidence;
            Label = d.Label;

            Missed = 0;
            Age = 1;

            var (cx, cy) = Center(Rect);
            _lastCx = cx;
            _lastCy = cy;
        }

        public void Update(Detection d)
        {
            // Example: centers (100,50) then (108,47) give Vx 8, Vy -3.
            var (cx, cy) = Center(d.Rect);

            // velocity estimate
            Vx = cx - _lastCx;
            Vy = cy - _lastCy;

            _lastCx = cx;
            _lastCy = cy;

            Rect = d.Rect;
            LastConfidence = d.Confidence;
            Label = d.Label;

            // Clears the miss count Tracker added this frame and marks the track taken for the
            // rest of the frame.
            Missed = 0;
            Age++;
            MatchedThisFrame = true;
        }

        public void MarkMissed()
        {
            Missed++;
        }

        public Detection ToDetection()
        {
            return new Detection
            {
                Id = Id,
                Rect = Rect,
                Confidence = LastConfidence,
                Label = Label
            };
        }

        private static (float cx, float cy) Center(RectF r)
        {
            return (r.Left + r.Width * 0.5f, r.Top + r.Height * 0.5f);
        }
    }
}

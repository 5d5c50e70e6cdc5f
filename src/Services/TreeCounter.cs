/*
 * Counts detected objects per tree from tracked detections, using track ids so each object is
 * counted in one tree only. Update adds ids not already finalized to the current set and remembers
 * each one's first box width. FinalizeTree records the set's size and mean width as one tree, then
 * moves the ids to the seen set so later frames can't count them again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZENVIRIX.MAUIMobile.Models;

namespace ZENVIRIX.MAUIMobile.Services
{
    public class TreeCounter
    {
        private readonly HashSet<int> _ids = new();
        private readonly List<int> _treeCounts = new();

        private readonly HashSet<int> _seenIds = new();
        private readonly Dictionary<int, double> _idSizes = new();
        private readonly List<double> _treeAvgSizes = new();

        public int CurrentTreeCount => _ids.Count;
        public int TotalTrees => _treeCounts.Count;

        public double RunningAverage =>
            _treeCounts.Count == 0 ? 0 : _treeCounts.Average();

        public double RunningAverageSizePerTree =>
            _treeAvgSizes.Count == 0 ? 0 : _treeAvgSizes.Average();
        public void Update(List<Detection> tracked)
        {
            foreach (var d in tracked)
            {
                if (!_seenIds.Contains(d.Id))
                {
                    _ids.Add(d.Id);
                    if (!_idSizes.ContainsKey(d.Id))
                        _idSizes[d.Id] = d.Rect.Width; // as size
                }
            }
        }

        /// <summary>
        /// Example: ids 3 and 5 with widths 40 and 60 add a tree of 2 with mean size 50. An empty
        /// set adds nothing, so TotalTrees counts only trees with at least one id.
        /// </summary>
        public void FinalizeTree()
        {
            if (_ids.Count > 0)
            {
                _treeCounts.Add(_ids.Count);

                double sum = 0;
                int count = 0;
                foreach (var id in _ids)
                {
                    if (_idSizes.TryGetValue(id, out var s)) { sum += s; count++; }
                }
                if (count > 0)
                {
                    _treeAvgSizes.Add(sum / count);
                }

                foreach (var id in _ids)
                {
                    _seenIds.Add(id);
                    _idSizes.Remove(id);
                }
            }
            _ids.Clear();

        }

      
    }
}

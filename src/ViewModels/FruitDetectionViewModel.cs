/*
 * Holds the figures a fruit-detection screen binds to (current and total tree counts, a running
 * average, overall and per-tree average fruit size, and an AR status line) and raises
 * PropertyChanged from every setter so bound controls refresh.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZENVIRIX.MAUIMobile.ViewModels
{
    public class FruitDetectionViewModel : INotifyPropertyChanged
    {
        // Implement the INotifyPropertyChanged interface for data binding to update the UI automatically

        private int _currentTreeCount;
        public int CurrentTreeCount
        {
            get => _currentTreeCount;
            // The event is raised on every assignment, including when the new value equals the old
            // one.
            set { _currentTreeCount = value; OnPropertyChanged(); }
        }

        private double _runningAverage;
        public double RunningAverage
        {
            get => _runningAverage;
            set { _runningAverage = value; OnPropertyChanged(); }
        }

        private int _totalTrees;
        public int TotalTrees
        {
            get => _totalTrees;
            set { _totalTrees = value; OnPropertyChanged(); }
        }

        private double _averageFruitSize;
        public double AverageFruitSize
        {
            get => _averageFruitSize;
            set { _averageFruitSize = value; OnPropertyChanged(); }
        }

        private double _perTreeAverageFruitSize;
        public double PerTreeAverageFruitSize
        {
            get => _perTreeAverageFruitSize;
            set { _perTreeAverageFruitSize = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Starts with placeholder text that stays on screen until a status is assigned.
        /// </summary>
        private string _arCoreStatus = "ARCore: Unknown";
        public string ArCoreStatus
        {
            get => _arCoreStatus;
            set { _arCoreStatus = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills name with the calling property's name, so each setter announces
        /// itself without a string literal.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

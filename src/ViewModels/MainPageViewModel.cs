/*
 * Exposes the same bindable counts, averages and AR status line as the fruit-detection model for
 * the main page, with each setter storing its value and then raising PropertyChanged so bound
 * controls refresh.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZENVIRIX.MAUIMobile.ViewModels
{
    public class MainPageViewModel : INotifyPropertyChanged
    {
        // Implement the INotifyPropertyChanged interface for data binding to update the UI automatically

        private int _currentTreeCount;
        public int CurrentTreeCount
        {
            get => _currentTreeCount;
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
        /// Shows placeholder text until a status is assigned.
        /// </summary>
        private string _arCoreStatus = "ARCore: Unknown";
        public string ArCoreStatus
        {
            get => _arCoreStatus;
            set { _arCoreStatus = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Because of CallerMemberName, a setter that calls this with no argument raises the event
        /// with its own property name, which bindings match by name.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

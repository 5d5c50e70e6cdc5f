/*
 * Models a collapsible flyout group of title/route entries whose expanded state notifies data
 * bindings when it changes.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace ZENVIRIX.MAUIMobile
{
    public class FlyoutNavItem
    {
        public string Title { get; set; } = "";
        public string Route { get; set; } = "";
    }

    public class FlyoutSection : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string Title { get; set; } = "";
        public string Icon { get; set; } = "";
        public List<FlyoutNavItem> Items { get; set; } = new();

        bool _isExpanded;
        public bool IsExpanded
        {
            get => _isExpanded;
            // ChevronGlyph is derived from _isExpanded, so it is announced as well; setting the
            // current value again raises nothing.
            set { if (_isExpanded != value) { _isExpanded = value; OnChanged(); OnChanged(nameof(ChevronGlyph)); } }
        }
        public string ChevronGlyph => _isExpanded ? "▾" : "▸";

        /// <summary>
        /// CallerMemberName supplies the caller's name, so OnChanged() called inside IsExpanded
        /// reports "IsExpanded".
        /// </summary>
        void OnChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/*
 * Extends property-change notification with a toggle to suppress notifications, manual raising by
 * name, and a refresh.
 */
using System.ComponentModel;

namespace Caliburn.Micro
{
    public interface INotifyPropertyChangedEx : INotifyPropertyChanged
    {
        bool IsNotifying { get; set; }
        void NotifyOfPropertyChange(string propertyName);
        void Refresh();
    }
}

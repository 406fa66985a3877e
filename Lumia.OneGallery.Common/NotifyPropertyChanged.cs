using System.ComponentModel;

namespace Lumia.OneGallery.Common
{
    /// <summary>
    /// Base class that raises PropertyChanged. It has no public settable property, so that the
    /// database maps none of it as a column.
    /// </summary>
    public abstract class NotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}

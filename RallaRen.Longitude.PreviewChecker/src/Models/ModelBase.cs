using System.ComponentModel;
using System.Windows.Threading;

namespace RallaRen.Longitude.PreviewChecker.Models
{
    /// <summary>
    /// Raises PropertyChanged for the bound views; Dispatcher is the UI thread's, for changes made
    /// from worker threads.
    /// </summary>
    public abstract class ModelBase : INotifyPropertyChanged
    {
        protected ModelBase() : this(Dispatcher.CurrentDispatcher)
        {
        }

        protected ModelBase(Dispatcher dispatcher)
        {
            Dispatcher = dispatcher;
        }

        public Dispatcher Dispatcher { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PrtblBuilder
{
    /// <summary>
    /// Base of the view models: bound properties store their values through Set, which tells the
    /// view that the calling property has changed.
    /// </summary>
    public class Vm : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

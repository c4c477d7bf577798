/*
 * Gives subclasses a helper that raises PropertyChanged and names the property that changed, so
 * bound views can refresh it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TorviLor.Utils
{
    public abstract class NotifyPropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Called from a property setter with no argument, the compiler passes that property's
        /// name.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

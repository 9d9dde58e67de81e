using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PHP.Publish
{
    /// <summary>
    /// Base of view models: raises <see cref="PropertyChanged"/> for properties set through <see cref="SetProperty"/>.
    /// </summary>
    internal abstract class ObjectWithProperties : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Stores <paramref name="value"/> and raises the change; returns false when the value was already there.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}

namespace PHP.Publish.GUI
{
    /// <summary>
    /// View model base of the publish windows.
    /// </summary>
    internal abstract class ObservableObject : ObjectWithProperties
    {
    }
}

using System.ComponentModel;

namespace Ralmelix.ViewModels.Utils
{
    /// <summary>
    /// Base of the view models: raises PropertyChanged for the property named.
    /// </summary>
    public class PropertyChangedHandler : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void HandlePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

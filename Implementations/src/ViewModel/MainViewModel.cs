/*
 * Empty MVVM Light view model that ViewModelLocator registers and serves.
 */
namespace Implementations.ViewModel
{
    using GalaSoft.MvvmLight;

    public class MainViewModel : ViewModelBase
    {
        public MainViewModel()
        {
        }
    }
}

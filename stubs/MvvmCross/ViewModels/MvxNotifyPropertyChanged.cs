// Stand-in for MvvmCross (MvvmCross.ViewModels.MvxNotifyPropertyChanged): raises PropertyChanged on the caller's thread.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace MvvmCross.ViewModels
{
    public abstract class MvxNotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual Task RaisePropertyChanged([CallerMemberName] string whichProperty = "")
        {
            // MvvmCross by default dispatches this to the UI thread instead.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(whichProperty));
            return Task.CompletedTask;
        }
    }
}

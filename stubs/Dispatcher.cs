// Stand-in for WPF's System.Windows.Threading.Dispatcher, compiled into the tests only: there is no
// UI thread here, so Invoke runs the callback on the calling thread.
namespace System.Windows.Threading;

public sealed class Dispatcher
{
    public void Invoke(Action callback) => callback();
}

// Stand-in for WPF's System.Windows.Application, compiled into the tests only (WPF does not run on
// Linux). Current stays null unless a test sets one; its Dispatcher runs each callback at once on
// the calling thread.
using System.Windows.Threading;

namespace System.Windows;

public class Application
{
    public static Application? Current { get; set; }

    public Dispatcher Dispatcher { get; } = new();
}

// Stand-in for ReactiveUI.Events.WPF (not served): the events of a window that CATClient observes, as observables.
using System;
using System.Reactive.Linq;
using System.Windows.Input;

namespace System.Windows
{
    public static class EventsMixin
    {
        public static WindowEvents Events(this Window window) => new WindowEvents(window);
    }

    public class WindowEvents
    {
        private readonly Window _window;

        public WindowEvents(Window window)
        {
            _window = window;
        }

        public IObservable<KeyEventArgs> KeyUp => Observable.FromEventPattern<KeyEventHandler, KeyEventArgs>(
            h => _window.KeyUp += h, h => _window.KeyUp -= h).Select(e => e.EventArgs);

        public IObservable<EventArgs> Closed => Observable.FromEventPattern<EventHandler, EventArgs>(
            h => _window.Closed += h, h => _window.Closed -= h).Select(e => e.EventArgs);
    }
}

// Stand-in for CefSharp.Wpf (not served): a browser engine is not rebuilt; this control lets the code run.
// Setting Address shows the address and reports a finished load (no network), as the engine would from its own thread.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : ContentControl, IWebBrowser
    {
        public static readonly DependencyProperty AddressProperty = DependencyProperty.Register(
            nameof(Address), typeof(string), typeof(ChromiumWebBrowser),
            new PropertyMetadata(null, (d, e) => ((ChromiumWebBrowser)d).OnAddressChanged((string)e.NewValue)));

        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        public string Address
        {
            get => (string)GetValue(AddressProperty);
            set => SetValue(AddressProperty, value);
        }

        public ILifeSpanHandler LifeSpanHandler { get; set; }

        public void Load(string url) => Address = url;

        private void OnAddressChanged(string address)
        {
            Content = address;
            Task.Run(() =>
            {
                LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(true));
                FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs());
                LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(false));
            });
        }
    }
}

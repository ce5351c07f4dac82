using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PrinoVan.ViewModel;
using ReactiveUI;

namespace PrinoVan.View
{
    /// <summary>
    /// Interaction logic for NfcTransmissionWindow.xaml
    /// </summary>
    public partial class NfcTransmissionWindow : ReactiveWindow<NfcTransmissionViewModel>
    {
        public NfcTransmissionWindow()
        {
            InitializeComponent();
            ViewModel = new NfcTransmissionViewModel();
            DataContext = ViewModel;

            this.WhenActivated(disposables =>
            {
                // Runs on every activation of this window, not just the first one.
                App.CloseLauncher();

                // A null bitmap clears the image.
                this.OneWayBind(ViewModel, vm => vm.Bitmap, v => v.image.Source, ToImageSource)
                    .DisposeWith(disposables);

                this.OneWayBind(ViewModel, vm => vm.Readers, v => v.readersComboBox.ItemsSource)
                    .DisposeWith(disposables);
                // SelectedItem is typed as object, so it is cast back to the string reader name.
                this.Bind(ViewModel, vm => vm.SelectedReader, v => v.readersComboBox.SelectedItem, x => x, x => (string)x)
                    .DisposeWith(disposables);
                // A null or empty reader list shows the "no reader" text.
                this.OneWayBind(ViewModel, vm => vm.Readers, v => v.noReaderTextBlock.Visibility,
                        x => x is { Length: > 0 } ? Visibility.Collapsed : Visibility.Visible)
                    .DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.RefreshReaders, v => v.refreshReadersButton)
                    .DisposeWith(disposables);

                this.OneWayBind(ViewModel, vm => vm.Progress, v => v.progressBar.Value, x => x)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.SecondsRemainingText, v => v.secondsRemainingTextBlock.Text)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.Status, v => v.statusTextBlock.Text)
                    .DisposeWith(disposables);

                this.BindCommand(ViewModel, vm => vm.Retransmit, v => v.retransmitButton)
                    .DisposeWith(disposables);
                // Enabled only while a bitmap exists. A new command is created on every
                // activation.
                openImageButton.Command = ReactiveCommand.Create(() => ViewModel.OpenImageFile(),
                    ViewModel.WhenAnyValue(vm => vm.Bitmap).Select(x => x != null));
            });
        }

        /// <summary>
        /// Converts a GDI+ bitmap to a WPF image by encoding it as PNG in memory.
        /// </summary>
        private static ImageSource ToImageSource(Bitmap bitmap)
        {
            if (bitmap is null)
            {
                return null;
            }

            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                stream.Position = 0;
                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                // OnLoad reads the whole stream in EndInit, so disposing the stream at the end of
                // the using block is fine.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = stream;
                bitmapImage.EndInit();
                // A frozen image can be used from other threads.
                bitmapImage.Freeze();
                return bitmapImage;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            ViewModel.Cleanup();
        }
    }
}

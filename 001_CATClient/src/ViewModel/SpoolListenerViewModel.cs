/*
 * Wraps a spool listener config for display, with a warning that is visible when the configured
 * printer cannot be found. The visibility is recomputed on every read, and a change to PrinterName
 * on the config re-raises it so the binding refreshes. The edit command opens the modal edit
 * window on the same config.
 */
using System.Reactive;
using System.Windows;
using PrinoVan.Model;
using PrinoVan.View;
using ReactiveUI;

namespace PrinoVan.ViewModel
{
    public class SpoolListenerViewModel : ReactiveObject
    {
        public SpoolListenerConfig SpoolListenerConfig { get; }

        public Visibility PrinterWarningVisibility => 
            SpoolListenerConfig.DoesPrinterExist() ? Visibility.Collapsed : Visibility.Visible;

        public ReactiveCommand<Unit, Unit> EditCommand { get; }

        public SpoolListenerViewModel(SpoolListenerConfig spoolListenerConfig)
        {
            SpoolListenerConfig = spoolListenerConfig;
            EditCommand = ReactiveCommand.Create(() =>
            {
                new SpoolListenerConfigEditWindow().ShowDialog(spoolListenerConfig);
            });

            SpoolListenerConfig.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(SpoolListenerConfig.PrinterName))
                    this.RaisePropertyChanged(nameof(PrinterWarningVisibility));
            };
        }
    }
}

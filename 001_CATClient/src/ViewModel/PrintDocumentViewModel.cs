/*
 * Backs a print dialog that lists installed printers (filtered with OnlyNonCatPrinters) for the
 * user to pick from. It reports the outcome through DialogResult and a close callback supplied by
 * the view. The list is loaded once at construction and again each time RefreshPrinters runs.
 */
using System;
using System.Windows.Input;
using PrinoVan.Enums;
using PrinoVan.Service.PrinterManager;
using ReactiveUI;

namespace PrinoVan.ViewModel
{
    public class PrintDocumentViewModel : ReactiveObject
    {
        private string[] _printers;
        private string _selectedPrinter;
        public string[] Printers { get => _printers; set => this.RaiseAndSetIfChanged(ref _printers, value); }
        public string SelectedPrinter { get => _selectedPrinter; set => this.RaiseAndSetIfChanged(ref _selectedPrinter, value); }

        public ICommand RefreshPrinters { get; }
        public ICommand PrintCommand { get; }
        public ICommand CancelCommand { get; }
        public Action CloseAction { get; }
        public bool DialogResult { get; set; }

        public PrintDocumentViewModel(Action closeAction)
        {
            CloseAction = closeAction;

            RefreshPrinters = ReactiveCommand.Create(RefreshPrintersImpl);
            PrintCommand = ReactiveCommand.Create(() =>
            {
                // DialogResult is set before CloseAction runs, so a caller reading it after the
                // close sees true; cancel leaves it at false.
                DialogResult = true;
                CloseAction();
            });
            CancelCommand = ReactiveCommand.Create(() =>
            {
                CloseAction();
            });
            RefreshPrintersImpl();
        }

        private void RefreshPrintersImpl()
        {
            // Sets the backing field and raises the change notification by hand rather than going
            // through the property setter.
            _printers = PrinterManagerBase.GetInstalledPrinters(PrinterFilter.OnlyNonCatPrinters);
            this.RaisePropertyChanged(nameof(Printers));
        }
    }
}

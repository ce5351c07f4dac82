/*
 * Wraps one LprPrinterQueue for display and offers an edit command that opens a modal edit window
 * for that queue.
 */
using System.Reactive;
using PrinoVan.Model;
using PrinoVan.View;
using ReactiveUI;

namespace PrinoVan.ViewModel
{
    public class LprPrinterQueueViewModel : ReactiveObject
    {
        public LprPrinterQueue LprPrinterQueue { get; }
        public ReactiveCommand<Unit, Unit> EditCommand { get; }

        public LprPrinterQueueViewModel(LprPrinterQueue lprPrinterQueue)
        {
            LprPrinterQueue = lprPrinterQueue;
            // A new edit window is built on each run of the command and receives the same queue
            // instance this view model holds.
            EditCommand = ReactiveCommand.Create(() => { new LprPrinterQueueEditWindow().ShowDialog(lprPrinterQueue); });
        }
    }
}

/*
 * Drives a modal edit dialog for one LPR printer queue, using the queue's begin/end/cancel edit
 * methods as a transaction. Callers must call SetCloseAction and BeginEdit before either command
 * runs, because both commands dereference Queue and _closeAction. Save returns true to the close
 * callback and Cancel returns false.
 */
using System;
using System.IO;
using System.Reactive;
using System.Windows;
using PrinoVan.Model;
using PrinoVan.Utils;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace PrinoVan.ViewModel
{
    public class LprPrinterQueueEditWindowViewModel : ReactiveObject
    {
        private Action<bool> _closeAction;

        [Reactive]
        public LprPrinterQueue Queue { get; set; }

        public ReactiveCommand<Unit, Unit> SaveCommand { get; }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; }

        public LprPrinterQueueEditWindowViewModel()
        {
            SaveCommand = ReactiveCommand.Create(() =>
            {
                // Checks run in order and stop at the first empty field; each failure shows an
                // error box and returns, so the dialog stays open and the edit is neither
                // committed nor cancelled.
                if (String.IsNullOrEmpty(Queue.QueueName))
                {
                    MessageBox.Show("The Queue Name cannot be empty", "Invalid Queue Name",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (String.IsNullOrEmpty(Queue.InterfaceToken))
                {
                    MessageBox.Show("The Interface Token cannot be empty", "Invalid Interface Token",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                Queue.EndEdit();
                _closeAction(true);
            });
            CancelCommand = ReactiveCommand.Create(() =>
            {
                // Rolls back changes made since BeginEdit before closing with false.
                Queue.CancelEdit();
                _closeAction(false);
            });
        }

        public void SetCloseAction(Action<bool> closeAction)
        {
            _closeAction = closeAction;
        }

        public void BeginEdit(LprPrinterQueue queue)
        {
            Queue = queue;
            Queue.BeginEdit();
        }
    }
}

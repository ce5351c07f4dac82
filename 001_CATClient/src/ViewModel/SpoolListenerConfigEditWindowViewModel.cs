/*
 * Edits a spool listener config inside the config's begin/end/cancel edit transaction.
 * SetCloseAction and BeginEdit must come before either command. Save runs its checks in order and
 * stops at the first failure, leaving the dialog open. The checks are: printer name not empty,
 * token not empty, printer exists, then an asynchronous interface-token check. Only when all pass
 * does it commit and close with true. Cancel rolls back and closes with false.
 */
using System;
using System.IO;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows;
using PrinoVan.Model;
using PrinoVan.Utils;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace PrinoVan.ViewModel
{
    public class SpoolListenerConfigEditWindowViewModel : ReactiveObject
    {
        private Action<bool> _closeAction;

        [Reactive]
        public SpoolListenerConfig SpoolListenerConfig { get; set; }

        public ReactiveCommand<Unit, Unit> SaveCommand { get; }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; }

        public SpoolListenerConfigEditWindowViewModel()
        {
            SaveCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                if (String.IsNullOrEmpty(SpoolListenerConfig.PrinterName))
                {
                    MessageBox.Show("The Printer Name cannot be empty", "Invalid Printer Name", MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                if (String.IsNullOrEmpty(SpoolListenerConfig.InterfaceToken))
                {
                    MessageBox.Show("The Interface Token cannot be empty", "Invalid Interface Token", MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                if (!SpoolListenerConfig.DoesPrinterExist())
                {
                    MessageBox.Show("The Printer could not be found", "Printer not found",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // A false result ends the save here with no message from this code.
                // ConfigureAwait(true) resumes on the UI thread, where EndEdit and the close
                // callback then run.
                if (!await UiUtils.CheckIfInterfaceTokenExistsForImport(SpoolListenerConfig.InterfaceToken)
                    .ConfigureAwait(true))
                    return;


                SpoolListenerConfig.EndEdit();
                _closeAction(true);
            });
            CancelCommand = ReactiveCommand.Create(() =>
            {
                SpoolListenerConfig.CancelEdit();
                _closeAction(false);
            });
        }

        public void SetCloseAction(Action<bool> closeAction)
        {
            _closeAction = closeAction;
        }

        public void BeginEdit(SpoolListenerConfig config)
        {
            SpoolListenerConfig = config;
            SpoolListenerConfig.BeginEdit();
        }
    }
}

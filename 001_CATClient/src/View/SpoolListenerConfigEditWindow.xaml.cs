/*
 * Shows a modal dialog for editing a SpoolListenerConfig's printer name and interface token.
 * ShowDialog passes the config to the view model's BeginEdit, registers a close action and opens
 * the window. The save and cancel commands close it through that action. The dialog result is
 * returned unchanged, with no rollback in this class.
 */
using PrinoVan.Model;
using PrinoVan.ViewModel;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using Ookii.Dialogs.Wpf;
using System.Reactive.Subjects;
using System.Windows.Forms;

namespace PrinoVan.View
{
    /// <summary>
    /// SpoolListenerConfigEditWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class SpoolListenerConfigEditWindow : ReactiveWindow<SpoolListenerConfigEditWindowViewModel>
    {
        public SpoolListenerConfigEditWindow()
        {
            InitializeComponent();
            ViewModel = new SpoolListenerConfigEditWindowViewModel();
            DataContext = ViewModel;

            // The bindings exist only while the window is active and are disposed with the
            // disposables on deactivation.
            this.WhenActivated(disposables =>
            {
                this.Bind(ViewModel, vm => vm.SpoolListenerConfig.PrinterName, v => v.printerNameTextBox.Text)
                    .DisposeWith(disposables);

                this.Bind(ViewModel, vm => vm.SpoolListenerConfig.InterfaceToken, v => v.interfaceTokenTextBox.Text)
                    .DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.SaveCommand, v => v.okButton)
                    .DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.CancelCommand, v => v.cancelButton)
                    .DisposeWith(disposables);
            });
        }

        public bool? ShowDialog(SpoolListenerConfig config)
        {
            ViewModel.BeginEdit(config);
            // The close action is registered on every call, before the blocking base.ShowDialog.
            // It sets DialogResult, which is the value returned below, then closes the window.
            ViewModel.SetCloseAction(result =>
            {
                DialogResult = result;
                Close();
            });
            return base.ShowDialog();
        }
    }
}

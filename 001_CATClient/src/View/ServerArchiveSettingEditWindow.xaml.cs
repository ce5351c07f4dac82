/*
 * Shows a modal dialog for editing a ServerArchiveSetting. ShowDialog hands the setting to the
 * view model's BeginEdit and then opens the window. While the window is active, text boxes are
 * bound two-way to the setting's interface token and target path and to the view model's daily
 * execution time, and the three buttons are bound to the browse, save and cancel commands. The
 * view model ends the dialog through the DoClose delegate, whose result becomes the value
 * ShowDialog returns.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Ookii.Dialogs.Wpf;
using ReactiveUI;

using PrinoVan.Model;
using PrinoVan.ViewModel;
using System.Windows.Forms;
using System.Reactive.Disposables;

namespace PrinoVan.View
{
    /// <summary>
    /// ServerArchiveSettingEditWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class ServerArchiveSettingEditWindow : ReactiveWindow<ServerArchiveSettingEditWindowViewModel>
    {
        public ServerArchiveSettingEditWindow()
        {
            InitializeComponent();
            ViewModel = new ServerArchiveSettingEditWindowViewModel();
            DataContext = ViewModel;
            // DoClose is set once in the constructor, so the commands can close the window on any
            // later ShowDialog call; the value passed here is what base.ShowDialog returns to the
            // caller.
            ViewModel.DoClose = result =>
            {
                DialogResult = result;
                Close();
            };

            // Bindings are created each time the window activates and are disposed together on
            // deactivation, so they do not pile up.
            this.WhenActivated(disposables =>
            {
                this.Bind(ViewModel, vm => vm.ServerArchiveSetting.InterfaceToken, v => v.interfaceTokenTextBox.Text)
                    .DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.ServerArchiveSetting.TargetPath, v => v.targetPathTextBox.Text)
                    .DisposeWith(disposables);
                // The execution time binds to a view-model property, not to the setting itself
                // like the two fields above.
                this.Bind(ViewModel, vm => vm.DailyExecutionTime, v => v.dailyExecutionTimeTextBox.Text)
                    .DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.BrowseTargetCommand, v => v.browseTargetButton)
                    .DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.SaveCommand, v => v.okButton)
                    .DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.CancelCommand, v => v.cancelButton)
                    .DisposeWith(disposables);
            });
        }

        public bool? ShowDialog(ServerArchiveSetting serverArchiveSetting)
        {
            // BeginEdit must run before base.ShowDialog, which blocks until the window closes.
            ViewModel.BeginEdit(serverArchiveSetting);
            var result = base.ShowDialog();
            // Closed without OK: the setting keeps its values from before editing (and is saved again)
            serverArchiveSetting.CancelEdit();
            return result;
        }
    }
}

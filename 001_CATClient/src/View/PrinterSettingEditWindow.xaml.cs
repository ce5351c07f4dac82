/*
 * Dialog code-behind for editing one printer setting: it creates its own view model, and on
 * activation it two-way binds the setting's fields to the controls and wires the refresh, save and
 * cancel commands to buttons. Callers use the ShowDialog overload below, which hands the setting
 * and the settings list to the view model before the modal loop starts and calls CancelEdit after
 * it ends.
 */
namespace PrinoVan.View
{
using PrinoVan.Model;
using PrinoVan.ViewModel;
using ReactiveUI;
using System.Windows;
using System.Windows.Controls;
using System.Reactive.Disposables;
using System.Reactive.Linq;

    /// <summary>
    /// PrinterSettingEditWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class PrinterSettingEditWindow : ReactiveWindow<PrinterSettingEditWindowViewModel>
    {
        public PrinterSettingEditWindow()
        {
            InitializeComponent();

            ViewModel = new PrinterSettingEditWindowViewModel();
            DataContext = ViewModel;

            this.WhenActivated(disposables =>
            {
                this.Bind(ViewModel, vm => vm.PrinterSetting.Name, v => v.printerNameTextBox.Text)
                    .DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.PrinterSetting.InterfaceToken, v => v.interfaceTokenTextBox.Text)
                    .DisposeWith(disposables);
                // IsChecked is a bool?, so the value going back to the setting is unwrapped with
                // .Value, while the setting's value reaches the checkbox unchanged.
                this.Bind(ViewModel, vm => vm.PrinterSetting.PrintOnUpload, v => v.printOnUploadCheckBox.IsChecked, x => x, x => x.Value)
                    .DisposeWith(disposables);
                // SelectedItem is typed object, so the cast back to the setting only succeeds when
                // the selected item is a string or null.
                this.Bind(ViewModel, vm => vm.PrinterSetting.RelayPrinter, v => v.printersComboBox.SelectedItem,x=>x,x=>(string)x)
                    .DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.PrinterSetting.RegisterForFileType, v => v.registerFileTypeTextBox.Text)
                    .DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.PrinterSetting.EnablePdfPrinter, v => v.enablePdfPrinterCheckBox.IsChecked)
                    .DisposeWith(disposables);


                this.BindCommand(ViewModel, vm => vm.RefreshPrintersCommand, v => v.refreshPrintersButton)
                    .DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.SaveCommand, v => v.okButton)
                    .DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.CancelCommand, v => v.cancelButton)
                    .DisposeWith(disposables);

                // DoClose is reassigned on every activation; the view model calls it with the
                // dialog result, which closes the window and becomes the value returned by
                // ShowDialog.
                ViewModel.DoClose = result =>
                {
                    DialogResult = result;
                    Close();
                };
            });
        }

        public bool? ShowDialog(PrinterSetting printerSetting, DynamicData.SourceList<PrinterSetting> printerSettings)
        {
            // BeginEdit has to run before the window is shown so that the bound controls already
            // point at the setting being edited.
            ViewModel.BeginEdit(printerSetting, printerSettings);
            var result = this.ShowDialog();
            // Closed without OK: the setting keeps its values from before editing (and is saved again)
            printerSetting.CancelEdit();
            return result;
        }
    }
}

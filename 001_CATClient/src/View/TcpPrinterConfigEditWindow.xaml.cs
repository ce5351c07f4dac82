/*
 * Shows a modal dialog for editing a TCP printer configuration held by a
 * TcpPrinterConfigViewModel. Two radio buttons choose LPR or raw mode. The matching flag shows
 * either the queue-name panel or the incoming-port panel. Passthrough settings and the interface
 * token bind straight to the wrapped configuration. The close delegate goes into the view-model
 * constructor. When the result is not OK, ShowDialog rolls the configuration back and notifies the
 * wrapper.
 */
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Reactive;
using System.Windows;
using System.Windows.Controls;
using PrinoVan.Model;
using PrinoVan.ViewModel;

namespace PrinoVan.View
{
    /// <summary>
    /// TcpPrinterConfigEditWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class TcpPrinterConfigEditWindow : ReactiveWindow<TcpPrinterConfigEditWindowViewModel>
    {
        public TcpPrinterConfigEditWindow()
        {
            InitializeComponent();
            ViewModel = new TcpPrinterConfigEditWindowViewModel(result =>
            {
                DialogResult = result;
                Close();
            });
            DataContext = ViewModel;
            this.WhenActivated((Action<IDisposable> disposables) =>
            {
                // IsChecked
                this.Bind(ViewModel, vm => vm.IsLprChecked, v => v.lprRadioButton.IsChecked);

                this.Bind(ViewModel, vm => vm.IsRawChecked, v => v.rawRadioButton.IsChecked);

                // The converter maps true to Visible and false to Collapsed, so a hidden panel
                // takes no layout space. With IsLprChecked true, the queue-name panel shows.
                this.OneWayBind(ViewModel, vm => vm.IsLprChecked, v => v.queueNameStackPanel.Visibility,
                    x => x ? Visibility.Visible : Visibility.Collapsed);

                this.OneWayBind(ViewModel, vm => vm.IsRawChecked, v => v.incomingPortStackPanel.Visibility,
                    x => x ? Visibility.Visible : Visibility.Collapsed);

                // The queue name and both ports bind to view-model properties. The token and
                // passthrough fields below go through TcpPrinterConfigViewModel to
                // TcpPrinterConfig directly.
                this.Bind(ViewModel, vm => vm.LprQueueName, v => v.queueNameTextBox.Text);

                this.Bind(ViewModel, vm => vm.RawIncomingPort, x => x.incomingPortTextBox.Text);

                this.Bind(ViewModel, vm => vm.TcpPrinterConfigViewModel.TcpPrinterConfig.InterfaceToken, x => x.interfaceToken.Text);

                this.Bind(ViewModel, vm => vm.TcpPrinterConfigViewModel.TcpPrinterConfig.PassthroughModeEnabled, x => x.PassthroughModeCheckBox.IsChecked);

                this.Bind(ViewModel, vm => vm.TcpPrinterConfigViewModel.TcpPrinterConfig.PassthroughIPAddress, x => x.passthroughModeIPTextBox.Text);

                this.Bind(ViewModel, vm => vm.PassthroughPort, x => x.passthroughModePortTextBox.Text);

                // command
                this.BindCommand(ViewModel, vm => vm.SaveCommand, v => v.okButton);
                this.BindCommand(ViewModel, vm => vm.CancelCommand, v => v.cancelButton);
            });
        }

        public bool? ShowDialog(TcpPrinterConfigViewModel tcpPrinterConfig)
        {
            ViewModel.BeginEdit(tcpPrinterConfig);
            var result = base.ShowDialog();
            // Both false and null fail this test, so closing the window without the view model
            // setting a result also triggers the rollback.
            if (result != true)
            {
                // Cancelled or closed without OK: the configuration keeps its values from before editing
                tcpPrinterConfig.TcpPrinterConfig.CancelEdit();
                // This is called only after CancelEdit, so it runs against the restored values.
                tcpPrinterConfig.FirstColumnValueChanged(null);
            }
            return result;
        }
    }
}

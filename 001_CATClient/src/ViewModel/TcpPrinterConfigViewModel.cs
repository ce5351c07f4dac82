/*
 * Wraps a TCP printer config for a list row. The first column shows the incoming port for a raw
 * config, the queue name for an LPR config, and an empty string for any other type. A value pushed
 * through FirstColumnValueChanged overrides that text and raises change notification. The edit
 * command opens the edit window with this view model.
 */
using System.Reactive;
using PrinoVan.Model.TcpPrinterConfig;
using PrinoVan.View;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace PrinoVan.ViewModel
{
    public class TcpPrinterConfigViewModel : ReactiveObject
    {
        [Reactive] public TcpPrinterConfigBase TcpPrinterConfig { get; set; }
        
        public ReactiveCommand<Unit, Unit> EditCommand { get; }

        private string m_firstColumnValue;

        public string FirstColumnValue
        {
            get
            {
                // Any non-null override, even an empty string, takes precedence; only null falls
                // back to the config's own value.
                if (m_firstColumnValue != null)
                    return m_firstColumnValue;
                if (TcpPrinterConfig is RawTcpPrinterConfig rawTcpPrinterConfig)
                    return rawTcpPrinterConfig.IncomingPort.ToString();
                if (TcpPrinterConfig is LprTcpPrinterConfig lprTcpPrinterConfig)
                    return lprTcpPrinterConfig.QueueName;

                return "";
            }
        }

        public TcpPrinterConfigViewModel(TcpPrinterConfigBase tcpPrinterConfig)
        {
            TcpPrinterConfig = tcpPrinterConfig;
            
            EditCommand = ReactiveCommand.Create(() =>
            {
                var tcpPrinterConfigEditWindow = new TcpPrinterConfigEditWindow();
                tcpPrinterConfigEditWindow.ShowDialog(this);
            });
        }

        public void FirstColumnValueChanged(string value)
        {
            m_firstColumnValue = value;
            this.RaisePropertyChanged(nameof(FirstColumnValue));
        }
    }
}

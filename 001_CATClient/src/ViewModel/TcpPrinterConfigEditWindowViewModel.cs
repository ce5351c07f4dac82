/*
 * Backs the dialog that edits the TCP printer configuration held by a TcpPrinterConfigViewModel.
 * BeginEdit copies the current config into text fields and the Raw/LPR flags. While editing, the
 * value for the checked protocol is passed to FirstColumnValueChanged as it changes. SaveCommand
 * validates the ports, builds a new config of the chosen subtype from the old one and replaces it.
 * BeginEdit must run before any flag or field setter, since those setters dereference
 * TcpPrinterConfigViewModel.
 */
using System;
using System.Reactive;
using System.Windows;
using PrinoVan.Enums;
using PrinoVan.Model.TcpPrinterConfig;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace PrinoVan.ViewModel
{
    public class TcpPrinterConfigEditWindowViewModel : ReactiveObject
    {
        [Reactive] public TcpPrinterConfigViewModel TcpPrinterConfigViewModel { get; private set; }

        /// <summary>
        /// Supplied by the view and called by both commands: true after a successful save, false on
        /// cancel.
        /// </summary>
        private readonly Action<bool?> _closeAction;

        private bool m_isLprChecked;
        private bool m_isRawChecked;
        private string m_rawIncomingPort;
        private string m_lprQueueName;
        [Reactive] public string PassthroughPort { get; set; }

        /// <summary>
        /// Turning this flag on passes the current queue name to FirstColumnValueChanged; turning
        /// it off passes nothing.
        /// </summary>
        public bool IsLprChecked
        {
            get => this.m_isLprChecked;
            set
            {
                this.RaiseAndSetIfChanged(ref this.m_isLprChecked, value);
                if (value)
                {
                    this.TcpPrinterConfigViewModel.FirstColumnValueChanged(this.LprQueueName);
                }
            }
        }

        public bool IsRawChecked
        {
            get => this.m_isRawChecked;
            set
            {
                this.RaiseAndSetIfChanged(ref this.m_isRawChecked, value);
                if (value)
                {
                    this.TcpPrinterConfigViewModel.FirstColumnValueChanged(this.RawIncomingPort);
                }
            }
        }

        /// <summary>
        /// The getter reports Lpr whenever Raw is unchecked, including when neither flag is set.
        /// The setter turns on the chosen flag before clearing the other, so only the chosen
        /// protocol's value is passed on.
        /// </summary>
        public TcpPrinterProtocol Protocol
        {
            get => this.IsRawChecked ? TcpPrinterProtocol.Raw : TcpPrinterProtocol.Lpr;
            set
            {
                if (value == TcpPrinterProtocol.Raw)
                {
                    this.IsRawChecked = true;
                    this.IsLprChecked = false;
                }
                else
                {
                    this.IsLprChecked = true;
                    this.IsRawChecked = false;
                }
            }
        }

        /// <summary>
        /// Only the field for the checked protocol forwards its edits; the other field changes
        /// silently.
        /// </summary>
        public string RawIncomingPort
        {
            get => this.m_rawIncomingPort;
            set
            {
                this.RaiseAndSetIfChanged(ref this.m_rawIncomingPort, value);
                if (this.IsRawChecked)
                {
                    this.TcpPrinterConfigViewModel.FirstColumnValueChanged(value);
                }
            }
        }

        public string LprQueueName
        {
            get => this.m_lprQueueName;
            set
            {
                this.RaiseAndSetIfChanged(ref this.m_lprQueueName, value);
                if (this.IsLprChecked)
                {
                    this.TcpPrinterConfigViewModel.FirstColumnValueChanged(value);
                }
            }
        }

        public ReactiveCommand<Unit, Unit> SaveCommand { get; }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; }

        public TcpPrinterConfigEditWindowViewModel(Action<bool?> closeAction)
        {
            this._closeAction = closeAction;

            this.SaveCommand = ReactiveCommand.Create(() =>
            {
                TcpPrinterConfigBase result;
                // Builds a fresh object of the chosen subtype from the existing config. The queue
                // name is taken as typed, with no checks.
                if (this.Protocol == TcpPrinterProtocol.Lpr)
                {
                    result = new LprTcpPrinterConfig(this.TcpPrinterConfigViewModel.TcpPrinterConfig)
                        {QueueName = this.LprQueueName};
                }
                else
                {
                    // Ports must parse and lie between 1 and 65535 (ushort.MaxValue). For example,
                    // "0" or "70000" is rejected with a message, and the dialog stays open with
                    // nothing replaced.
                    if (!int.TryParse(this.RawIncomingPort, out var incomingPortVal) || incomingPortVal < 1 ||
                        incomingPortVal > ushort.MaxValue)
                    {
                        MessageBox.Show(
                            $"The Incoming Port must be a number between 1 and {ushort.MaxValue}");
                        return;
                    }

                    result = new RawTcpPrinterConfig(this.TcpPrinterConfigViewModel.TcpPrinterConfig)
                        {IncomingPort = incomingPortVal};
                }

                // The passthrough port is validated and copied only when passthrough mode is
                // enabled on the config being edited.
                if (this.TcpPrinterConfigViewModel.TcpPrinterConfig.PassthroughModeEnabled)
                {
                    if (!int.TryParse(this.PassthroughPort, out var passthroughPortVal) || passthroughPortVal < 1 ||
                        passthroughPortVal > ushort.MaxValue)
                    {
                        MessageBox.Show(
                            $"The Passthrough Port must be a number between 1 and {ushort.MaxValue}");
                        return;
                    }

                    result.PassthroughPort = passthroughPortVal;
                }

                // Reached only after every check has passed; a failed check returns before the
                // config is replaced.
                this.TcpPrinterConfigViewModel.TcpPrinterConfig = result;
                this.TcpPrinterConfigViewModel.FirstColumnValueChanged(null);

                this._closeAction(true);
            });

            // Cancel only invokes the close action with false.
            this.CancelCommand = ReactiveCommand.Create(() => { this._closeAction(false); });
        }

        /// <summary>
        /// Fields are filled before Protocol is set, so the flag that turns on passes along the
        /// value just loaded. A config that is neither Raw nor LPR leaves both fields as they were.
        /// </summary>
        public void BeginEdit(TcpPrinterConfigViewModel tcpPrinterConfig)
        {
            this.TcpPrinterConfigViewModel = tcpPrinterConfig;
            tcpPrinterConfig.TcpPrinterConfig.BeginEdit();

            if (tcpPrinterConfig.TcpPrinterConfig is RawTcpPrinterConfig raw)
            {
                this.RawIncomingPort = raw.IncomingPort.ToString();
                this.LprQueueName = "";
            }
            else if (tcpPrinterConfig.TcpPrinterConfig is LprTcpPrinterConfig lpr)
            {
                this.RawIncomingPort = "";
                this.LprQueueName = lpr.QueueName;
            }

            this.PassthroughPort = tcpPrinterConfig.TcpPrinterConfig.PassthroughPort.ToString();

            this.Protocol = tcpPrinterConfig.TcpPrinterConfig.TcpPrinterProtocol;
        }
    }
}

/*
 * Holds raw TCP printer settings on top of the shared TCP printer configuration. It adds an
 * incoming port that is serialized to JSON, raises change notifications, counts in equality checks
 * and is restored when an edit is cancelled.
 */
using PrinoVan.Enums;
using Newtonsoft.Json;
using ReactiveUI.Fody.Helpers;

namespace PrinoVan.Model.TcpPrinterConfig
{
    public class RawTcpPrinterConfig : TcpPrinterConfigBase
    {
        /// <summary>
        /// TCP port to listen on.
        /// </summary>
        [Reactive, JsonProperty]
        public int IncomingPort { get; set; }

        public RawTcpPrinterConfig() : base( TcpPrinterProtocol.Raw) {}
        public RawTcpPrinterConfig( TcpPrinterConfigBase configBase): base( TcpPrinterProtocol.Raw, configBase) {}

        public static RawTcpPrinterConfig CreateDefault()
        {
            // InterfaceToken comes from the default printer and stays null when none is set.
            // IncomingPort keeps its int default of 0.
            return new RawTcpPrinterConfig() {
                InterfaceToken = PrinterSetting.DefaultCatPrinter?.InterfaceToken
            };
        }

        /// <summary>
        /// Compares only the port; other must be a RawTcpPrinterConfig, or the cast throws.
        /// </summary>
        protected override bool IsSameCore( TcpPrinterConfigBase other)
            => IncomingPort == ((RawTcpPrinterConfig) other).IncomingPort;

        protected override void OnCancelEdit()
            => IncomingPort = ((RawTcpPrinterConfig) _editableOriginalState).IncomingPort;
    }
}

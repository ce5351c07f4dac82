/*
 * Holds LPR printer settings on top of the shared TCP printer configuration. It adds a queue name
 * that is serialized to JSON, raises change notifications, counts in equality checks and is
 * restored when an edit is cancelled.
 */
using PrinoVan.Enums;
using Newtonsoft.Json;
using ReactiveUI.Fody.Helpers;

namespace PrinoVan.Model.TcpPrinterConfig
{
    public class LprTcpPrinterConfig : TcpPrinterConfigBase
    {
        /// <summary>
        /// Queue name to specify to send the job to.
        /// </summary>
        [Reactive, JsonProperty]
        public string QueueName { get; set; }

        public LprTcpPrinterConfig() : base( TcpPrinterProtocol.Lpr) {}
        public LprTcpPrinterConfig( TcpPrinterConfigBase configBase): base( TcpPrinterProtocol.Lpr, configBase) {}

        public static LprTcpPrinterConfig CreateDefault()
        {
            return new LprTcpPrinterConfig() {};
        }
        
        /// <summary>
        /// Compares only the queue name; other must be an LprTcpPrinterConfig, or the cast throws
        /// InvalidCastException.
        /// </summary>
        protected override bool IsSameCore( TcpPrinterConfigBase other)
            => QueueName == ((LprTcpPrinterConfig) other).QueueName;

        /// <summary>
        /// Takes the queue name back from the _editableOriginalState snapshot, which must be an
        /// LprTcpPrinterConfig.
        /// </summary>
        protected override void OnCancelEdit()
            => QueueName = ((LprTcpPrinterConfig) _editableOriginalState).QueueName;
    }
}

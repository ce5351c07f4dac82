using PrinoVan.Enums;
using PrinoVan.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace PrinoVan.Model.TcpPrinterConfig
{
    /// <summary>
    /// Settings every TCP printer configuration shares. Read as <see cref="RawTcpPrinterConfig"/> or
    /// <see cref="LprTcpPrinterConfig"/> by <see cref="TcpPrinterConfigConverter"/>, chosen by <see cref="TcpPrinterProtocol"/>.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    [JsonConverter(typeof(TcpPrinterConfigConverter))]
    public class TcpPrinterConfigBase : ReactiveObject
    {
        [JsonProperty, JsonConverter(typeof(StringEnumConverter))]
        public TcpPrinterProtocol TcpPrinterProtocol { get; private set; }

        /// <summary>
        /// Interface token the received jobs are uploaded with.
        /// </summary>
        [Reactive, JsonProperty]
        public string InterfaceToken { get; set; }

        /// <summary>
        /// Forward the received jobs to another printer as well.
        /// </summary>
        [Reactive, JsonProperty]
        public bool PassthroughModeEnabled { get; set; }

        /// <summary>
        /// IP address or host name of the printer to forward to.
        /// </summary>
        [Reactive, JsonProperty]
        public string PassthroughIPAddress { get; set; }

        /// <summary>
        /// TCP port of the printer to forward to.
        /// </summary>
        [Reactive, JsonProperty]
        public int PassthroughPort { get; set; }

        protected TcpPrinterConfigBase _editableOriginalState;

        public TcpPrinterConfigBase() {}

        protected TcpPrinterConfigBase(TcpPrinterProtocol tcpPrinterProtocol)
        {
            TcpPrinterProtocol = tcpPrinterProtocol;
        }

        protected TcpPrinterConfigBase(TcpPrinterProtocol tcpPrinterProtocol, TcpPrinterConfigBase configBase) : this(tcpPrinterProtocol)
        {
            InterfaceToken = configBase.InterfaceToken;
            PassthroughModeEnabled = configBase.PassthroughModeEnabled;
            PassthroughIPAddress = configBase.PassthroughIPAddress;
            PassthroughPort = configBase.PassthroughPort;
        }

        public static TcpPrinterConfigBase CreateDefaultFromProtocol(TcpPrinterProtocol protocol)
        {
            switch (protocol)
            {
                case TcpPrinterProtocol.Lpr:
                    return LprTcpPrinterConfig.CreateDefault();
                case TcpPrinterProtocol.Raw:
                    return RawTcpPrinterConfig.CreateDefault();
                default:
                    return null;
            }
        }

        public TcpPrinterConfigBase Clone()
        {
            return (TcpPrinterConfigBase)MemberwiseClone();
        }

        public bool IsSame(TcpPrinterConfigBase other)
        {
            return other != null
                && GetType() == other.GetType()
                && TcpPrinterProtocol == other.TcpPrinterProtocol
                && InterfaceToken == other.InterfaceToken
                && PassthroughModeEnabled == other.PassthroughModeEnabled
                && PassthroughIPAddress == other.PassthroughIPAddress
                && PassthroughPort == other.PassthroughPort
                && IsSameCore(other);
        }

        /// <summary>
        /// Compares the settings of the derived type; <paramref name="other"/> has the same type as this.
        /// </summary>
        protected virtual bool IsSameCore(TcpPrinterConfigBase other) => true;

        public void BeginEdit()
        {
            _editableOriginalState = Clone();
        }

        public void CancelEdit()
        {
            InterfaceToken = _editableOriginalState.InterfaceToken;
            PassthroughModeEnabled = _editableOriginalState.PassthroughModeEnabled;
            PassthroughIPAddress = _editableOriginalState.PassthroughIPAddress;
            PassthroughPort = _editableOriginalState.PassthroughPort;
            OnCancelEdit();
        }

        /// <summary>
        /// Restores the settings of the derived type from <see cref="_editableOriginalState"/>.
        /// </summary>
        protected virtual void OnCancelEdit() {}
    }
}

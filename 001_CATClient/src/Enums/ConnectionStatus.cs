using PrinoVan.Attributes;

// DownloadSettingEditWindowViewModel names this enum as ViewModel.ConnectionStatus, so it stands in that namespace.
namespace PrinoVan.ViewModel
{
    /// <summary>
    /// Result of the connection check of a download setting, shown in the download setting edit window
    /// </summary>
    public enum ConnectionStatus
    {
        Unknown,
        [EnumFriendlyName("Trying to connect...")]
        TryingToConnect,
        ConnectionSucceeded,
        ConnectionFailed,
        [EnumFriendlyName("Connection failed: model doesn't exist")]
        ConnectionFailedModelDoesntExist,
    }
}

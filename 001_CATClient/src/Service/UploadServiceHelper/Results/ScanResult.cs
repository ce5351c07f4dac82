/*
 * Carries one flag, fixed at construction, that tells whether upload of this configuration should
 * stop after a scan.
 */
namespace PrinoVan.Service.UploadServiceHelper.Results {
    public class ScanResult {
        public bool StopUploadOfThisConfiguration { get; }

        public ScanResult(bool stopUploadOfThisConfiguration) {
            StopUploadOfThisConfiguration = stopUploadOfThisConfiguration;
        }
    }
}

/*
 * Carries two flags fixed at construction: whether a processed file should be moved, and whether
 * upload of its configuration should stop.
 */
namespace PrinoVan.Service.UploadServiceHelper.Results {
    public class FileProcessResult {
        public bool ShouldMove { get; }
        public bool StopUploadOfThisConfiguration { get; }

        public FileProcessResult(bool shouldMove, bool stopUploadOfThisConfiguration) {
            ShouldMove = shouldMove;
            StopUploadOfThisConfiguration = stopUploadOfThisConfiguration;
        }
    }
}

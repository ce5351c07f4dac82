/*
 * Asks the upload service whether an interface token is known before an import is saved. When the
 * token is rejected or the check throws, it shows a WPF error box and returns false; true means
 * the token was accepted.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using PrinoVan.Service.UploadServiceHelper;

namespace PrinoVan.Utils {
    public static class UiUtils {
        public static async Task<bool> CheckIfInterfaceTokenExistsForImport(string interfaceToken) {
            try {
                if (!await UploadService.CheckAuth(interfaceToken)) {
                    MessageBox.Show(
                        "Interface Token not found. Make sure it exists and that the correct server is selected",
                        "Error saving", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }
            catch (Exception ex) {
                // Only the top-level message and one inner exception's message are shown; deeper
                // causes are left out.
                var msg = "An error occurred while checking if the Interface Token exists:\n" + ex.Message;
                if (ex.InnerException != null) {
                    msg += "\n" + ex.InnerException.Message;
                }

                MessageBox.Show(msg, "Error saving",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            return true;
        }
    }
}

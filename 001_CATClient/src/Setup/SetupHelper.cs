/*
 * Setup helpers: one reports whether the shared configuration provider holds any spool listener
 * configuration, and the other runs the Pdf24 registry path lookup as a background task and
 * reports the outcome as a status code.
 */
using PrinoVan.IoCHelper;
using PrinoVan.Service.BackgroundTasks;
using System;
using System.Diagnostics;

namespace PrinoVan.Utils {
    public static class SetupHelper {
        /// <summary>
        /// Returns <c>true</c>, if at least one spool listener config exists.
        /// </summary>
        public static bool DoesSpoolListenerConfigExist() => IoCHelper.IoC.ConfigurationProvider.Instance.SpoolListenerConfigs.Count > 0;

        /// <summary>
        /// Returns 0 when the background task call returns without throwing; any exception is
        /// written to debug output and becomes -1.
        /// </summary>
        public static int SavePdf24RegistryPath() {
            try {
                BackgroundTaskHelper.ExecuteBackgroundTask(() => GeneralBackgroundTasks.GetPdf24RegistryPath(), nameof(GeneralBackgroundTasks.GetPdf24RegistryPath));
                return 0;
            } catch (Exception e) {
                Debug.WriteLine(e);
                return -1;
            }
        }
    }
}

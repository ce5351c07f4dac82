/*
 * A single shared instance that forwards the server host and config token from SystemConfiguration
 * and adds this assembly's version and a machine-identifying serial.
 */
using System;
using System.Reflection;

using PrinoVan.Service;

namespace PrinoVan.Model
{
   public class LocalBrowserExtensionConfiguration
   {
      public static LocalBrowserExtensionConfiguration Instance { get; } = new LocalBrowserExtensionConfiguration();

      public string ServerSchemeHost => SystemConfiguration.Instance.ServerSchemeHost;

      public string ConfigToken => SystemConfiguration.Instance.ConfigToken;

      public string Version => Assembly.GetAssembly(typeof(LocalBrowserExtensionConfiguration)).GetName().Version.ToString();

      /// <summary>
      /// Machine name, user domain, user name and OS version, joined with '|'.
      /// </summary>
      public string Serial => $"{Environment.MachineName}|{Environment.UserDomainName}|{Environment.UserName}|{Environment.OSVersion}";

      private LocalBrowserExtensionConfiguration()
      {
      }
   }
}

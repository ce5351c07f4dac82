/*
 * A bindable, JSON-persisted printer profile: name, interface token, relay printer, upload and PDF
 * options, and the file type it registers for. It also checks that a proposed printer name is
 * legal.
 */
using System.Linq;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Newtonsoft.Json;

namespace PrinoVan.Model
{
   [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
   public class PrinterSetting : Setting<PrinterSetting>
   {
      public const string SETTINGS_FILENAME = "PrinterSettings.json";

      protected static string SettingsFilename { get; } = SETTINGS_FILENAME;

      private string m_name;
      private string m_interfaceToken;
      private bool m_printOnUpload;
      private string m_relayPrinter;
      private string m_registerForFileType;

      /// <summary>
      /// The first loaded profile named exactly "CAT PDF", or null if there is none.
      /// </summary>
      public static PrinterSetting DefaultCatPrinter { get => Instances.Items.FirstOrDefault(x => x.Name == "CAT PDF"); }

      public string Name {
         get => m_name;
         set => this.RaiseAndSetIfChanged(ref m_name, value);
      }
      public string InterfaceToken {
         get => m_interfaceToken;
         set => this.RaiseAndSetIfChanged(ref m_interfaceToken, value);
      }
      public bool PrintOnUpload {
         get => m_printOnUpload;
         set => this.RaiseAndSetIfChanged(ref m_printOnUpload, value);
      }
      public string RelayPrinter {
         get => m_relayPrinter;
         set => this.RaiseAndSetIfChanged(ref m_relayPrinter, value);
      }
      public string RegisterForFileType {
         // Adds a leading dot on read and stores the result, e.g. "pdf" becomes ".pdf". This write
         // skips change notification; blank values are returned as they are.
         get {
            if (!string.IsNullOrWhiteSpace(m_registerForFileType) && m_registerForFileType[0] != '.') {
               m_registerForFileType = "." + m_registerForFileType;
            }
            return m_registerForFileType;
         }
         set => this.RaiseAndSetIfChanged(ref m_registerForFileType, value);
      }
      public bool EnablePdfPrinter {
          get => m_enablePdfPrinter;
          set => this.RaiseAndSetIfChanged(ref m_enablePdfPrinter, value);
      }
      /// <summary>
      /// PDF printing is on unless JSON or a caller turns it off.
      /// </summary>
      private bool m_enablePdfPrinter = true;


      public PrinterSetting()
      {
         UseService = true;
      }

      private static readonly string IllegalCharsForName = @""",\/?<>|*:ẞ";
      /// <summary>
      /// Checks if a printer name is legal
      /// References to other printer: https://support.emailmeforms.com/forms/shared-network-printer-windows, https://pdf-xchange.de/hotline/Knowledgebase/?kb=472
      /// </summary>
      public static bool IsNameLegal(string printerName, out char? illegalChar)
      {
         // A leading or trailing space fails with no character reported. Otherwise the first
         // character found in IllegalCharsForName is reported.
         if (printerName[0] == ' ' || printerName[printerName.Length - 1] == ' ') {
            illegalChar = null;
            return false;
         }
         for (int i = 0; i < printerName.Length; i++) {
            if (IllegalCharsForName.Contains(printerName[i])) {
               illegalChar = printerName[i];
               return false;
            }
         }
         illegalChar = null;
         return true;
      }
   }
}

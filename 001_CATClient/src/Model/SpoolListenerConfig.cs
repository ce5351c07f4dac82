/*
 * A bindable pair of a printer name and an interface token that a spool listener is configured
 * with. It has the same snapshot edit/cancel cycle as the LPR queue model and can check whether
 * the named printer is installed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ReactiveUI;

using PrinoVan.Service.PrinterManager;
using PrinoVan.Enums;

namespace PrinoVan.Model
{
    using InterfaceTokenPrinterNameLookup = Dictionary<string, string>;

   public class SpoolListenerConfig : ReactiveObject
   {
      private string m_printerName;
      private string m_interfaceToken;

      [JsonProperty] public string PrinterName {
         get => m_printerName;
         set => this.RaiseAndSetIfChanged(ref m_printerName, value);
      }
      [JsonProperty] public string InterfaceToken {
         get => m_interfaceToken;
         set => this.RaiseAndSetIfChanged(ref m_interfaceToken, value);
      }

      public SpoolListenerConfig() { }//for JSON

      public SpoolListenerConfig(string printerName, string interfaceToken)
      {
         PrinterName = printerName;
         InterfaceToken = interfaceToken;
      }

      /// <summary>
      /// Each key becomes PrinterName and each value becomes InterfaceToken, read lazily when
      /// enumerated.
      /// </summary>
      public static IEnumerable<SpoolListenerConfig> FromDict(InterfaceTokenPrinterNameLookup dict)
      {
         return dict.Select(x => new SpoolListenerConfig(x.Key, x.Value));
      }

      SpoolListenerConfig _editableOriginalState;
      public SpoolListenerConfig Clone()
      {
         return (SpoolListenerConfig)this.MemberwiseClone();
      }

      public void BeginEdit()
      {
         _editableOriginalState = Clone();
      }

      public void EndEdit()
      {
         _editableOriginalState = null;
      }

      /// <summary>
      /// Needs a prior BeginEdit, because it reads the snapshot field.
      /// </summary>
      public void CancelEdit()
      {
         PrinterName = _editableOriginalState.PrinterName;
         InterfaceToken = _editableOriginalState.InterfaceToken;
      }

      /// <summary>
      /// Compares case-insensitively, by lowercasing, against every installed printer. A null name
      /// returns false without querying.
      /// </summary>
      public bool DoesPrinterExist()
      {
         if (PrinterName == null)
            return false;
         string printerName = PrinterName.ToLower();
         return PrinterManagerBase.GetInstalledPrinters(PrinterFilter.AllPrinters)
          .Any(x => x.ToLower() == printerName);
      }
   }
}

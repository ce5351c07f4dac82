/*
 * A bindable pair of an LPR queue name and an interface token, with a simple snapshot-based
 * edit/cancel cycle.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ReactiveUI;

using PrinoVan.Service.PrinterManager;
using PrinoVan.Enums;

namespace PrinoVan.Model
{
   using InterfaceTokenPrinterQueueNameLookup = Dictionary<string, string>;

   public class LprPrinterQueue : ReactiveObject
   {
      private string m_queueName;
      private string m_interfaceToken;

      public string QueueName {
         get => m_queueName;
         set => this.RaiseAndSetIfChanged(ref m_queueName, value);
      }
      public string InterfaceToken {
         get => m_interfaceToken;
         set => this.RaiseAndSetIfChanged(ref m_interfaceToken, value);
      }

      public LprPrinterQueue() { }//for JSON construction

      public LprPrinterQueue(string queueName, string interfaceToken)
      {
         QueueName = queueName;
         InterfaceToken = interfaceToken;
      }

      /// <summary>
      /// Each dictionary key becomes QueueName and each value becomes InterfaceToken. The sequence
      /// is lazy, so it reads the dictionary when enumerated.
      /// </summary>
      public static IEnumerable<LprPrinterQueue> ToLprPrinterQueues(InterfaceTokenPrinterQueueNameLookup lprPrinterQueues)
      {
         return lprPrinterQueues.Select(x => new LprPrinterQueue(x.Key, x.Value));
      }

      LprPrinterQueue _editableOriginalState;
      /// <summary>
      /// Shallow copy; both fields are strings, so the snapshot is independent.
      /// </summary>
      public LprPrinterQueue Clone()
      {
         return (LprPrinterQueue)this.MemberwiseClone();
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
      /// Restores from the snapshot taken by BeginEdit, so BeginEdit must come first. Each restore
      /// raises change notifications through the setters.
      /// </summary>
      public void CancelEdit()
      {
         QueueName = _editableOriginalState.QueueName;
         InterfaceToken = _editableOriginalState.InterfaceToken;
      }
   }
}

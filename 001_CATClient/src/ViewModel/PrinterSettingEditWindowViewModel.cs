/*
 * Drives the dialog for editing one PrinterSetting. BeginEdit must be called first to supply the
 * setting and the list of settings, after which SaveCommand validates and CancelCommand rolls
 * back. Save checks, in order: a non-blank legal name, that no other setting or installed printer
 * uses that name, a non-blank interface token, that the file type is not claimed by another
 * setting, and finally whether the server knows the token. The edit is committed with EndEdit and
 * the window closes with true only if every check passes; otherwise a message is shown and the
 * dialog stays open.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Windows;
using PrinoVan.Model;
using PrinoVan.Service.PrinterManager;
using PrinoVan.Utils;
using PrinoVan.View;
using DynamicData;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;

namespace PrinoVan.ViewModel
{
    public class PrinterSettingEditWindowViewModel : ReactiveValidationObject<PrinterSettingEditWindowViewModel>
    {
        private string[] _printers;
        [Reactive] public PrinterSetting PrinterSetting { get; private set; }
        public Action<bool?> DoClose { get; set; }
        public string[] Printers => _printers;
        private string PreviousName { get; set; }
        /// <summary>
        /// Set by BeginEdit and used by IsPrinterInstalled to find name clashes among the other
        /// settings.
        /// </summary>
        private SourceList<PrinterSetting> PrinterSettings { get; set; }
        public ReactiveCommand<Unit, Unit> RefreshPrintersCommand { get; }
        public ReactiveCommand<Unit, Unit> SaveCommand { get; }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; }

        public PrinterSettingEditWindowViewModel()
        {
            RefreshPrintersCommand = ReactiveCommand.Create(RefreshPrintersImpl);

            SaveCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                // name
                if (string.IsNullOrWhiteSpace(PrinterSetting.Name))
                {
                    MessageBox.Show("The printer name cannot be empty");
                    return;
                }

                // A null illegalChar selects the leading/trailing space message; otherwise the
                // offending character is named in the text.
                if (!PrinterSetting.IsNameLegal(PrinterSetting.Name, out char? illegalChar))
                {
                    var str = illegalChar != null
                        ? $"{illegalChar.Value} is not allowed in the name of the printer."
                        : "A space cannot be the first or the last character in the name of the printer.";
                    MessageBox.Show(str);
                    return;
                }

                if (IsPrinterInstalled())
                {
                    MessageBox.Show("A printer with the name \"" + PrinterSetting.Name + "\" already exists");
                    return;
                }

                // Interface token
                if (string.IsNullOrWhiteSpace(PrinterSetting.InterfaceToken))
                {
                    MessageBox.Show("The Interface Token cannot be empty");
                    return;
                }

                // file type
                if (!string.IsNullOrWhiteSpace(PrinterSetting.RegisterForFileType) &&
                    IsRegisterForFileTypeAlreadyInUse(out string usedByPrinterName))
                {
                    MessageBox.Show("The register for file type is already in use by another printer: " + usedByPrinterName);
                    return;
                }

                // need to check if this token exists on the server
                if (!await UiUtils.CheckIfInterfaceTokenExistsForImport(PrinterSetting.InterfaceToken))
                {
                    return;
                }

                // Commits the changes begun in BeginEdit; DoClose is null-checked so saving works
                // even without a close callback.
                PrinterSetting.EndEdit();

                DoClose?.Invoke(true);
            });
            CancelCommand = ReactiveCommand.Create(() =>
            {
                // Discards the changes made since BeginEdit before closing with false.
                PrinterSetting.CancelEdit();
                DoClose(false);
            });

            // Loads the printer list up front so IsPrinterInstalled can compare against it on the
            // first save.
            RefreshPrintersImpl();
        }

        private bool IsPrinterInstalled()
        {
            // A clash is another setting object in the list (reference inequality excludes the one
            // being edited) with the same name, or an installed printer with it. Because Printers
            // also holds the "(Default)" entry, naming a setting "(Default)" is rejected too.
            return PrinterSettings.Items.Any(x => x.Name == PrinterSetting.Name && x != PrinterSetting) || Printers.Contains(PrinterSetting.Name);
        }

        private void RefreshPrintersImpl()
        {
            _printers = AddDefaultPrinter(PrinterManagerBase.GetInstalledPrinters(Enums.PrinterFilter.OnlyNonCatPrinters));
            this.RaisePropertyChanged(nameof(Printers));
        }

        private static string[] AddDefaultPrinter(string[] printers)
        {
            // Builds an array one slot longer with the placeholder at index 0, e.g. {"A","B"}
            // becomes {"(Default)","A","B"}; an empty input yields just the placeholder.
            string[] newPrinters = new string[printers.Length + 1];
            newPrinters[0] = "(Default)";
            Array.Copy(printers, 0, newPrinters, 1, printers.Length);
            return newPrinters;
        }

        private bool IsRegisterForFileTypeAlreadyInUse(out string usedByPrinterName)
        {
            string registerForFileType = PrinterSetting.RegisterForFileType;
            // Scans every PrinterSetting instance rather than the list passed to BeginEdit; only
            // settings with a different name count, and file types are compared
            // case-insensitively, so "PDF" and "pdf" clash.
            var allPrinterSettings = PrinterSetting.Instances.Items;
            foreach (PrinterSetting printerSetting in allPrinterSettings)
            {
                if (printerSetting.Name != PrinterSetting.Name &&
                    string.Equals(registerForFileType, printerSetting.RegisterForFileType, StringComparison.OrdinalIgnoreCase))
                {
                    // Reports the first clashing setting found and stops.
                    usedByPrinterName = printerSetting.Name;
                    return true;
                }
            }

            usedByPrinterName = null;
            return false;
        }

        /// <summary>
        /// Must run before the window is used, since the commands and the name check read
        /// PrinterSetting and PrinterSettings, which are unset until here.
        /// </summary>
        public void BeginEdit(PrinterSetting printerSetting, SourceList<PrinterSetting> printerSettings)
        {
            PrinterSetting = printerSetting;
            PreviousName = printerSetting.Name;
            PrinterSettings = printerSettings;
            PrinterSetting.BeginEdit();
        }
    }
}

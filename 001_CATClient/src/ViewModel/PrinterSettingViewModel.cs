/*
 * Wraps one PrinterSetting for a list and offers an edit command opening a modal editor, passing
 * the setting and the shared list of settings so the editor can check name clashes.
 */
using System.Reactive;
using PrinoVan.Model;
using PrinoVan.View;
using DynamicData;
using ReactiveUI;

namespace PrinoVan.ViewModel
{
    public class PrinterSettingViewModel : ReactiveObject
    {
        public PrinterSetting PrinterSetting { get; }
        public ReactiveCommand<Unit, Unit> EditCommand { get; }

        public PrinterSettingViewModel(PrinterSetting printerSetting, SourceList<PrinterSetting> printerSettings)
        {
            PrinterSetting = printerSetting;
            EditCommand = ReactiveCommand.Create(() => { new PrinterSettingEditWindow().ShowDialog(printerSetting, printerSettings); });
        }
    }
}

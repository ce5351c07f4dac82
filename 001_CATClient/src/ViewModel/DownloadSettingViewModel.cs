/*
 * Wraps one DownloadSetting for display and reports whether its base path exists on disk. The flag
 * is re-announced when BasePath changes and after the modal edit window closes. Each read checks
 * the file system again.
 */
using System;
using System.IO;
using System.Reactive;
using PrinoVan.Model;
using PrinoVan.View;
using ReactiveUI;

namespace PrinoVan.ViewModel
{
    public class DownloadSettingViewModel : ReactiveObject
    {
        public DownloadSettingViewModel(DownloadSetting downloadSetting)
        {
            this.DownloadSetting = downloadSetting;

            this.EditCommand = ReactiveCommand.Create(() =>
            {
                new DownloadSettingEditWindow().ShowDialog(downloadSetting);
                this.RaisePropertyChanged(nameof(DoesBasePathExist));
            });

            this.DownloadSetting.WhenAnyValue(x => x.BasePath)
                .Subscribe(x => this.RaisePropertyChanged(nameof(this.DoesBasePathExist)));
        }

        public DownloadSetting DownloadSetting { get; }

        public bool DoesBasePathExist => Directory.Exists(this.DownloadSetting.BasePath);

        public ReactiveCommand<Unit, Unit> EditCommand { get; }
    }
}

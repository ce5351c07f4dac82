/*
 * Wraps one UploadSetting for display and reports whether its source and archive folders exist on
 * disk. These flags are announced again whenever either path changes and after the modal edit
 * dialog for the same setting closes.
 */
using PrinoVan.Model;
using PrinoVan.Utils;
using PrinoVan.View;
using Ookii.Dialogs.Wpf;
using ReactiveUI;
using System;
using System.IO;
using System.Reactive;

namespace PrinoVan.ViewModel
{
    public class UploadSettingViewModel : ReactiveUI.ReactiveObject
    {
        public UploadSetting UploadSetting { get; }
        /// <summary>
        /// Computed on each read, so the view only sees a new value when PropertyChanged is raised
        /// for it.
        /// </summary>
        public bool DoesSourcePathExist => Directory.Exists(UploadSetting.SourcePath);
        public bool DoesProcessedTargetPathExist => Directory.Exists(UploadSetting.ProcessedTargetPath);
        public ReactiveCommand<Unit,Unit> EditCommand { get;}
        public UploadSettingViewModel(UploadSetting uploadSetting)
        {
            UploadSetting = uploadSetting;
            EditCommand = ReactiveCommand.Create(() => 
            {
                new UploadSettingEditWindow().ShowDialog(uploadSetting);
                // Raised even when no path changed, so folders created or removed in the meantime
                // are picked up.
                this.RaisePropertyChanged(nameof(DoesSourcePathExist));
                this.RaisePropertyChanged(nameof(DoesProcessedTargetPathExist));
            });
            UploadSetting
                .WhenAnyValue(x => x.SourcePath)
                .Subscribe(x => this.RaisePropertyChanged(nameof(DoesSourcePathExist)));
            UploadSetting
                .WhenAnyValue(x => x.ProcessedTargetPath)
                .Subscribe(x => this.RaisePropertyChanged(nameof(DoesProcessedTargetPathExist)));
        }
    }
}

/*
 * Wraps a server archive setting for display and offers an edit command that opens the modal edit
 * window, passing that same setting instance.
 */
using System.IO;
using System.Reactive;
using System.Windows;
using ReactiveUI;
using PrinoVan.Model;
using PrinoVan.View;

namespace PrinoVan.ViewModel
{
    public class ServerArchiveSettingViewModel : ReactiveObject
    {
        public ServerArchiveSetting ServerArchiveSetting { get; }

        public ReactiveCommand<Unit, Unit> EditCommand { get; }

        public ServerArchiveSettingViewModel(ServerArchiveSetting serverArchiveSetting)
        {
            ServerArchiveSetting = serverArchiveSetting;

            EditCommand = ReactiveCommand.Create(() =>
            {
                new ServerArchiveSettingEditWindow().ShowDialog(serverArchiveSetting);
            });
        }
    }
}

/*
 * Dialog code-behind listing the task scheduler jobs: the view model receives a callback that sets
 * DialogResult and closes the window. On activation, the job collection is shown in the list, and
 * the save, cancel and open-directory commands are wired to their buttons.
 */
namespace PrinoVan.View
{
using PrinoVan.ViewModel;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;

    /// <summary>
    /// TaskSchedulerJobWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class TaskSchedulerJobWindow : ReactiveWindow<TaskSchedulerJobEditWindowViewModel>
    {
        public TaskSchedulerJobWindow()
        {
            InitializeComponent();

            ViewModel = new TaskSchedulerJobEditWindowViewModel(result =>{
                DialogResult = result;
                Close();
            });
            DataContext = ViewModel;

            this.WhenActivated(disposables =>
            {
                // One-way binding: the list follows the view model's collection but never writes
                // ItemsSource back to it.
                this.OneWayBind(ViewModel, vm => vm.TaskSchedulerJobs, v => v.taskSchedulerJobList.ItemsSource)
                    .DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.SaveCommand, v => v.saveButton)
                    .DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.CancelCommand, v => v.cancelButton)
                    .DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.OpenJobDirectoryCommand, v => v.openJobDirectoryButton)
                    .DisposeWith(disposables);
            });
        }
    }
}

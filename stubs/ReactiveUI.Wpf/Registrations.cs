// Stand-in for ReactiveUI.WPF (not served): the platform registrations that ReactiveUI looks up by the name
// "ReactiveUI.Wpf.Registrations" in the assembly "ReactiveUI.Wpf" when it initializes (InitializeReactiveUI).
using System.Reactive.Concurrency;
using ReactiveUI;
using Splat;

namespace ReactiveUI.Wpf
{
    public class Registrations : IWantsToRegisterStuff
    {
        public void Register(System.Action<System.Func<object>, System.Type> registerFunction)
        {
            registerFunction(() => new ActivationForViewFetcher(), typeof(IActivationForViewFetcher));
            registerFunction(() => new DependencyObjectObservableForProperty(), typeof(ICreatesObservableForProperty));

            RxApp.TaskpoolScheduler = TaskPoolScheduler.Default;
            RxApp.MainThreadScheduler = new WaitForDispatcherScheduler(() => DispatcherScheduler.Current);
        }
    }
}

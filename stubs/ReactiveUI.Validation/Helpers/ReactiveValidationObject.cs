// Stand-in for ReactiveUI.Validation (not served): a ReactiveObject with a validation context for its rules.
using System.Reactive.Concurrency;
using ReactiveUI.Validation.Abstractions;
using ReactiveUI.Validation.Contexts;

namespace ReactiveUI.Validation.Helpers
{
    /// <summary>
    /// Lacks INotifyDataErrorInfo, which ReactiveUI.Validation's class implements.
    /// </summary>
    public abstract class ReactiveValidationObject<TViewModel> : ReactiveObject, IValidatableViewModel
    {
        protected ReactiveValidationObject(IScheduler scheduler = null)
        {
            ValidationContext = new ValidationContext(scheduler);
        }

        public ValidationContext ValidationContext { get; }
    }
}

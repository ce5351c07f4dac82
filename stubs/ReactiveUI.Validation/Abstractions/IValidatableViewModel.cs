// Stand-in for ReactiveUI.Validation (not served): a view model that holds validation rules in its context.
using ReactiveUI.Validation.Contexts;

namespace ReactiveUI.Validation.Abstractions
{
    public interface IValidatableViewModel
    {
        ValidationContext ValidationContext { get; }
    }
}

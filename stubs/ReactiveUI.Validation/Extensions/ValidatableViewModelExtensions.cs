// Stand-in for ReactiveUI.Validation (not served): a rule on a property, checked again each time its value changes.
using System;
using System.Linq.Expressions;
using System.Reactive.Linq;
using ReactiveUI.Validation.Abstractions;
using ReactiveUI.Validation.Helpers;

namespace ReactiveUI.Validation.Extensions
{
    public static class ValidatableViewModelExtensions
    {
        public static ValidationHelper ValidationRule<TViewModel, TViewModelProp>(this TViewModel viewModel,
            Expression<Func<TViewModel, TViewModelProp>> viewModelProperty,
            Func<TViewModelProp, bool> isPropertyValid,
            Func<TViewModelProp, string> message)
            where TViewModel : IReactiveObject, IValidatableViewModel
        {
            var states = viewModel.WhenAnyValue(viewModelProperty)
                .Select(value => isPropertyValid(value) ? (true, (string)null) : (false, message(value)));
            return viewModel.ValidationContext.Add(states);
        }
    }
}

// Stand-in for ReactiveUI.Validation (not served): one rule of a validation context; disposing it removes the rule.
using System;
using ReactiveUI.Validation.Collections;
using ReactiveUI.Validation.Contexts;

namespace ReactiveUI.Validation.Helpers
{
    public class ValidationHelper : IDisposable
    {
        private readonly ValidationContext _context;
        private IDisposable _subscription;

        internal ValidationHelper(ValidationContext context)
        {
            _context = context;
        }

        public bool IsValid { get; private set; } = true;

        public ValidationText Text { get; private set; } = ValidationText.Empty;

        internal void Start(IObservable<(bool IsValid, string Message)> states)
        {
            _subscription = states.Subscribe(state =>
            {
                IsValid = state.IsValid;
                Text = state.IsValid ? ValidationText.Empty : new ValidationText(new[] { state.Message });
                _context.Refresh();
            });
        }

        public void Dispose()
        {
            _subscription?.Dispose();
            _context.Remove(this);
        }
    }
}

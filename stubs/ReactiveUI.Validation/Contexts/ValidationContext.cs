// Stand-in for ReactiveUI.Validation (not served): holds the rules of a view model; Text follows their
// states as the observed values change (Changed of this ReactiveObject fires with them).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using ReactiveUI.Validation.Collections;
using ReactiveUI.Validation.Helpers;

namespace ReactiveUI.Validation.Contexts
{
    public class ValidationContext : ReactiveObject
    {
        private readonly List<ValidationHelper> _validations = new List<ValidationHelper>();
        private ValidationText _text = ValidationText.Empty;

        public ValidationContext(IScheduler scheduler = null)
        {
        }

        public IEnumerable<ValidationHelper> Validations
        {
            get
            {
                lock (_validations)
                {
                    return _validations.ToArray();
                }
            }
        }

        public ValidationText Text
        {
            get => _text;
            private set => this.RaiseAndSetIfChanged(ref _text, value);
        }

        public bool GetIsValid() => Validations.All(v => v.IsValid);

        internal ValidationHelper Add(IObservable<(bool IsValid, string Message)> states)
        {
            var helper = new ValidationHelper(this);
            lock (_validations)
            {
                _validations.Add(helper);
            }
            helper.Start(states);
            return helper;
        }

        internal void Remove(ValidationHelper helper)
        {
            lock (_validations)
            {
                _validations.Remove(helper);
            }
            Refresh();
        }

        internal void Refresh()
        {
            var validations = Validations;
            Text = new ValidationText(validations.Where(v => !v.IsValid).SelectMany(v => v.Text));
        }
    }
}

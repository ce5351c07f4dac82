// Stand-in for ReactiveUI.Validation (not served): holds the rules of a view model; IsValid and Text follow their
// states as the observed values change (Changed of this ReactiveObject fires with them).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using ReactiveUI.Validation.Collections;
using ReactiveUI.Validation.Helpers;

namespace ReactiveUI.Validation.Contexts
{
    public class ValidationContext : ReactiveObject
    {
        private readonly List<ValidationHelper> _validations = new List<ValidationHelper>();
        private readonly IScheduler _scheduler;
        private bool _isValid = true;
        private ValidationText _text = ValidationText.Empty;

        public ValidationContext(IScheduler scheduler = null)
        {
            _scheduler = scheduler;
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

        public bool IsValid
        {
            get => _isValid;
            private set => this.RaiseAndSetIfChanged(ref _isValid, value);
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
            helper.Start(_scheduler == null ? states : states.ObserveOn(_scheduler));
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
            IsValid = validations.All(v => v.IsValid);
            Text = new ValidationText(validations.Where(v => !v.IsValid).SelectMany(v => v.Text));
        }
    }
}

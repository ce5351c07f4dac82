// Stand-in for ReactiveUI.Validation (not served): the messages of one rule or of all failing rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ReactiveUI.Validation.Collections
{
    public class ValidationText : IEnumerable<string>
    {
        public static readonly ValidationText Empty = new ValidationText(Array.Empty<string>());

        private readonly string[] _texts;

        public ValidationText(IEnumerable<string> texts)
        {
            _texts = texts.ToArray();
        }

        public string ToSingleLine(string separator) => string.Join(separator, _texts);

        public IEnumerator<string> GetEnumerator() => ((IEnumerable<string>)_texts).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

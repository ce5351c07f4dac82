// Stand-in for ReactiveUI.Fody.Helpers (not served): marks an auto-property of a ReactiveObject; the ReactiveUI.Fody
// weaver (stubs/ReactiveUI.Fody) rewrites its setter to raise PropertyChanged as RaiseAndSetIfChanged does.
using System;

namespace ReactiveUI.Fody.Helpers
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ReactiveAttribute : Attribute
    {
    }
}

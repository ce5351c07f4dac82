// Stand-in for the maker's IlxToolsLibrary (not served): WPF application set-up.
using System.Globalization;
using System.Windows;
using System.Windows.Markup;

namespace IlxToolsLibrary
{
    public static class WPF
    {
        /// <summary>Lets WPF bindings format with the user's culture instead of en-US.</summary>
        public static void InitApp()
        {
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
                new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
        }
    }
}

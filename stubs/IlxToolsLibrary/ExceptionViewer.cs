// Stand-in for the maker's IlxToolsLibrary (not served): a window showing a message and the exception's text.
using System;
using System.Windows;
using System.Windows.Controls;

namespace IlxToolsLibrary
{
    public class ExceptionViewer : Window
    {
        public ExceptionViewer(string message, Exception exception)
        {
            Title = "Error";
            Width = 700;
            Height = 450;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            var closeButton = new Button { Content = "Close", IsCancel = true, IsDefault = true, Padding = new Thickness(15, 2, 15, 2), HorizontalAlignment = HorizontalAlignment.Right };
            closeButton.Click += (s, e) => Close();
            DockPanel.SetDock(closeButton, Dock.Bottom);

            var messageBlock = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(messageBlock, Dock.Top);

            var exceptionBox = new TextBox
            {
                Text = exception?.ToString(),
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 0, 0, 10)
            };

            var panel = new DockPanel { Margin = new Thickness(10) };
            panel.Children.Add(messageBlock);
            panel.Children.Add(closeButton);
            panel.Children.Add(exceptionBox);
            Content = panel;
        }
    }
}

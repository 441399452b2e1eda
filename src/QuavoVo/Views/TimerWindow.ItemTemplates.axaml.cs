/*
 * Six factory methods, nested in a private static class inside the window, each build a fresh
 * TextBlock whose Text is bound to its own data context. The methods share no state and can be
 * called in any order.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

namespace Fenlevex.TimeClient.Views
{
    public partial class TimerWindow : Window
    {
        /// <summary>
        /// The six methods have identical bodies and differ only in name, so changing how one kind
        /// of value is shown means editing only that method.
        /// </summary>
        private static class BoundTextTemplates
        {
            public static TextBlock CreateCustomerText()
            {
                TextBlock textBlock = new TextBlock();
                // A Binding with no path targets the DataContext itself, so the text follows
                // whatever object the block inherits. Each call returns a new control because an
                // Avalonia control can have only one parent.
                textBlock.Bind(TextBlock.TextProperty, new Binding());
                return textBlock;
            }

            public static TextBlock CreateProjectText()
            {
                TextBlock textBlock = new TextBlock();
                textBlock.Bind(TextBlock.TextProperty, new Binding());
                return textBlock;
            }

            public static TextBlock CreateTaskText()
            {
                TextBlock textBlock = new TextBlock();
                textBlock.Bind(TextBlock.TextProperty, new Binding());
                return textBlock;
            }

            public static TextBlock CreateWorkTypeText()
            {
                TextBlock textBlock = new TextBlock();
                textBlock.Bind(TextBlock.TextProperty, new Binding());
                return textBlock;
            }

            public static TextBlock CreateWorkItemText()
            {
                TextBlock textBlock = new TextBlock();
                textBlock.Bind(TextBlock.TextProperty, new Binding());
                return textBlock;
            }

            public static TextBlock CreateResourceGroupText()
            {
                TextBlock textBlock = new TextBlock();
                textBlock.Bind(TextBlock.TextProperty, new Binding());
                return textBlock;
            }
        }
    }
}

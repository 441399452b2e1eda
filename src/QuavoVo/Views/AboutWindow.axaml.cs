/*
 * Dialog window whose content is loaded from its XAML.
 */
using Avalonia.Controls;

namespace Fenlevex.TimeClient.Views;

public partial class AboutWindow : Window
{
	public AboutWindow()
	{
		InitializeComponent();
	}
}

/*
 * Shows a text message in a modal window: ShowAsync sets the title and text, then returns the
 * dialog task, which completes when OK closes the window.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TMAnalyzer.Importers.Hcp4.Avalonia;

public partial class MessageWindow : Window
{
    public MessageWindow()
    {
        // This must run before ShowAsync touches MessageText, which it creates from the XAML.
        InitializeComponent();
    }

    /// <summary>Shows the message modally over <paramref name="owner"/> until OK is clicked.</summary>
    public static Task ShowAsync(Window owner, string title, string message)
    {
        var window = new MessageWindow { Title = title };
        window.MessageText.Text = message;
        return window.ShowDialog(owner);
    }

    private void OnOkClicked(object? sender, RoutedEventArgs e) => Close();
}

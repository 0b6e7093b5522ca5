/*
 * Sets up the headless Avalonia application the UI tests run in, with the Fluent theme and the
 * DataGrid's Fluent styles so the windows' controls get their templates. Ui lets tests act on
 * windows as a user would. Click finds a button by its content and raises its Click event. WaitFor
 * and Until poll for an owned window or a condition for up to about 30 seconds.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;

[assembly: AvaloniaTestApplication(typeof(TMAnalyzer.Importers.Hcp4.Avalonia.Tests.TestApp))]

namespace TMAnalyzer.Importers.Hcp4.Avalonia.Tests;

public sealed class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        // The DataGrid ships its own styles, which FluentTheme does not include.
        Styles.Add(new StyleInclude(new Uri("avares://TMAnalyzer.Importers.Hcp4.Avalonia.Tests/"))
        {
            Source = new Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml")
        });
    }
}

/// <summary>Finds and clicks controls of shown windows, and waits for the windows an owner opens.</summary>
public static class Ui
{
    public static void Click(Window window, string content, int index = 0)
    {
        // Runs queued dispatcher work first so bindings and layout are current and the button is
        // in the visual tree.
        Dispatcher.UIThread.RunJobs();
        // The index picks among buttons with the same content, such as each row's ✕; an index past
        // the last match throws.
        window.GetVisualDescendants().OfType<Button>().Where(b => Equals(b.Content, content)).ElementAt(index)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    public static async Task<T> WaitFor<T>(Window owner, Func<T, bool>? match = null) where T : Window
    {
        for (int i = 0; i < 1500; i++)
        {
            // Only a visible window counts, so one that is created but not yet shown is not
            // returned.
            if (owner.OwnedWindows.OfType<T>().FirstOrDefault(w => w.IsVisible && (match?.Invoke(w) ?? true)) is { } window)
            {
                Dispatcher.UIThread.RunJobs();
                return window;
            }
            // 1500 tries of 20 ms allow about 30 seconds.
            await Task.Delay(20);
        }
        throw new TimeoutException($"No {typeof(T).Name} opened.");
    }

    public static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 1500 && !condition(); i++)
            await Task.Delay(20);
        // Checks once more so that a timeout fails the test as an assertion.
        Assert.True(condition());
    }
}

// Does the analyzer's part for the importer UI: an application with the Fluent themes, a main window
// that owns the importer's windows and shows its busy text, and the licence check before RunAsync.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using TMAnalyzer.Core.Importers;
using TMAnalyzer.Core.Licensing;
using TMAnalyzer.Importers.Hcp4.Avalonia;

// Starts a desktop application whose single main window hosts the HCP4 importer UI. When the
// window opens, it checks the importer's licence project. It then either shows a refusal or awaits
// RunAsync with itself as the host, and shows the result path.
AppBuilder.Configure<HostApp>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);

public sealed class HostApp : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        // Adds the DataGrid's Fluent styles, which FluentTheme does not include; the base URI
        // names this assembly.
        Styles.Add(new StyleInclude(new Uri("avares://Hcp4ImporterHost/"))
        {
            Source = new Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml")
        });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new HostWindow(new Hcp4ImporterUi());
        base.OnFrameworkInitializationCompleted();
    }
}

public sealed class HostWindow : Window, IImporterHost
{
    private readonly TextBlock _status = new() { Margin = new Thickness(20), FontSize = 14, TextWrapping = TextWrapping.Wrap };

    public HostWindow(IImporterUi importer)
    {
        Title = "TMAnalyzer";
        Width = 640;
        Height = 220;
        Content = _status;
        // Running in Opened means the window is already visible when the check and the import
        // update its text.
        Opened += async (_, _) =>
        {
            if (!LicenseService.HasLicense(importer.RequiredLicenseProject))
            {
                _status.Text = $"{importer.Title}\n\nNo licence for project \"{importer.RequiredLicenseProject}\": the importer is not started.";
                return;
            }
            string? amf = await importer.RunAsync(this, CancellationToken.None);
            _status.Text = amf is null ? "Import closed without a measurement." : $"Measurement saved: {amf}";
        };
    }

    public object OwnerWindow => this;

    public string PoliciesPath => Path.Combine(AppContext.BaseDirectory, "policies.json");

    /// <summary>
    /// Passing a message "Reading" with progress 42.4 shows "Reading 42 %". A null message clears
    /// the text even when progress is set.
    /// </summary>
    public void SetBusy(string? message = null, float? progress = null) =>
        _status.Text = message is null ? "" : progress is { } p ? $"{message} {p:0} %" : message;
}

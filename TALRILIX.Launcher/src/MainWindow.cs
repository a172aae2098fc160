using System.Diagnostics;
using System.Globalization;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using TALRILIX.ClientCore;
using Windows.Storage.Pickers;

namespace TALRILIX.Launcher;

/// <summary>
/// The launcher's only window. The bundle at the end of the exe decides what it shows: nothing to
/// do without one (template), the Install button for a setup, and otherwise the launcher itself or,
/// with --uninstall, its removal.
/// </summary>
public sealed class MainWindow : Window
{
    readonly string[] args = Environment.GetCommandLineArgs();
    readonly string processPath = Environment.ProcessPath!;
    readonly Text text = new() { Language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru" ? "ru" : "en" };
    readonly List<Action> labels = [];
    readonly List<Control> controls = [];
    readonly Grid root = new() { Padding = new Thickness(24) };
    readonly StackPanel page = new() { Spacing = 12 };
    readonly Image icon = new() { Width = 56, Height = 56 };
    readonly TextBlock title = new() { FontSize = 28, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    readonly TextBlock tagline = new() { TextWrapping = TextWrapping.Wrap };
    readonly TextBlock server = new();
    readonly ProgressBar progress = new() { Maximum = 100 };
    readonly TextBlock stage = new() { TextWrapping = TextWrapping.Wrap };
    readonly TextBlock message = new() { TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Microsoft.UI.Colors.OrangeRed) };
    Bundle? bundle;
    Engine? engine;
    bool busy;

    public MainWindow()
    {
        AppWindow.Resize(new Windows.Graphics.SizeInt32(960, 720));
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        header.Children.Add(icon);
        header.Children.Add(new StackPanel { Children = { title, tagline } });
        page.Children.Add(header);
        root.Children.Add(new ScrollViewer { Content = page });
        Content = root;
        root.Loaded += async (_, _) => await Start();
        Closed += (_, _) => engine?.Dispose();
    }

    bool Smoke => args.Contains("--smoke");

    async Task Start()
    {
        try
        {
            bundle = await Embedded.Read(processPath);
            if (bundle == null) Template();
            else if (bundle.Purpose == "install") Setup(bundle);
            else if (args.Contains("--uninstall")) Uninstall(bundle);
            else await Launcher(bundle);
            Relabel();
        }
        catch (Exception error)
        {
            Program.SmokeFailure(error);
            Show(error);
        }
        if (Smoke) Close();
    }

    void Template()
    {
        Title = "7TALRILIX";
        Label(title, "launcherTitle");
        Label(tagline, "templateNoProfile");
    }

    void Setup(Bundle setup)
    {
        Brand(setup);
        page.Children.Add(Label(new TextBlock { TextWrapping = TextWrapping.Wrap }, "setupIntro"));
        page.Children.Add(JobButton("installLauncher", async () =>
        {
            var installed = await Installation.Install(processPath, setup);
            Process.Start(new ProcessStartInfo(installed) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(installed)! })?.Dispose();
            Close();
        }, true));
        page.Children.Add(message);
    }

    void Uninstall(Bundle installed)
    {
        Brand(installed);
        page.Children.Add(Label(new TextBlock { TextWrapping = TextWrapping.Wrap }, "uninstallConfirm"));
        page.Children.Add(Row(JobButton("uninstall", async () => { await Installation.Remove(installed, processPath); Close(); }, true), JobButton("cancel", () => { Close(); return Task.CompletedTask; })));
        page.Children.Add(message);
    }

    async Task Launcher(Bundle launcher)
    {
        engine = new Engine(launcher, processPath, Helper());
        engine.Changed += change => DispatcherQueue.TryEnqueue(() => Progress(change));
        engine.Restarting += () => DispatcherQueue.TryEnqueue(Close);
        await engine.Initialize();
        text.Import(engine.Bundle);
        text.Language = engine.Settings.Value.Language;
        Brand(engine.Bundle);
        try { Installation.RefreshInstalled(engine.Profile, processPath); }
        catch (Exception error) { Show(error); }
        var settings = engine.Settings.Value;
        if (!Smoke && (!settings.DiagnosticsConsentAsked || settings.DiagnosticsConsentVersion < 1)) await Consent();
        page.Children.Add(server);
        page.Children.Add(Row(JobButton("play", () => engine.Check(true), true), JobButton("check", () => engine.Check(false)), JobButton("fullCheck", () => engine.Check(false, true)),
            JobButton("removeMods", () => engine.Maintain(false)), JobButton("restoreMods", () => engine.Maintain(true))));
        page.Children.Add(progress);
        page.Children.Add(stage);
        page.Children.Add(message);

        var folder = Control(new TextBox { Text = settings.GamePath, MinWidth = 480 }, "gameFolderLabel");
        folder.LostFocus += async (_, _) => { settings.GamePath = folder.Text.Trim(); await Save(); };
        var browse = JobButton("browse", async () =>
        {
            var picker = new FolderPicker();
            picker.FileTypeFilter.Add("*");
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
            if (await picker.PickSingleFolderAsync() is { } picked) { folder.Text = settings.GamePath = picked.Path; await Save(); }
        });
        page.Children.Add(Row(folder, browse));
        page.Children.Add(Option("autoConnect", settings.AutoConnect, value => settings.AutoConnect = value));
        page.Children.Add(Option("autoLaunch", settings.AutoLaunch, value => settings.AutoLaunch = value));
        page.Children.Add(Option("shareDiagnostics", settings.ShareDiagnostics, value => settings.ShareDiagnostics = value));
        var language = Control(new ComboBox { MinWidth = 200 }, "language");
        foreach (var code in engine.Profile.Locales) language.Items.Add(engine.Bundle.Locales.TryGetValue(code, out var locale) && locale.NativeName.Length > 0 ? locale.NativeName : code);
        language.SelectedIndex = Array.IndexOf(engine.Profile.Locales, settings.Language);
        language.SelectionChanged += async (_, _) =>
        {
            if (language.SelectedIndex < 0) return;
            text.Language = settings.Language = engine.Profile.Locales[language.SelectedIndex];
            Relabel();
            await Save();
        };
        page.Children.Add(language);
        var password = Control(new PasswordBox { MinWidth = 280, Visibility = settings.PasswordCipher.Length > 0 ? Visibility.Visible : Visibility.Collapsed }, "serverPassword");
        password.PasswordChanged += async (_, _) =>
        {
            try { engine.Settings.SetPassword(password.Password); await engine.Settings.Save(); }
            catch (Exception error) { Show(error); }
        };
        engine.PasswordRequired += required => DispatcherQueue.TryEnqueue(() => password.Visibility = required ? Visibility.Visible : Visibility.Collapsed);
        page.Children.Add(password);
        Relabel();
        if (Smoke) return;
        _ = Status();
        _ = Refresh();
        await Run(async () =>
        {
            if (await engine.StartupUpdate()) return;
            var resume = Array.IndexOf(args, "--resume-play");
            if (resume >= 0 && resume + 1 < args.Length && engine.Settings.TakeResume(args[resume + 1], engine.Profile.ProfileId, Engine.RuntimeVersion) != null)
            {
                await engine.Settings.Save();
                await engine.Check(true);
            }
            else if (settings.AutoLaunch) await engine.Check(true);
        });
    }

    async Task Consent()
    {
        var dialog = new ContentDialog
        {
            XamlRoot = root.XamlRoot, Title = text["consentTitle"], Content = new TextBlock { Text = text["consentText"], TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = text["consentShare"], CloseButtonText = text["consentDecline"]
        };
        var settings = engine!.Settings.Value;
        settings.ShareDiagnostics = await dialog.ShowAsync() == ContentDialogResult.Primary;
        settings.DiagnosticsConsentAsked = true;
        settings.DiagnosticsConsentVersion = 1;
        await Save();
    }

    async Task Status()
    {
        try { server.Text = text[(await engine!.ServerStatus()).Online ? "serverOnline" : "serverOffline"]; }
        catch (Exception error) when (error is ClientFailure or HttpRequestException or OperationCanceledException) { server.Text = text["serverUnknown"]; }
    }

    async Task Refresh()
    {
        // The next profile only takes effect at the next start; a failed refresh keeps the current one.
        try { await engine!.CacheNextProfile(); }
        catch (Exception error) when (error is ClientFailure or HttpRequestException or OperationCanceledException or IOException) { }
    }

    async Task Save()
    {
        try { await engine!.Settings.Save(); }
        catch (Exception error) { Show(error); }
    }

    /// <summary>Runs one job at a time with every control disabled, and shows and reports its failure.</summary>
    async Task Run(Func<Task> job)
    {
        if (busy) return;
        busy = true;
        foreach (var control in controls) control.IsEnabled = false;
        message.Text = "";
        try { await job(); }
        catch (Exception error)
        {
            Show(error);
            if (engine != null) await engine.ReportLauncherError(error is ClientFailure failure ? failure.Code : error.GetType().Name);
        }
        finally
        {
            busy = false;
            foreach (var control in controls) control.IsEnabled = true;
        }
    }

    void Show(Exception error) => message.Text = text[error is ClientFailure failure ? failure.Code : "unexpected"];

    void Progress(Progress change)
    {
        progress.Value = change.Percent;
        stage.Text = text[change.Stage] + (change.Detail.Length > 0 ? ": " + change.Detail : "");
    }

    void Brand(Bundle branded)
    {
        var profile = branded.Profile;
        Title = profile.DisplayName;
        labels.Add(() => { title.Text = Localized("title", profile.DisplayName); tagline.Text = Localized("tagline", profile.Tagline); });
        var accent = Convert.FromHexString(profile.Theme.Accent[1..]);
        root.Resources["AccentButtonBackground"] = root.Resources["AccentButtonBackgroundPointerOver"] = progress.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, accent[0], accent[1], accent[2]));
        if (branded.Assets.TryGetValue("background", out var background))
            root.Background = new ImageBrush { ImageSource = Picture(background), Stretch = Stretch.UniformToFill, Opacity = 0.35 };
        if (branded.Assets.TryGetValue("icon", out var image))
        {
            icon.Source = Picture(image);
            if (image.Mime == "image/x-icon")
            {
                var file = Path.Combine(Path.GetTempPath(), "7TALRILIX-" + profile.ProfileId + ".ico");
                File.WriteAllBytes(file, Embedded.AssetBytes(image));
                AppWindow.SetIcon(file);
            }
        }
    }

    static BitmapImage Picture(Asset asset)
    {
        var picture = new BitmapImage();
        picture.SetSource(new MemoryStream(Embedded.AssetBytes(asset)).AsRandomAccessStream());
        return picture;
    }

    // A profile's locale may carry its own "native.title" or "native.tagline"; otherwise the profile's text is shown.
    string Localized(string key, string fallback) => text[key] is var value && value != key ? value : fallback;

    /// <summary>
    /// Writes the embedded GameLauncher helper under the launcher's local data folder when it is
    /// missing or differs, and returns its path for the engine.
    /// </summary>
    static string Helper()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "7TALRILIX-Client-Launcher", "Helper", "GameLauncher.exe");
        using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream("GameLauncher.exe")!;
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        Paths.Plain(path);
        if (!File.Exists(path) || !File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, bytes);
        }
        return path;
    }

    void Relabel() { foreach (var label in labels) label(); }

    TextBlock Label(TextBlock block, string key)
    {
        labels.Add(() => block.Text = text[key]);
        return block;
    }

    T Control<T>(T control, string key) where T : Control
    {
        labels.Add(() => control.SetValue(control switch { TextBox => TextBox.HeaderProperty, ComboBox => ComboBox.HeaderProperty, _ => PasswordBox.HeaderProperty }, text[key]));
        controls.Add(control);
        return control;
    }

    Button JobButton(string key, Func<Task> job, bool accent = false)
    {
        var button = new Button { Style = accent ? (Style)Application.Current.Resources["AccentButtonStyle"] : null };
        button.Click += async (_, _) => await Run(job);
        labels.Add(() => button.Content = text[key]);
        controls.Add(button);
        return button;
    }

    CheckBox Option(string key, bool value, Action<bool> set)
    {
        var box = new CheckBox { IsChecked = value };
        box.Click += async (_, _) => { set(box.IsChecked == true); await Save(); };
        labels.Add(() => box.Content = text[key]);
        controls.Add(box);
        return box;
    }

    static StackPanel Row(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var child in children) row.Children.Add(child);
        return row;
    }
}

/*
 * Starts the launcher as a WinUI app, or runs a one-shot uninstall or update step and exits when
 * given those argument forms. For a normal start, it reads the bundle embedded in its own
 * executable. It then builds a single-instance key from the bundle's profile and purpose and hands
 * activation to an instance already running under that key. Text holds per-language string
 * catalogs built from embedded JSON, which bundle locales can extend.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;

namespace TALRILIX.Launcher;

public static class Program
{
    /// <summary>
    /// Writes the exception to startup-failed.txt in the directory named after --smoke; nothing is
    /// written if --smoke is absent or is the last argument.
    /// </summary>
    internal static void SmokeFailure(Exception exception)
    {
        var args = Environment.GetCommandLineArgs();
        var index = Array.IndexOf(args, "--smoke");
        if (index >= 0 && index + 1 < args.Length)
        {
            Directory.CreateDirectory(args[index + 1]);
            File.WriteAllText(Path.Combine(args[index + 1], "startup-failed.txt"), exception.ToString());
        }
    }
    [STAThread]
    public static void Main(string[] args)
    {
        // Both numbers must parse, or startup falls through to the normal path; a failure sets
        // exit code 1 instead of throwing.
        if (args.Length == 3 && args[0] == "--finish-uninstall" && int.TryParse(args[1], out var pid) && long.TryParse(args[2], out var expected))
        {
            try { ClientCore.Installation.FinishRemove(Environment.ProcessPath!, pid, expected).GetAwaiter().GetResult(); }
            catch { Environment.ExitCode = 1; }
            return;
        }
        if (args.Length == 2 && args[0] == "--apply-update")
        {
            try { ClientCore.Updates.Apply(args[1], Environment.ProcessPath!).GetAwaiter().GetResult(); }
            catch { Environment.ExitCode = 1; }
            return;
        }

        WinRT.ComWrappersSupport.InitializeComWrappers(null);
        if (!args.Contains("--smoke"))
        {
            var bundle = ClientCore.Embedded.Read(Environment.ProcessPath!).GetAwaiter().GetResult();
            // Profile "abc" with purpose "install" gets the suffix "-abc-setup"; no bundle plus
            // --uninstall gets "-template-uninstall", so setup, uninstall and client run as
            // separate single instances.
            var key = "7TALRILIX-Client-" + (bundle?.Profile.ProfileId ?? "template")
                + (bundle?.Purpose == "install" ? "-setup" : args.Contains("--uninstall") ? "-uninstall" : "");
            var instance = AppInstance.FindOrRegisterForKey(key);
            if (!instance.IsCurrent)
            {
                instance.RedirectActivationToAsync(AppInstance.GetCurrent().GetActivatedEventArgs()).AsTask().GetAwaiter().GetResult();
                return;
            }
            // Marshals onto the window's dispatcher queue; does nothing when no window exists.
            instance.Activated += (_, _) => App.ActiveWindow?.DispatcherQueue.TryEnqueue(() => App.ActiveWindow?.Activate());
        }
        Application.Start(_ =>
        {
            // Lets awaits inside App resume on the UI thread.
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }
}

public sealed class Text
{
    readonly Dictionary<string, Dictionary<string, string>> catalogs = [];
    public string Language { get; set; } = "en";
    public Text()
    {
        foreach (var language in new[] { "en", "ru" })
        {
            using var stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream($"TALRILIX.ClientLauncher.Strings.{language}.json")!;
            using var reader = new StreamReader(stream);
            catalogs[language] = ClientCore.Json.Read<Dictionary<string, string>>(reader.ReadToEnd());
        }
    }
    public void Import(ClientCore.Bundle bundle)
    {
        foreach (var (language, locale) in bundle.Locales)
        {
            if (!catalogs.TryGetValue(language, out var target))
                target = catalogs[language] = [];
            // "native.title" is stored as "title"; values over 4096 characters are skipped and
            // later entries overwrite built-in ones.
            foreach (var (key, value) in locale.Messages.Where(p => p.Key.StartsWith("native.") && p.Value.Length <= 4096))
                target[key[7..]] = value;
        }
    }
    /// <summary>
    /// An unknown language falls back to English, then to the key itself.
    /// </summary>
    public string this[string key] =>
        catalogs.TryGetValue(Language, out var language) && language.TryGetValue(key, out var value)
            ? value
            : catalogs["en"].GetValueOrDefault(key, key);
}

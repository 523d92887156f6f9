/*
 * Registers the preset file extension under the current user's registry classes so that opening
 * such a file starts this executable with the file path as its argument.
 * EnsureRegisteredForCurrentUser finds the running executable and skips quietly if it is not on
 * disk. It then picks an icon and has RegisterExtension write the extension-to-ProgId mapping, the
 * ProgId's display name, its DefaultIcon and its open command, and finally ask the shell to
 * refresh. Any exception is written to the startup diagnostics log and swallowed, so a failed
 * registration never stops startup.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Ui;

/// <summary>Registers <c>.titanaeq</c> for the current user (double-click opens the app with the file path).</summary>
public static class PresetFileAssociationRegistrar
{
    private const string Extension = ".titanaeq";
    private const string ProgId = "GalbevelToolsAnalyzer.Preset";

    public static void EnsureRegisteredForCurrentUser()
    {
        try
        {
            var exePath = ResolveExecutablePath();
            // Without a real executable path no working open command could be written, so nothing
            // is registered and nothing is logged.
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            {
                return;
            }

            var iconPath = ResolvePresetIconPath();
            RegisterExtension(exePath, iconPath);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Startup($"preset_file_assoc_skip error={ex.Message}");
        }
    }

    private static void RegisterExtension(string exePath, string iconPath)
    {
        using (var ext = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{Extension}"))
        {
            // The extension key's default value only names the ProgId; the ProgId key below holds
            // the icon and the command that actually open the file.
            ext.SetValue(string.Empty, ProgId);
        }

        using (var prog = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ProgId}"))
        {
            prog.SetValue(string.Empty, "Galbevel Tools Analyzer Preset");

            using (var icon = prog.CreateSubKey("DefaultIcon"))
            {
                // The trailing ",0" selects the first icon resource, which also works when the
                // executable is used as the icon file.
                icon.SetValue(string.Empty, $"\"{iconPath}\",0");
            }

            using (var command = prog.CreateSubKey(@"shell\open\command"))
            {
                // The shell replaces %1 with the opened file's path; both paths are quoted so
                // paths containing spaces arrive as single arguments.
                command.SetValue(string.Empty, $"\"{exePath}\" \"%1\"");
            }
        }

        try
        {
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
        }
        catch
        {
            // Best-effort shell refresh only.
        }

        DiagnosticLog.Startup("preset_file_assoc_ok ext=.titanaeq");
    }

    [DllImport("shell32.dll", EntryPoint = "SHChangeNotify")]
    private static extern void SHChangeNotify(int eventId, int flags, nint item1, nint item2);

    private static string ResolveExecutablePath()
    {
        // The process path comes first; after it the main module's file name is tried, then the
        // executing assembly's location.
        if (!string.IsNullOrWhiteSpace(Environment.ProcessPath))
        {
            return Environment.ProcessPath;
        }

        return Process.GetCurrentProcess().MainModule?.FileName
            ?? Assembly.GetExecutingAssembly().Location;
    }

    private static string ResolvePresetIconPath()
    {
        var branding = Path.Combine(AppContext.BaseDirectory, "Assets", "Branding", "app.ico");
        // If the bundled .ico is missing, the executable serves as the icon source.
        return File.Exists(branding) ? branding : ResolveExecutablePath();
    }
}

using System.IO;
using System.Runtime.InteropServices;

namespace Thirai.Services;

/// <summary>What Thirai asks of Windows itself: a screen that stays on, and a start with Windows.</summary>
public static class WindowsIntegration
{
    private const uint EsContinuous = 0x80000000, EsSystemRequired = 0x1, EsDisplayRequired = 0x2;

    /// <summary>Keeps the screen and the computer awake while true; call from the UI thread.</summary>
    public static void KeepScreenAwake(bool awake) =>
        SetThreadExecutionState(awake ? EsContinuous | EsSystemRequired | EsDisplayRequired : EsContinuous);

    private static string ShortcutPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Thirai.lnk");

    /// <summary>A shortcut to Thirai in this user's Startup folder; read from the folder each time.</summary>
    public static bool StartsWithWindows
    {
        get => File.Exists(ShortcutPath);
        set
        {
            if (!value)
            {
                File.Delete(ShortcutPath);
                return;
            }
            // The Windows Script Host writes .lnk files.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            var shortcut = shell.CreateShortcut(ShortcutPath);
            shortcut.TargetPath = Environment.ProcessPath;
            shortcut.WorkingDirectory = AppContext.BaseDirectory;
            shortcut.Save();
        }
    }

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);
}

using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Thirai.Services;

/// <summary>
/// Tells a hand on the mouse from synthesized mouse input.
///
/// Raw input names the device each report came from; synthesized input
/// arrives without a device, which is what draws the line between the two.
/// </summary>
public static class RealInput
{
    private const int WM_INPUT = 0x00FF;
    private const uint RID_INPUT = 0x10000003;
    private const uint RIM_TYPEMOUSE = 0;
    private const uint RIDEV_INPUTSINK = 0x00000100;
    private const ushort GenericDesktop = 0x01, Mouse = 0x02;

    /// <summary>
    /// A movement counts as recent for 400 ms after the last real report.
    /// </summary>
    private static readonly TimeSpan Recent = TimeSpan.FromMilliseconds(400);
    private static DateTime _lastMouse = DateTime.MinValue;

    private static HwndSource? _source;

    /// <summary>
    /// Whether genuine input can be told apart from synthetic. When it cannot,
    /// any mouse movement has to count.
    /// </summary>
    public static bool Available { get; private set; }

    /// <summary>True when the mouse moved by a hand recently. Call from the UI thread.</summary>
    public static bool MouseMovedRecently =>
        !Available || DateTime.UtcNow - _lastMouse < Recent;

    /// <summary>Listen for a real mouse. Safe to call whenever; no-op once started.</summary>
    public static void Start(Window window)
    {
        if (_source is not null) return;

        try
        {
            var handle = new WindowInteropHelper(window).Handle;
            _source = HwndSource.FromHwnd(handle);
            // A window without a handle yet gives no source; _source stays null, so a later call
            // can try again.
            if (_source is null) return;

            var device = new RawInputDevice
            {
                UsagePage = GenericDesktop,
                Usage = Mouse,
                Flags = RIDEV_INPUTSINK, // all mice, not just when focused
                Target = handle,
            };

            if (!RegisterRawInputDevices(new[] { device }, 1, (uint)Marshal.SizeOf<RawInputDevice>()))
            {
                Log.Info("Raw mouse input unavailable; all mouse movement counts in the player");
                // Cleared so a later Start can try again.
                _source = null;
                return;
            }

            _source.AddHook(WndProc);
            Available = true;
        }
        catch (Exception ex)
        {
            Log.Error("Could not watch the mouse", ex);
            _source = null;
        }
    }

    private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_INPUT)
            Read(lParam);
        // Zero with handled left false lets WPF go on handling the message as usual.
        return IntPtr.Zero;
    }

    private static void Read(IntPtr rawInput)
    {
        var headerSize = (uint)Marshal.SizeOf<RawInputHeader>();
        uint size = 0;
        // The first call with no buffer only asks for the size of the report.
        GetRawInputData(rawInput, RID_INPUT, IntPtr.Zero, ref size, headerSize);
        // A mouse report is far smaller than 1024 bytes; anything outside that range is ignored
        // rather than allocated.
        if (size == 0 || size > 1024) return;

        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            // A short or failed read returns a value other than size, and the report is dropped.
            if (GetRawInputData(rawInput, RID_INPUT, buffer, ref size, headerSize) != size) return;

            var header = Marshal.PtrToStructure<RawInputHeader>(buffer);
            if (header.Device == IntPtr.Zero) return; // synthesized input has no device
            if (header.Type != RIM_TYPEMOUSE) return;

            // The mouse data follows directly after the header in the same buffer.
            var mouse = Marshal.PtrToStructure<RawMouse>(buffer + (int)headerSize);

            // Movement, a click, a press, or a wheel. Absolute positions from a
            // remote desktop report as movement with the absolute bit set.
            if (mouse.LastX != 0 || mouse.LastY != 0 || mouse.ButtonFlags != 0 || (mouse.Flags & 0x01) != 0)
                _lastMouse = DateTime.UtcNow;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    // ------------------------------------------------------------ native API

    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputDevice
    {
        public ushort UsagePage, Usage;
        public uint Flags;
        public IntPtr Target;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterRawInputDevices(RawInputDevice[] devices, uint count, uint size);

    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputHeader
    {
        /// <summary>
        /// Device and WParam are pointer sized, so the header size, and so the mouse data offset,
        /// follows the process bitness.
        /// </summary>
        public uint Type, Size;
        public IntPtr Device, WParam;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RawMouse
    {
        public ushort Flags, Padding, ButtonFlags, ButtonData;
        public uint RawButtons;
        public int LastX, LastY;
        public uint ExtraInformation;
    }

    [DllImport("user32.dll")]
    private static extern uint GetRawInputData(IntPtr rawInput, uint command, IntPtr data, ref uint size, uint headerSize);
}

/*
 * Applies the engineer's checked input to this computer through SendInput. Pointer fractions are
 * placed on the selected display and sent as absolute moves over the whole virtual desktop.
 * Buttons and keys pressed and not yet released are tracked, so ReleaseAll can let go of all of
 * them at once; a release Windows did not take (another desktop in front, a busy input queue) is
 * kept as stranded and sent again by RetryReleases until it goes through.
 */
using System.Runtime.InteropServices;

namespace CalsaZa.Remote.Input;

/// <summary>
/// The Windows <see cref="IInputSink"/>: SendInput on the display the engineer is watching.
/// Used on one thread, like the rest of the session.
/// </summary>
public sealed class WindowsInputSink : IInputSink
{
    /// <summary>CCHDEVICENAME: no display name is longer.</summary>
    private const int MaxDeviceName = 32;

    private const uint InputMouse = 0;
    private const uint InputKeyboard = 1;
    private const uint MouseMove = 0x0001;
    private const uint MouseLeftDown = 0x0002;
    private const uint MouseLeftUp = 0x0004;
    private const uint MouseRightDown = 0x0008;
    private const uint MouseRightUp = 0x0010;
    private const uint MouseMiddleDown = 0x0020;
    private const uint MouseMiddleUp = 0x0040;
    private const uint MouseWheel = 0x0800;
    private const uint MouseHWheel = 0x1000;
    private const uint MouseVirtualDesk = 0x4000;
    private const uint MouseAbsolute = 0x8000;
    private const uint KeyExtended = 0x0001;
    private const uint KeyUp = 0x0002;

    /// <summary>Keys whose scan code carries the E0 prefix: arrows, the navigation block, right
    /// Ctrl and Alt, the Windows and menu keys, Num Lock, numpad divide.</summary>
    private static readonly HashSet<int> ExtendedKeys =
        [0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28, 0x2C, 0x2D, 0x2E, 0x5B, 0x5C, 0x5D, 0x6F, 0x90, 0xA3, 0xA5];

    private readonly HashSet<PointerButton> _buttons = [];
    private readonly HashSet<int> _keys = [];
    private readonly HashSet<PointerButton> _strandedButtons = [];
    private readonly HashSet<int> _strandedKeys = [];

    /// <summary>The display coordinates go to; null until one is selected, which means the primary.</summary>
    private Display? _display;

    /// <inheritdoc />
    public bool SelectDisplay(string device)
    {
        var displays = Displays.Read();
        var named = string.IsNullOrWhiteSpace(device) || device.Length > MaxDeviceName
            ? null
            : displays.FirstOrDefault(display => string.Equals(display.Device, device, StringComparison.OrdinalIgnoreCase));
        _display = named ?? displays.FirstOrDefault(display => display.IsPrimary);
        return named is not null;
    }

    /// <inheritdoc />
    public void Apply(InputEvent input)
    {
        switch (input.Kind)
        {
            case InputKind.Move:
                Send(Pointer(input, MouseMove));
                break;
            case InputKind.ButtonDown:
                Send(Pointer(input, MouseMove), Mouse(0, 0, 0, Flags(input.Button, down: true)));
                _buttons.Add(input.Button);
                break;
            case InputKind.ButtonUp:
                _buttons.Remove(input.Button);
                if (!Send(Pointer(input, MouseMove), Mouse(0, 0, 0, Flags(input.Button, down: false))))
                    _strandedButtons.Add(input.Button);
                break;
            case InputKind.Wheel:
                Send(Pointer(input, MouseMove));
                // Windows counts a forward (up) turn and a turn to the right as positive.
                if (input.DeltaY != 0) Send(Mouse(0, 0, input.DeltaY, MouseWheel));
                if (input.DeltaX != 0) Send(Mouse(0, 0, input.DeltaX, MouseHWheel));
                break;
            case InputKind.KeyDown:
                Send(Key(input.Key, up: false));
                _keys.Add(input.Key);
                break;
            case InputKind.KeyUp:
                _keys.Remove(input.Key);
                if (!Send(Key(input.Key, up: true))) _strandedKeys.Add(input.Key);
                break;
        }
    }

    /// <inheritdoc />
    public int ReleaseAll()
    {
        var released = _buttons.Count + _keys.Count;
        foreach (var button in _buttons)
            if (!Send(Mouse(0, 0, 0, Flags(button, down: false)))) _strandedButtons.Add(button);
        foreach (var key in _keys)
            if (!Send(Key(key, up: true))) _strandedKeys.Add(key);
        _buttons.Clear();
        _keys.Clear();
        return released;
    }

    /// <inheritdoc />
    public void RetryReleases()
    {
        _strandedButtons.RemoveWhere(button => Send(Mouse(0, 0, 0, Flags(button, down: false))));
        _strandedKeys.RemoveWhere(key => Send(Key(key, up: true)));
    }

    /// <summary>An absolute move to the event's point on the selected display.</summary>
    private Native.Input Pointer(InputEvent input, uint flags)
    {
        var display = _display ?? Displays.Read().FirstOrDefault(d => d.IsPrimary);
        if (display is null) return Mouse(0, 0, 0, flags);

        var x = display.Left + input.X * (display.Width - 1);
        var y = display.Top + input.Y * (display.Height - 1);
        // Absolute coordinates run from 0 to 65535 across the whole virtual desktop.
        var left = Native.GetSystemMetrics(76);
        var top = Native.GetSystemMetrics(77);
        var width = Math.Max(Native.GetSystemMetrics(78) - 1, 1);
        var height = Math.Max(Native.GetSystemMetrics(79) - 1, 1);
        return Mouse(
            (int)Math.Round((x - left) * 65535 / width),
            (int)Math.Round((y - top) * 65535 / height),
            0, flags | MouseAbsolute | MouseVirtualDesk);
    }

    private static uint Flags(PointerButton button, bool down) => button switch
    {
        PointerButton.Right => down ? MouseRightDown : MouseRightUp,
        PointerButton.Middle => down ? MouseMiddleDown : MouseMiddleUp,
        _ => down ? MouseLeftDown : MouseLeftUp,
    };

    private static Native.Input Mouse(int dx, int dy, int data, uint flags) => new()
    {
        Type = InputMouse,
        Data = new Native.InputUnion
        {
            Mouse = new Native.MouseInput { Dx = dx, Dy = dy, MouseData = data, Flags = flags },
        },
    };

    private static Native.Input Key(int key, bool up) => new()
    {
        Type = InputKeyboard,
        Data = new Native.InputUnion
        {
            Keyboard = new Native.KeyboardInput
            {
                Vk = (ushort)key,
                Scan = (ushort)Native.MapVirtualKey((uint)key, 0),
                Flags = (up ? KeyUp : 0) | (ExtendedKeys.Contains(key) ? KeyExtended : 0),
            },
        },
    };

    /// <summary>Whether Windows took every one of the inputs.</summary>
    private static bool Send(params Native.Input[] inputs) =>
        OperatingSystem.IsWindows()
        && Native.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Native.Input>()) == inputs.Length;

    private static class Native
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct Input
        {
            public uint Type;
            public InputUnion Data;
        }

        [StructLayout(LayoutKind.Explicit)]
        public struct InputUnion
        {
            [FieldOffset(0)] public MouseInput Mouse;
            [FieldOffset(0)] public KeyboardInput Keyboard;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MouseInput
        {
            public int Dx;
            public int Dy;
            public int MouseData;
            public uint Flags;
            public uint Time;
            public IntPtr ExtraInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct KeyboardInput
        {
            public ushort Vk;
            public ushort Scan;
            public uint Flags;
            public uint Time;
            public IntPtr ExtraInfo;
        }

        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint SendInput(uint count, Input[] inputs, int size);

        [DllImport("user32.dll")]
        public static extern int GetSystemMetrics(int index);

        [DllImport("user32.dll", EntryPoint = "MapVirtualKeyW")]
        public static extern uint MapVirtualKey(uint code, uint mapType);
    }
}

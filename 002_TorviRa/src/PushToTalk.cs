using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Threading;

namespace TorviRa;

/// <summary>
/// A push-to-talk key or joystick button, watched whichever window has the focus. It only
/// watches: the key still reaches the simulator. A binding is "key:VK" for a keyboard key, by its
/// Windows virtual-key code, or "joy:ID:BUTTON" for a joystick button, both counted from zero.
/// </summary>
public sealed class PushToTalk : IDisposable
{
    private const int Joysticks = 16;
    private const int Buttons = 32;
    private const int Escape = 0x1B;

    private readonly DispatcherTimer _timer;
    private string _binding = "";
    private bool _down;
    private Action<string>? _learning;
    /// <summary>What was already held when learning began, so only a new press counts.</summary>
    private HashSet<string> _heldAtLearn = [];

    /// <summary>Every event fires on this dispatcher.</summary>
    public PushToTalk(Dispatcher dispatcher)
    {
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(25), DispatcherPriority.Input, (_, _) => Poll(), dispatcher);
        _timer.Start();
    }

    /// <summary>The key or button; empty for none, when nothing fires.</summary>
    public string Binding
    {
        get => _binding;
        set
        {
            // A key held while the binding changes is let go first, so a recording never sticks.
            if (_down) { _down = false; Released?.Invoke(); }
            _binding = value ?? "";
        }
    }

    /// <summary>The binding went down.</summary>
    public event Action? Pressed;
    /// <summary>The binding came up, or changed while held.</summary>
    public event Action? Released;

    /// <summary>
    /// Waits for the next key or joystick button pressed, and hands its binding back once; Esc
    /// gives an empty binding. Mouse buttons don't count.
    /// </summary>
    public void Learn(Action<string> chosen)
    {
        _heldAtLearn = Held().ToHashSet();
        _learning = chosen;
    }

    /// <summary>The binding as the pilot reads it, such as "F9" or "Joystick 2 button 5".</summary>
    public static string Describe(string binding)
    {
        string[] parts = binding.Split(':');
        if (parts.Length == 2 && parts[0] == "key" && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int vk))
            return KeyInterop.KeyFromVirtualKey(vk).ToString();
        if (parts.Length == 3 && parts[0] == "joy"
            && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int id)
            && int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out int button))
            return $"Joystick {id + 1} button {button + 1}";
        return "not set";
    }

    public void Dispose() => _timer.Stop();

    private void Poll()
    {
        if (_learning is { } chosen)
        {
            string? fresh = Held().FirstOrDefault(b => !_heldAtLearn.Contains(b));
            if (fresh is null) return;
            _learning = null;
            chosen(fresh == Key(Escape) ? "" : fresh);
            // The key just chosen is still held: it counts from its next press.
            _down = _binding.Length > 0 && IsDown(_binding);
            return;
        }
        bool down = _binding.Length > 0 && IsDown(_binding);
        if (down == _down) return;
        _down = down;
        (down ? Pressed : Released)?.Invoke();
    }

    private static string Key(int vk) => "key:" + vk.ToString(CultureInfo.InvariantCulture);

    /// <summary>Every key and joystick button held right now, as bindings.</summary>
    private static IEnumerable<string> Held()
    {
        // From backspace on: codes 1 to 6 are the mouse buttons and Cancel.
        for (int vk = 0x08; vk <= 0xFE; vk++)
            if ((GetAsyncKeyState(vk) & 0x8000) != 0) yield return Key(vk);
        for (int id = 0; id < Joysticks; id++)
        {
            if (JoystickButtons(id) is not uint held) continue;
            for (int button = 0; button < Buttons; button++)
                if ((held & (1u << button)) != 0) yield return $"joy:{id.ToString(CultureInfo.InvariantCulture)}:{button.ToString(CultureInfo.InvariantCulture)}";
        }
    }

    private static bool IsDown(string binding)
    {
        string[] parts = binding.Split(':');
        if (parts.Length == 2 && parts[0] == "key" && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int vk))
            return (GetAsyncKeyState(vk) & 0x8000) != 0;
        return parts.Length == 3 && parts[0] == "joy"
            && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int id)
            && int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out int button)
            && button is >= 0 and < Buttons
            && JoystickButtons(id) is uint held && (held & (1u << button)) != 0;
    }

    /// <summary>The buttons held on a joystick, or null when there is none with that id.</summary>
    private static uint? JoystickButtons(int id)
    {
        var info = new JoyInfoEx { Size = (uint)Marshal.SizeOf<JoyInfoEx>(), Flags = ReturnButtons };
        return joyGetPosEx(id, ref info) == 0 ? info.Buttons : null;
    }

    private const uint ReturnButtons = 0x80;

    [StructLayout(LayoutKind.Sequential)]
    private struct JoyInfoEx
    {
        public uint Size, Flags, X, Y, Z, R, U, V, Buttons, ButtonNumber, Pov, Reserved1, Reserved2;
    }

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);

    [DllImport("winmm.dll")]
    private static extern int joyGetPosEx(int id, ref JoyInfoEx info);
}

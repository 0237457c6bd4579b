using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorviRa.Core;

namespace TorviRa;

/// <summary>
/// One aircraft type's checklist in a small window kept above the simulator, a sheet at a time.
/// It has no owner, so it stays up when the tracker is minimised or hidden in the tray.
/// </summary>
public sealed class ChecklistWindow
{
    private readonly Window _window;
    private readonly StackPanel _panel = new() { Margin = new Thickness(20, 18, 20, 14) };
    private readonly ChecklistType _type;
    private readonly Func<ChecklistType, Action, UIElement> _page;

    public event EventHandler? Closed;

    /// <param name="owner">The tracker's window, which the checklist opens beside.</param>
    /// <param name="page">Builds the sheet, given what rebuilds it after a tick or a jump.</param>
    public ChecklistWindow(Window owner, ChecklistType type, Func<ChecklistType, Action, UIElement> page)
    {
        _type = type;
        _page = page;
        _window = Dialog.Shell(null, type.Code + " checklist", 420);
        _window.Topmost = true;
        _window.ShowInTaskbar = true;
        _window.WindowStartupLocation = WindowStartupLocation.Manual;
        _window.Left = Math.Max(0, owner.Left + 100);
        _window.Top = Math.Max(0, owner.Top + 100);
        // A shell window has no title bar, so Esc and the Close button below are the ways out.
        _window.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) _window.Close(); };
        _window.Closed += (s, e) => Closed?.Invoke(this, e);
        Dialog.Fill(_window, _panel);
        Refill();
    }

    public void Show() => _window.Show();

    public void Activate()
    {
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    public void Close() => _window.Close();

    /// <summary>Draws the sheet again; the pager calls this after every tick and jump.</summary>
    private void Refill()
    {
        _panel.Children.Clear();
        _panel.Children.Add(Ui.SubTitle(_type.Code + ", " + _type.Name));
        _panel.Children.Add(_page(_type, Refill));
        var close = Ui.Button("Close", _window.Close, "Ghost");
        close.Margin = new Thickness(0, 10, 0, 0);
        _panel.Children.Add(Ui.Row(close));
    }
}

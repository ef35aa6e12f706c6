/*
 * Shows a full-screen break countdown. Start clamps the minutes to 1–120, draws the time and
 * starts a one-second dispatcher timer; each Tick takes off a second and redraws until zero, then
 * swaps the caption. The host forwards keys through HandleKey, which pauses, nudges the time, or
 * on Escape stops the timer and raises ExitRequested. Pausing only makes Tick skip, so the timer
 * keeps running and IsRunning stays true.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;

namespace Dorverex.App.Controls;

/// <summary>Countdown overlay for break mode. Space pauses, Up/Down adjust ±1 min.</summary>
public sealed class BreakView : Panel
{
    private readonly LedDigits _digits;
    private readonly TextBlock _caption;
    private readonly TextBlock _hint;
    private readonly DispatcherTimer _timer;
    private TimeSpan _remaining;
    private bool _paused;

    public event Action? ExitRequested;

    public BreakView()
    {
        Focusable = true;
        Background = new SolidColorBrush(Color.Parse("#F2000000")); // near-opaque black

        _digits = new LedDigits { Size = 180, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        // The digit colour follows the SkinLedBrush resource dynamically, so a skin change
        // recolours a running countdown.
        _digits.Bind(LedDigits.ForegroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("SkinLedBrush"));
        _caption = new TextBlock { FontSize = 28, FontWeight = FontWeight.SemiBold, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, Foreground = Brushes.White };
        _hint = new TextBlock
        {
            FontSize = 14,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Foreground = new SolidColorBrush(Colors.White, 0.6),
            Margin = new Thickness(0, 24, 0, 0),
        };

        Children.Add(new StackPanel
        {
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Spacing = 12,
            Children = { _caption, _digits, _hint },
        });

        // Created stopped; only Start or nothing else begins ticking.
        _timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => Tick());
    }

    public void Start(int minutes)
    {
        _remaining = TimeSpan.FromMinutes(Math.Clamp(minutes, 1, 120));
        _paused = false;
        _caption.Text = Core.I18n.Loc.T("zoomit.mode.break");
        _hint.Text = Core.I18n.Loc.T("zoomit.breakHint");
        Show();
        _timer.Start();
    }

    public void Stop() => _timer.Stop();

    /// <summary>A countdown is on (paused or not) until it ends or the view leaves.</summary>
    public bool IsRunning => _timer.IsEnabled;

    public void TogglePause() => _paused = !_paused;

    private void Tick()
    {
        if (_paused) return;
        // The tick that reaches zero still draws 00:00; the next tick stops the timer, making
        // IsRunning false, and shows the end caption.
        if (_remaining <= TimeSpan.Zero)
        {
            _timer.Stop();
            _caption.Text = Core.I18n.Loc.T("zoomit.breakOver");
            return;
        }
        _remaining -= TimeSpan.FromSeconds(1);
        Show();
    }

    /// <summary>
    /// Whole minutes come from TotalMinutes, so 75 minutes reads 75:00 instead of wrapping into
    /// hours.
    /// </summary>
    private void Show() => _digits.Text = $"{(int)_remaining.TotalMinutes:00}:{_remaining.Seconds:00}";

    public void HandleKey(KeyEventArgs e)
    {
        // Every key is consumed, even ones with no case below.
        e.Handled = true;
        switch (e.Key)
        {
            case Key.Escape:
                _timer.Stop();
                ExitRequested?.Invoke();
                break;
            case Key.Space:
                _paused = !_paused;
                break;
            case Key.Up:
                // Rounds down to a whole minute, then adds one: 4:30 becomes 5:00, never above
                // 120.
                _remaining = TimeSpan.FromMinutes(Math.Min(120, Math.Floor(_remaining.TotalMinutes) + 1));
                Show();
                break;
            case Key.Down:
                // Rounds up, then subtracts one: 4:30 becomes 4:00, and 0:30 becomes 1:00 because
                // of the one-minute floor.
                _remaining = TimeSpan.FromMinutes(Math.Max(1, Math.Ceiling(_remaining.TotalMinutes) - 1));
                Show();
                break;
        }
    }
}

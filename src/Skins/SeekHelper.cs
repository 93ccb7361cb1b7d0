/*
 * Provides the seek-bar behaviour for skin sliders: a press on the slider starts a drag, a release
 * anywhere in the window ends it and seeks once, and mouse movement shows a time tooltip above the
 * pointer. Playback updates arrive through Show and are ignored while a drag is in progress, so
 * the thumb stays where the user put it. The owning skin sets Enabled on each update, and Enabled
 * is checked when a drag starts and when the tooltip is drawn.
 */
using PC2TV.Core;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Track = System.Windows.Controls.Primitives.Track;

namespace PC2TV.Skins;

/// <summary>
/// Glue for seekable skin sliders: drag-then-release seek, a hover time
/// preview, and frozen-while-dragging display.
/// </summary>
public sealed class SeekHelper
{
    private readonly Slider slider;
    private readonly Popup tip;
    private readonly TextBlock tipText;
    private readonly Action<long> seek;
    private Window? window;

    public bool Dragging { get; private set; }
    public bool Enabled { get; set; }

    public SeekHelper(Slider slider, Brush tipBackground, Brush tipForeground,
                      System.Windows.Media.FontFamily tipFont, Action<long> seek)
    {
        this.slider = slider;
        this.seek = seek;
        tipText = new TextBlock { Foreground = tipForeground, FontFamily = tipFont, FontSize = 12 };
        tip = new Popup
        {
            PlacementTarget = slider,
            Placement = PlacementMode.Top,
            AllowsTransparency = true,
            IsHitTestVisible = false,
            Child = new Border
            {
                Background = tipBackground, CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 1, 6, 2), Child = tipText,
            },
        };

        // Registered with handledEventsToo so the press is still seen when the slider's thumb or
        // track has already handled it.
        slider.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent,
            new System.Windows.Input.MouseButtonEventHandler(OnDown), true);
        slider.MouseMove += OnMove;
        slider.MouseLeave += (_, _) => { if (!Dragging) tip.IsOpen = false; };
        slider.Loaded += (_, _) =>
        {
            // The window is only known once the slider is in the visual tree. The release handler
            // is attached there so a release outside the slider still ends the drag.
            window = Window.GetWindow(slider);
            window?.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent,
                new System.Windows.Input.MouseButtonEventHandler(OnUp), true);
        };
        slider.Unloaded += (_, _) =>
        {
            window?.RemoveHandler(UIElement.PreviewMouseLeftButtonUpEvent,
                new System.Windows.Input.MouseButtonEventHandler(OnUp));
            tip.IsOpen = false;
        };
    }

    public void Show(double positionSec, double durationSec)
    {
        if (Dragging) return;
        // A zero or unknown duration still gives a usable range. For example, position 75.3 with
        // duration 0 gives a maximum of 1 and a value of 1.
        slider.Maximum = Math.Max(1, durationSec);
        slider.Value = Math.Min(positionSec, slider.Maximum);
    }

    private void OnDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (Enabled) Dragging = true;
    }

    private void OnUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!Dragging) return;
        Dragging = false;
        if (!slider.IsMouseOver) tip.IsOpen = false;
        // Seconds become whole milliseconds by truncation, so 12.3456 s seeks to 12345.
        seek((long)(slider.Value * 1000));
    }

    private void OnMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        Track? track = Enabled
            ? (slider.Template?.FindName("PART_Track", slider) as Track) : null;
        if (track == null) { tip.IsOpen = false; return; }
        // The point can lie past the track ends, so the value is clamped to the slider range.
        double value = Math.Clamp(track.ValueFromPoint(e.GetPosition(track)),
                                  slider.Minimum, slider.Maximum);
        tipText.Text = Protocol.FormatTime((long)(value * 1000));
        tip.Child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Measures the tooltip first so it can be centred on the pointer and sit 4 px above the
        // slider.
        tip.HorizontalOffset = e.GetPosition(slider).X - tip.Child.DesiredSize.Width / 2;
        tip.VerticalOffset = -tip.Child.DesiredSize.Height - 4;
        tip.IsOpen = true;
    }
}

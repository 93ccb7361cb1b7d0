/*
 * Base control for skins. Derived skins override Render, RenderPlaylist and SetPlaylistOpen to
 * show state, and report input through the protected helpers, which raise ActionRequested,
 * SeekRequested and ItemOpened. Click handlers can point at OnAction, with a Tag that names a
 * RemoteAction. WirePlaylist and ShowPlaylist attach and fill a queue ListBox. The constructor
 * makes a press anywhere outside buttons, lists and sliders drag the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace PC2TV.Skins;

public class SkinBase : UserControl
{
    /// <summary>
    /// Passes the element that triggered the action along with the action.
    /// </summary>
    public event System.Action<RemoteAction, FrameworkElement>? ActionRequested;
    public event System.Action<long>? SeekRequested;
    public event System.Action<PlaylistItem>? ItemOpened;

    public SkinBase()
    {
        // Drag anywhere outside the controls — the whole window is the title bar.
        MouseLeftButtonDown += (_, e) =>
        {
            // Presses on buttons, list boxes and sliders, or on anything nested inside them, keep
            // their own behaviour instead of starting a drag.
            if (e.ButtonState != MouseButtonState.Pressed
                || e.OriginalSource is ButtonBase
                || IsInside<ButtonBase>(e.OriginalSource)
                || IsInside<ListBox>(e.OriginalSource)
                || IsInside<Slider>(e.OriginalSource)) return;
            // DragMove throws InvalidOperationException if the left button is no longer down when
            // it runs; that case is ignored.
            try { Window.GetWindow(this)?.DragMove(); }
            catch (InvalidOperationException) { }
        };
    }

    /// <summary>Brings the skin up to date.</summary>
    public virtual void Render(RemoteView view) { }

    /// <summary>Brings the skin's queue list up to date.</summary>
    public virtual void RenderPlaylist(PlaylistModel model) { }

    /// <summary>Brings the skin's "queue open" mark up to date.</summary>
    public virtual void SetPlaylistOpen(bool open) { }


    protected void OnAction(object sender, RoutedEventArgs e)
    {
        // Tag must be a string that parses as a RemoteAction, e.g. "Up"; otherwise nothing is
        // raised.
        if (sender is FrameworkElement f
            && System.Enum.TryParse(f.Tag as string, out RemoteAction a))
            Raise(a, f);
    }

    protected void Raise(RemoteAction action, FrameworkElement anchor)
        => ActionRequested?.Invoke(action, anchor);

    protected void RequestSeek(long ms) => SeekRequested?.Invoke(ms);
    protected void Open(PlaylistItem item) => ItemOpened?.Invoke(item);

    /// <summary>Opens items on double-click or Enter; Backspace goes up.</summary>
    protected void WirePlaylist(ListBox list)
    {
        list.MouseDoubleClick += (_, _) =>
        {
            if (list.SelectedItem is PlaylistItem item) Open(item);
        };
        list.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && list.SelectedItem is PlaylistItem item)
            {
                Open(item);
                e.Handled = true;
            }
            else if (e.Key == Key.Back) { Raise(RemoteAction.Up, list); e.Handled = true; }
        };
    }

    protected static void ShowPlaylist(ListBox list, PlaylistModel model)
    {
        list.ItemsSource = model.Items;
        // Selection and scroll position stay as they are when there is no current item.
        if (model.Current is { } current)
        {
            list.SelectedItem = current;
            list.ScrollIntoView(current);
        }
    }

    /// <summary>Whether <paramref name="source"/> sits inside a control of type T,
    /// walking Visual parents, or Logical parents where an element isn't Visual.</summary>
    private static bool IsInside<T>(object? source) where T : DependencyObject
    {
        // Walks from the clicked element up to the root. A Run inside a button's TextBlock is not
        // a Visual, so its logical parent is taken until a Visual is reached.
        for (var d = source as DependencyObject; d is not null;
            d = d is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d))
            if (d is T) return true;
        return false;
    }
}

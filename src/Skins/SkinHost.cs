/*
 * Declares the remote-control actions a skin can raise and the three severity levels a notice
 * carries.
 */
using System.Windows.Controls;
using PC2TV.Core;

namespace PC2TV.Skins;

public enum RemoteAction
{
    Play, Pause, Toggle, Stop, Prev, Next, Back, Forward,
    VolumeDown, VolumeUp, Mute, Audio, Subtitles, Aspect,
    TvStyle, Open, Devices, Mode, Menu, Playlist, Skin,
    Minimize, Close, Up, ChooseFolder, Maximize, Sync, ClearPlaylist
}

public enum InfoKind { Normal, Warning, Error }

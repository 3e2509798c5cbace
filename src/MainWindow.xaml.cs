using System.Windows;

namespace StarmadeRemake.Launcher;

public enum StatusType
{
    Ready,
    Checking,
    Updating,
    NeedsUpdate,
    Error
}

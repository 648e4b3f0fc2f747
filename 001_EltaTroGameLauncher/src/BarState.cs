namespace EltaTro.GameLauncher;

/// <summary>What the progress bar at the bottom shows, and what its button does.</summary>
public enum BarState
{
    Checking,
    Updating,
    Paused,
    NeedUpdate,
    Failed,
    Maintenance,
    Ready,
    Starting,
    Running,
    Blocked,
}

namespace KayakAudioguide.Models;

public enum DashboardIndicatorState
{
    Enabled,
    Disabled,
    Incomplete
}

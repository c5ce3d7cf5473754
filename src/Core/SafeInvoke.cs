using KayakAudioguide.Services;

namespace KayakAudioguide.Core;

/// <summary>
/// Posts an action to a control's UI thread; a control already gone and an action that throws are
/// logged, never raised to the posting thread.
/// </summary>
public static class SafeInvoke
{
    public static void Begin(Control control, Action action, string context)
    {
        if (control.IsDisposed || !control.IsHandleCreated)
            return;

        control.BeginInvoke(new Action(() =>
        {
            if (control.IsDisposed)
                return;
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Logger.Error($"[{context}] Ignored UI callback exception{Environment.NewLine}{ex}");
            }
        }));
    }
}

/*
 * Exits with a crash-log line unless InstallLock is satisfied. Otherwise it starts WinUI on this
 * thread and creates the App.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace GalriTo;

public static class Program
{
    /// <summary>Runs the app only from the folder its installer recorded (see <see cref="InstallLock"/>).</summary>
    [STAThread]
    private static void Main()
    {
        if (!InstallLock.IsSatisfied())
        {
            CrashLog.Write($@"Install lock: not started from the InstallDir recorded under HKLM\{InstallLock.RegistryPath}; exiting");
            return;
        }

        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ =>
        {
            // Installed before the App exists, so awaits in UI event handlers, such as the sign-in
            // click, resume on the UI thread.
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }
}

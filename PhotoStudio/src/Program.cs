/*
 * Entry point: sets up COM wrappers, then starts the XAML application on the STA thread.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using System;
using System.Threading;
using WinRT;

namespace PhotoStudio;

public static class Program
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2604")]
    [global::System.Diagnostics.DebuggerNonUserCode]
    [STAThread]
    private static void Main(string[] args)
    {
        global::WinRT.ComWrappersSupport.InitializeComWrappers();
        global::Microsoft.UI.Xaml.Application.Start(_ =>
        {
            // Installs a dispatcher-backed synchronization context before App is created, so
            // awaits in UI code resume on the UI thread.
            global::System.Threading.SynchronizationContext.SetSynchronizationContext(new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread()));
            new global::PhotoStudio.App();
        });
    }
}

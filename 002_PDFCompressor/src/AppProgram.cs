/*
 * Starts the WinUI app by hand. Unhandled exceptions, and exceptions thrown while starting, are
 * written to crash.log in the working directory. When the process has no package identity, the
 * Windows App SDK bootstrapper is initialized before the app starts, and it is shut down in
 * finally only if that initialization succeeded. Application.Start runs the callback on the UI
 * thread. There a dispatcher-queue synchronization context is installed before App is constructed,
 * so awaited continuations come back to that thread.
 */
using System;
using System.IO;
using Microsoft.UI.Xaml;

namespace PDFCompressor
{
    public static class AppProgram
    {
        [STAThread]
        public static void Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                try { File.WriteAllText("crash.log", $"Unhandled AppDomain exception: {e.ExceptionObject}"); } catch { }
            };

            bool isPackaged = false;
            // Package.Current throws when the process has no package identity, so an exception
            // leaves isPackaged false.
            try
            {
                isPackaged = Windows.ApplicationModel.Package.Current != null;
            }
            catch { }

            bool dynamicBootStarted = false;
            if (!isPackaged)
            {
                try
                {
                    Microsoft.Windows.ApplicationModel.DynamicDependency.Bootstrap.Initialize(0x00010006);
                    dynamicBootStarted = true;
                }
                catch (Exception)
                {
                }
            }

            try
            {
                WinRT.ComWrappersSupport.InitializeComWrappers();
                Application.Start((p) =>
                {
                    try
                    {
                        var context = new Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(
                            Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
                        System.Threading.SynchronizationContext.SetSynchronizationContext(context);
                        new App();
                    }
                    catch (Exception ex)
                    {
                        File.WriteAllText("crash.log", $"Exception in Application.Start: {ex}");
                        throw;
                    }
                });
            }
            catch (Exception ex)
            {
                File.WriteAllText("crash.log", $"Exception in Main: {ex}");
                throw;
            }
            finally
            {
                if (dynamicBootStarted)
                {
                    try { Microsoft.Windows.ApplicationModel.DynamicDependency.Bootstrap.Shutdown(); } catch { }
                }
            }
        }
    }
}

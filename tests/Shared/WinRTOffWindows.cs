using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace PDFCompressor.Tests
{
    internal static class WinRTOffWindows
    {
        // FreeTierTracker asks Package.Current, a WinRT call. Off Windows, CsWinRT's module fails
        // in its constructor (no COM), and the half-made object's finalizer then throws and ends
        // the test run. A ready module with no finalizer lets the call fail cleanly instead, so
        // the tracker falls back to its JSON file as it does on Windows without a package.
        [ModuleInitializer]
        internal static void Install()
        {
            if (OperatingSystem.IsWindows()) return;
            var moduleType = typeof(WinRT.IObjectReference).Assembly.GetType("WinRT.WinRTModule")!;
            object module = RuntimeHelpers.GetUninitializedObject(moduleType);
            GC.SuppressFinalize(module);
            moduleType.GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, module);
        }
    }
}

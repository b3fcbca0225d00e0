using System.Reflection;
using System.Runtime.CompilerServices;

// The services under test keep static state (base URLs, the installed catalog), so tests run one
// at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorveNia.Tests;

/// <summary>
/// Points the user's local app data (where the program keeps its installed catalog, app state and
/// crash logs; on Linux $XDG_DATA_HOME) at a fresh temp folder for the whole test run, before any
/// test reads it, so no test touches the real one.
/// </summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void RedirectLocalAppData() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("torvenia-tests-data").FullName);

    // Off Windows, CsWinRT's module half-builds at the first WinRT activation and its finalizer then
    // ends the test host. An inert module in its place lets activations fail with nothing to finalize.
    [ModuleInitializer]
    internal static void InstallInertWinRTModule()
    {
        var moduleType = typeof(WinRT.IObjectReference).Assembly.GetType("WinRT.WinRTModule", throwOnError: true)!;
        var module = RuntimeHelpers.GetUninitializedObject(moduleType);
        GC.SuppressFinalize(module);
        moduleType.GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, module);
    }
}

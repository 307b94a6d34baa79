// The launcher's settings and payload folder are process-wide, so the test classes run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FENDANIX.Tests;

using System;
using System.IO;
using System.Runtime.CompilerServices;

/// <summary>Points the launcher's data folders at a fresh temporary folder before any code reads a path.</summary>
static class TestData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "tbhub-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("FENDANIX_LAUNCHER_DATA", Path.Combine(Root, "fendanix"));
        Environment.SetEnvironmentVariable("TB22_LAUNCHER_DATA", Path.Combine(Root, "tb22"));
    }

    /// <summary>A new empty folder under the test root.</summary>
    public static string Folder(string name)
    {
        string dir = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

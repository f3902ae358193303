/*
 * Gives each test its own temporary folder and points a data-root environment variable at it,
 * resetting AppPaths on creation and on disposal. These variables are process-wide, so parallel
 * test runs are disabled.
 */
using System;
using System.IO;
using Torvetia.Core.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torvetia.Tests;

/// <summary>A temporary data root (TORVETIA_DATA_DIR / TORVETIA_PROGRAMDATA) for one test.</summary>
public sealed class TempRoot : IDisposable
{
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "torvetia-test-" + Guid.NewGuid().ToString("N"));

    public TempRoot(bool asDataDir = true)
    {
        Directory.CreateDirectory(Dir);
        // One variable gets Dir and the other is cleared, so a value left behind by an earlier
        // root cannot win.
        Environment.SetEnvironmentVariable("TORVETIA_DATA_DIR", asDataDir ? Dir : null);
        Environment.SetEnvironmentVariable("TORVETIA_PROGRAMDATA", asDataDir ? null : Dir);
        AppPaths.ResetDataRoot();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TORVETIA_DATA_DIR", null);
        Environment.SetEnvironmentVariable("TORVETIA_PROGRAMDATA", null);
        AppPaths.ResetDataRoot();
        // Only an IOException is swallowed.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

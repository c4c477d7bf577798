using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The tests share the program's one-per-type services (AppCtx), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorviLor.Tests
{
    internal static class TestSetup
    {
        /// <summary>
        /// Keeps the settings the tests write out of the user's own folder.
        /// </summary>
        [ModuleInitializer]
        internal static void UseTemporaryAppData()
        {
            var folder = Path.Combine(Path.GetTempPath(), "torvilor-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            Environment.SetEnvironmentVariable("APPDATA", folder);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Reflection;
using Evdefen;
using Evdefen.Commands.Collisions;

namespace Evdefen.Tests.Support
{
    /// <summary>
    /// Configures the shell as CalneRex with this test assembly as its main assembly and keeps its
    /// data folder in the temporary AppData of the running test.
    /// </summary>
    internal static class TestProduct
    {
        public static void Configure(ProductUpdateChannel updates = null, IDictionary<string, string> toolNames = null)
        {
            EvdefenProduct.Configure(typeof(TestProduct).Assembly, toolNames, null, null, null, "CalneRex", null, updates);
            UseDataFolder(EvdefenStoragePaths.LegacyDirectory);
        }

        /// <summary>EvdefenStoragePaths picks its folder once per AppDomain; null makes it pick again.</summary>
        public static void UseDataFolder(string folder)
        {
            typeof(EvdefenStoragePaths).GetField("_writableDirectory", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, folder);
        }
    }

    /// <summary>Sets an environment variable for one test and restores it afterwards.</summary>
    internal sealed class TempVariable : IDisposable
    {
        private readonly string _name;
        private readonly string _old;

        public TempVariable(string name, string value)
        {
            _name = name;
            _old = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }

        public void Dispose() { Environment.SetEnvironmentVariable(_name, _old); }
    }
}

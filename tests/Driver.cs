/*
 * Shared fixture for all tests. The static constructor installs the simulated driver under the
 * temp folder, initialises the IVI source manager and records the GUID of the one installed
 * command set. Because every test shares this install and the singleton manager, and some tests
 * rewrite the install, the assembly attribute turns off parallel test runs. Load connects and
 * registers a new source; Node and Invoke reach behaviors in its tree by path.
 */
using System;
using System.IO;
using System.Linq;
using Keysight.CommandExpert.InstrumentAbstraction;
using Keysight.CommandExpert.Sources.IviCom;
using Simulated.DCPwr.Setup;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IviCom.Tests
{
    /// <summary>The simulated driver, installed once under an IVI root whose path holds spaces.</summary>
    public static class Driver
    {
        public const string Address = "TCPIP0::localhost::inst0::INSTR";

        public static readonly string Root;

        public static readonly string Guid;

        static Driver()
        {
            Root = Installer.Install(Path.Combine(Path.GetTempPath(), "ivicom-tests", "IVI Foundation", "IVI"));
            IviSourceManager.Init();
            // Single throws unless exactly one command set is installed, so any other installed
            // driver makes the whole fixture fail.
            Guid = IviSourceManager.Instance.GetInstalledCommandSets(true).Single().Guid;
        }

        public static ISource Load(string options = "", RHFlags flags = RHFlags.None, string name = "Supply")
        {
            var source = IviSourceManager.Instance.LoadCommandSet(name, Address + options, Guid, 2000, flags);
            source.Connect();
            // Registering the source makes it visible to lookups by name, such as the code
            // generators and GetInstalledCommandSet.
            ConfigurationManager.AddSource(source);
            return source;
        }

        public static IBehavior Node(this ISource source, string path)
        {
            return (IBehavior)source.GetNode(new HierarchyPath(path)).Resource;
        }

        public static object Invoke(this ISource source, string path, int syntax, params object[] values)
        {
            // Invoke yields a sequence of results, and LastOrDefault keeps the final one. For
            // QueryOption that is the boolean return value that follows the out value.
            return source.Node(path).Invoke(syntax, values).LastOrDefault();
        }
    }
}

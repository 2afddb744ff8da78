// Stand-in for the host application's framework: sources, source managers, command sets, the
// configuration manager, XML documentation and VISA identification.
namespace Keysight.CommandExpert.InstrumentAbstraction
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;
    using Microsoft.Win32;

    [Flags]
    public enum RHFlags
    {
        None = 0,
        Simulating = 1
    }

    public enum CommandSetStatus
    {
        UserInstalled
    }

    public enum CommandSetManufacturer
    {
        Unknown
    }

    public interface ICommandSet
    {
        string Name { get; }

        string Description { get; }

        string Guid { get; }

        string SupportedModels { get; }

        string RevisionComment { get; }
    }

    public interface ISource
    {
        string Name { get; }

        bool IsConnected { get; }

        ICollection<string> Hierarchies { get; }

        string DefaultHierarchy { get; }

        void Connect();

        void Disconnect();

        void Reconnect();

        IHierarchyNode GetNode(HierarchyPath path);

        IHierarchyNode GetNode(string hierarchy, HierarchyPath path);

        IHierarchyNode FindResource<T>(string hierarchy, HierarchyPath path) where T : class, IResource;
    }

    public interface ISourceManager
    {
        string Name { get; }

        IList<ICommandSet> GetInstalledCommandSets(bool forceUpdate);
    }

    public interface IApplicationInfo
    {
    }

    public interface IGetAvailableOperation
    {
    }

    public interface IInstallOperation
    {
    }

    public interface IRepairOperation
    {
    }

    public interface IDownloadOperation
    {
    }

    public class CommandExpertException : Exception
    {
        public CommandExpertException(string message) : base(message)
        {
        }
    }

    public class SourceLoadException : CommandExpertException
    {
        public SourceLoadException(string message) : base(message)
        {
        }
    }

    public class InstrumentInfo
    {
        public InstrumentInfo(string sourceManager, string manufacturer, string model, string serialNumber, string firmwareVersion)
        {
            Manufacturer = manufacturer;
            Model = model;
        }

        public string Manufacturer { get; private set; }

        public string Model { get; private set; }
    }

    public class ConfigKey
    {
        public string Location { get; private set; }

        public RHFlags Flags { get; private set; }

        public static ConfigKey GenerateConfigKey(string instrumentName, string sourceManagerName, string commandSetId,
            string address, RHFlags flags = RHFlags.None)
        {
            return new ConfigKey { Location = address, Flags = flags };
        }
    }

    /// <summary>The registered source managers, and the loaded sources by instrument name.</summary>
    public static class ConfigurationManager
    {
        private static readonly List<ISourceManager> _managers = new List<ISourceManager>();

        private static readonly Dictionary<string, ISource> _sources = new Dictionary<string, ISource>();

        public static void RegisterSource(ISourceManager manager)
        {
            if (!_managers.Contains(manager))
                _managers.Add(manager);
        }

        public static ICommandSet GetInstalledCommandSet(string guid)
        {
            return _managers.SelectMany(m => m.GetInstalledCommandSets(false))
                .FirstOrDefault(cs => string.Equals(cs.Guid, guid, StringComparison.OrdinalIgnoreCase));
        }

        public static void AddSource(ISource source)
        {
            _sources[source.Name] = source;
        }

        public static ISource GetSource(string instrumentName)
        {
            ISource source;
            _sources.TryGetValue(instrumentName, out source);
            return source;
        }
    }

    /// <summary>Summaries from the &lt;assembly&gt;.xml documentation files in the given folders.</summary>
    public class XmlDocumentationProvider
    {
        private readonly string[] _folders;

        private readonly Dictionary<Assembly, Dictionary<string, string>> _docs = new Dictionary<Assembly, Dictionary<string, string>>();

        public XmlDocumentationProvider(string[] folders)
        {
            _folders = folders;
        }

        public string GetSummary(MemberInfo member)
        {
            var type = member as Type;
            string id = type != null
                ? "T:" + type.FullName
                : (member is MethodInfo ? "M:" : "P:") + member.DeclaringType.FullName + "." + member.Name;
            var docs = Load((type ?? member.DeclaringType).Assembly);
            return docs.Where(d => d.Key == id || d.Key.StartsWith(id + "(")).Select(d => d.Value).FirstOrDefault();
        }

        private Dictionary<string, string> Load(Assembly assembly)
        {
            Dictionary<string, string> docs;
            if (!_docs.TryGetValue(assembly, out docs))
            {
                docs = new Dictionary<string, string>();
                string file = _folders.Select(f => Path.Combine(f, assembly.GetName().Name + ".xml")).FirstOrDefault(File.Exists);
                if (file != null)
                {
                    foreach (var member in XDocument.Load(file).Descendants("member"))
                    {
                        var summary = member.Element("summary");
                        if (summary != null)
                            docs[(string)member.Attribute("name")] = Regex.Replace(summary.Value, @"\s+", " ").Trim();
                    }
                }
                _docs[assembly] = docs;
            }
            return docs;
        }
    }

    /// <summary>
    /// VISA over the simulated instruments that the driver's installer lists in the IVI root's
    /// Data/SimulatedVisaInstruments.txt: one line each, resource, manufacturer and model, tab separated.
    /// </summary>
    public class VisaHelper
    {
        public const uint ManufacturerName = 0xBFFF0072;

        public const uint ModelName = 0xBFFF0077;

        private string[] _session;

        public bool open(string resource)
        {
            string root = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\IVI", "IviStandardRootDir", null) as string;
            string file = root == null ? null : Path.Combine(root, "Data", "SimulatedVisaInstruments.txt");
            _session = file == null || !File.Exists(file) ? null : File.ReadAllLines(file)
                .Select(l => l.Split('\t'))
                .FirstOrDefault(f => string.Equals(f[0], resource, StringComparison.OrdinalIgnoreCase));
            return _session != null;
        }

        public void get_attribute(uint attribute, out string value)
        {
            int field = attribute == ManufacturerName ? 1 : attribute == ModelName ? 2 : 0;
            value = _session != null && field > 0 && field < _session.Length ? _session[field] : null;
        }

        public void close()
        {
            _session = null;
        }
    }
}

namespace Keysight.CommandExpert.InstrumentAbstraction.Ivi
{
    using Keysight.CommandExpert.DataModel.Sequence;

    public interface IIviSource
    {
        bool UpdateOldSequence(SequenceModel model);

        bool IsOldRepeatedCapbilityPath(string hierarchy, HierarchyPath path);
    }
}

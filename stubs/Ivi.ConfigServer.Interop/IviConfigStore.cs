// Stand-in for the IVI Shared Components: the configuration store, read from its XML file
// (<IviConfigStore><SoftwareModule Name="" ProgID="" Description="" SupportedInstrumentModels=""/></IviConfigStore>).
namespace Ivi.ConfigServer.Interop
{
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using Microsoft.Win32;

    /// <summary>A driver registered in the configuration store.</summary>
    public class IviSoftwareModule
    {
        /// <summary>The module's name, which is also its driver folder's name.</summary>
        public string Name { get; set; }

        /// <summary>The ProgID of the driver's class.</summary>
        public string ProgID { get; set; }

        /// <summary>The module's description.</summary>
        public string Description { get; set; }

        /// <summary>The instrument models that the driver supports, comma separated.</summary>
        public string SupportedInstrumentModels { get; set; }
    }

    /// <summary>The software modules of the store.</summary>
    public interface IIviSoftwareModuleCollection : IEnumerable
    {
    }

    /// <summary>The configuration store.</summary>
    public class IviConfigStoreClass
    {
        private readonly ModuleCollection _modules = new ModuleCollection();

        /// <summary>The master store file, in the IVI root's Data folder.</summary>
        public string MasterLocation
        {
            get
            {
                string root = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\IVI", "IviStandardRootDir", null) as string;
                return Path.Combine(root ?? "", "Data", "IviConfigurationStore.xml");
            }
        }

        /// <summary>The modules read by the last Deserialize.</summary>
        public IIviSoftwareModuleCollection SoftwareModules
        {
            get { return _modules; }
        }

        /// <summary>Reads the store from its file.</summary>
        public void Deserialize(string location)
        {
            _modules.Items = XDocument.Load(location).Root.Elements("SoftwareModule").Select(e => new IviSoftwareModule
            {
                Name = (string)e.Attribute("Name"),
                ProgID = (string)e.Attribute("ProgID"),
                Description = (string)e.Attribute("Description"),
                SupportedInstrumentModels = (string)e.Attribute("SupportedInstrumentModels"),
            }).ToList();
        }

        private class ModuleCollection : IIviSoftwareModuleCollection
        {
            public List<IviSoftwareModule> Items = new List<IviSoftwareModule>();

            public IEnumerator GetEnumerator()
            {
                return Items.GetEnumerator();
            }
        }
    }
}

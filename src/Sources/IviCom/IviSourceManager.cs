namespace Keysight.CommandExpert.Sources.IviCom
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.ExceptionServices;

    using Ivi.ConfigServer.Interop;

    using Keysight.CommandExpert.Common;
    using Keysight.CommandExpert.Source.IviCom;
    using Keysight.CommandExpert.Source.IviCom.Properties;
    using Keysight.CommandExpert.InstrumentAbstraction;
    using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration;

    using Microsoft.Win32;

    /// <summary clg-ignoreforupgrade="true">
    ///   Manager for ISources that are based on IVI-COM drivers
    /// </summary>
    public class IviSourceManager : ISourceManager
    {
        /// <summary clg-ignoreforupgrade="true">
        ///   Gets the name of the source manager
        /// </summary>
        /// <returns>Always "IVI-COM"</returns>
        public string Name
        {
            get
            {
                return "IVI-COM";
            }
        }

        /// <summary clg-ignoreforupgrade="true">
        ///   Gets the code generation setting used for previews
        /// </summary>
        /// <returns>Code Generation Preference</returns>
        public CodeGenerationSetting PreviewCodeSetting
        {
            get
            {
                return _previewCodeSetting;
            }
        }

        /// <summary clg-ignoreforupgrade="true">
        ///   Gets the supported code generation settings
        /// </summary>
        /// <returns>Collection of CodeGenerationSetting</returns>
        public ICollection<CodeGenerationSetting> CodeGenerationSettings
        {
            get
            {
                return _codeGenSettings;
            }
        }

        /// <summary clg-ignoreforupgrade="true">
        ///   Instance of SourceManager
        /// </summary>
        public static IviSourceManager Instance
        {
            get
            {
                // Lazy creation without locking; concurrent first access could create two
                // instances.
                if (_instance == null)
                {
                    _instance = new IviSourceManager();
                }

                return _instance;
            }
        }

        /// <summary clg-ignoreforupgrade="true">
        ///   Gets documentation provider
        /// </summary>
        public static XmlDocumentationProvider DocProvider
        {
            get
            {
                return _docProvider;
            }
        }

        /// <summary clg-ignoreforupgrade="true">
        ///   Gets the IVI standard root directory read from the registry
        /// </summary>
        public static string IVIDir
        {
            get
            {
                return _iviDir;
            }
        }

        /// <summary clg-ignoreforupgrade="true">
        ///   Gets the IVI primary interop assemblies directory
        /// </summary>
        public static string PIADir
        {
            get
            {
                return _piaDir;
            }
        }

        /// <summary clg-ignoreforupgrade="true">
        ///   Initialize the IVI-COM ISource Manager
        /// </summary>
        public static void Init()
        {
            var piaPaths = new List<string>();

            // The value is read from the 32-bit or 64-bit registry view of the running process,
            // and it is null when IVI is not installed.
            _iviDir = Microsoft.Win32.Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\IVI",
                "IviStandardRootDir",
                null) as string;

            if (_iviDir != null)
            {
                // Plain concatenation, so the registry value is expected to end with a path
                // separator.
                _piaDir = _iviDir + @"Bin\Primary Interop Assemblies\";
                piaPaths.Add(_piaDir);
            }

            string vxiRootDir = Microsoft.Win32.Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\VXIPNP_Alliance\VXIPNP\CurrentVersion",
                "VXIPNPPATH",
                null) as string;

            if (vxiRootDir != null)
            {
                // As with the IVI root, the registry path is expected to end with a separator.
                vxiRootDir += @"VisaCom\Primary Interop Assemblies\";
                piaPaths.Add(vxiRootDir);
            }

            // Only directories whose registry keys were found are passed, so the array may be
            // empty.
            _docProvider = new XmlDocumentationProvider(piaPaths.ToArray());
            // Registration happens here, so Init must run before the configuration manager can see
            // this source.
            ConfigurationManager.RegisterSource(Instance);
        }

        /// <summary clg-ignoreforupgrade="true">
        ///   Gets the Instrument IDN Information for the specified <paramref name="location"/>
        /// </summary>
        /// <param name="location">Location string that will be passed to the IVI-COM driver attempt an open operation.</param>
        /// <returns>Instrument information for IDN</returns>
        /// <remarks>Instances of IviCom ISource can throw VisaException</remarks>
        public InstrumentInfo GetInstrumentInfo(string location)
        {
            InstrumentInfo retVal = null;

            VisaHelper vHelper = new VisaHelper();
            try
            {
                if (vHelper.open(location))
                {
                    // Once the open succeeds, a placeholder result is kept if the identity
                    // attributes below come back empty.
                    retVal = new InstrumentInfo(
                        "IVI-COM",
                        Resources.UnIdentifiedInstrumentInfo,
                        Resources.UnIdentifiedInstrumentInfo,
                        "",
                        "");
                }

                string manufacturer;
                // The attributes are queried even when the open fails; in that case any exception
                // reaches the caller after close runs.
                vHelper.get_attribute(3221160050, out manufacturer);
                string model;
                vHelper.get_attribute(3221160055, out model);

                // Both strings must be non-empty, otherwise the placeholder or null result stands.
                if (!string.IsNullOrEmpty(manufacturer) && !string.IsNullOrEmpty(model))
                {
                    retVal = new InstrumentInfo(
                        "IVI-COM",
                        manufacturer,
                        model,
                        "",
                        "");
                }
            }
            finally
            {
                // Close always runs, including when the open fails.
                vHelper.close();
            }

            return retVal;
        }

        /// <summary clg-ignoreforupgrade="true">
        ///   Gets the Instrument IDN Information for the specified <paramref name="location"/>
        /// </summary>
        /// <param name="location">Location string that will be passed to the IVI-COM driver attempt an open operation.</param>
        /// <param name="timeout">Command timeout in milliseconds.</param>
        /// <returns>Instrument information for IDN</returns>
        /// <remarks>Instances of IviCom ISource can throw VisaException</remarks>
        public InstrumentInfo GetInstrumentInfo(string location, int timeout)
        {
            // The timeout argument is not used; this overload behaves the same as the
            // single-argument one.
            InstrumentInfo retVal = null;

            VisaHelper vHelper = new VisaHelper();
            try
            {
                if (vHelper.open(location))
                {
                    retVal = new InstrumentInfo(
                        "IVI-COM",
                        Resources.UnIdentifiedInstrumentInfo,
                        Resources.UnIdentifiedInstrumentInfo,
                        "",
                        "");
                }

                string manufacturer;
                vHelper.get_attribute(3221160050, out manufacturer);
                string model;
                vHelper.get_attribute(3221160055, out model);

                if (!string.IsNullOrEmpty(manufacturer) && !string.IsNullOrEmpty(model))
                {
                    retVal = new InstrumentInfo(
                        "IVI-COM",
                        manufacturer,
                        model,
                        "",
                        "");
                }
            }
            finally
            {
                vHelper.close();
            }

            return retVal;
        }

        /// <summary clg-ignoreforupgrade="true">
        ///   IVI-COM has no applications to report.
        /// </summary>
        /// <returns>Always empty list</returns>
        public IList<IApplicationInfo> GetApplicationInfo()
        {
            return new List<IApplicationInfo>();
        }

        /// <summary clg-ignoreforupgrade="true">
        ///   Gets the IVI-COM commandsets installed on the computer
        /// </summary>
        /// <param name="forceUpdate">True to force a refresh of the installed command sets</param>
        /// <returns>List of installed commandsets</returns>
        public IList<ICommandSet> GetInstalledCommandSets(bool forceUpdate)
        {
            try
            {
                // Any failure leaves callers with an empty list instead of an exception.
                LoadCommandSets(forceUpdate);
            }
            catch (Exception)
            {
                // Any Exception will return an empty list.
                // Possible issues during init are : COM not installed, IviConfigServer corrupted etc..
                _csList = new List<ICommandSet>();  // Create Empty List
            }
            return _csList;
        }

        /// <summary>
        /// This attribute lets the catch blocks below also handle corrupted-state exceptions such
        /// as access violations raised by native COM code.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void LoadCommandSets(bool forceUpdate)
        {
            // The lists are rebuilt only on a forced update or on first use; otherwise the cached
            // results are reused.
            if (forceUpdate || _csList == null || _commandSets == null)
            {
                this.LogDebug("start IVI-Com LoadCommandSets");
                _csList = new List<ICommandSet>();
                _commandSets = new Dictionary<string, IviCommandSet>();

                try
                {
                    var configStore = new IviConfigStoreClass();
                    // The store has to be deserialized from the master location before the
                    // SoftwareModules collection is populated.
                    configStore.Deserialize(configStore.MasterLocation);

                    foreach (IviSoftwareModule softwareModule in configStore.SoftwareModules)
                    {
                        // A per-module try means one bad module is logged and skipped without
                        // stopping the scan.
                        try
                        {
                            // When IVIDir is null the path is relative, so Directory.Exists is
                            // unlikely to find it and the module is skipped.
                            string driverDir = IVIDir + @"Drivers\" + softwareModule.Name;
                            // A module is listed only when it has a ProgID and its driver folder
                            // exists.
                            if (softwareModule.ProgID != null && softwareModule.ProgID.Length > 0
                                && Directory.Exists(driverDir))
                            {
                                var cs = new IviCommandSet(softwareModule);
                                _csList.Add(cs);
                                // A duplicate Guid throws here after the module was already added
                                // to _csList, so the two collections can differ.
                                _commandSets.Add(cs.Guid, cs);
                                this.LogDebug($"IVI-Com CommandSets: {cs.Name}");
                            }
                        }
                        catch (Exception e)
                        {
                            this.LogDebug($"IVI-Com LoadCommandSets: {e.Message}");
                        }
                    }
                }
                catch (Exception e)
                {
                    this.LogDebug($"IVI-Com LoadCommandSets: {e.Message}");
                }

                this.LogDebug($"end IVI-Com LoadCommandSets: {_csList.Count}");
            }
        }

        /// <summary clg-ignoreforupgrade="true">
        ///   Not supported by IVI-COM
        /// </summary>
        /// <param name="forceUpdate">Not Supported</param>
        /// <returns>Always Null</returns>
        public IGetAvailableOperation CreateGetAvailableOperation(bool forceUpdate)
        {
            return null;
        }

        /// <summary clg-ignoreforupgrade="true">
        ///   Not supported by IVI-COM
        /// </summary>
        /// <param name="path">Not Supported</param>
        /// <param name="forceUpdate">Not Supported</param>
        /// <returns>Always Null</returns>
        public IGetAvailableOperation CreateGetAvailableOperation(string path, bool forceUpdate)
        {
            return null;
        }

        /// <summary clg-ignoreforupgrade="true">
        ///   Not supported by IVI-COM
        /// </summary>
        /// <param name="commandSet">Not Supported</param>
        /// <returns>Always Null</returns>
        public IInstallOperation CreateInstallOperation(ICommandSet commandSet)
        {
            return null;
        }

        /// <summary clg-ignoreforupgrade="true">
        ///   Not supported by IVI-COM
        /// </summary>
        /// <param name="commandSet">Not Supported</param>
        /// <returns>Always Null</returns>
        public IRepairOperation CreateRepairOperation(ICommandSet commandSet)
        {
            return null;
        }

        /// <summary clg-ignoreforupgrade="true">
        ///   Not supported by IVI-COM
        /// </summary>
        /// <param name="commandSets">Not Supported</param>
        /// <param name="folder">Not Supported</param>
        /// <returns>Always Null</returns>
        public IDownloadOperation CreateDownloadOperation(IList<ICommandSet> commandSets, string folder)
        {
            return null;
        }

        /// <summary clg-ignoreforupgrade="true">
        ///   Not supported by IVI-COM
        /// </summary>
        /// <param name="commandSet">Not Supported</param>
        /// <returns>Exception is always thrown</returns>
        public bool UninstallCommandSet(ICommandSet commandSet)
        {
            throw new ApplicationException("Unable to uninstall IVI-COM command sets.");
        }

        /// <summary clg-ignoreforupgrade="true">
        ///   Loads the IVI-COM commandset with specified guid
        /// </summary>
        /// <param name="name">Create instance with this name</param>
        /// <param name="identifier">Create Instance with this identifier</param>
        /// <param name="guid">The guid that identifies the commandset to load.</param>
        /// <param name="timeout">Timeout for the instance.</param>
        /// <param name="flags">Used for caching</param>
        /// <returns>ISource or null</returns>
        public ISource LoadCommandSet(string name, string identifier, string guid, int timeout, RHFlags flags)
        {
            // Calling this populates the dictionary on first use; without it, _commandSets would
            // be null.
            LoadCommandSets(false);
            // An unknown guid returns null instead of throwing.
            if (_commandSets.ContainsKey(guid))
            {
                return new IviSource(name, identifier, timeout, _commandSets[guid], flags);
            }

            return null;
        }

        public List<string> GetEmbeddedRecourceFilesPathCollection(ICommandSet commandSet, ref string folderPath)
        {
            return null;
        }

        /// <summary clg-ignoreforupgrade="true">
        ///   Prevents a default instance of the <see cref="IviSourceManager"/> class from being created.
        /// </summary>
        private IviSourceManager()
        {
        }

        private static IviSourceManager _instance = null;

        /// <summary>
        /// Previews always use C#, even though MATLAB has a defined setting.
        /// </summary>
        private static CodeGenerationSetting _previewCodeSetting = IviCodeSettings.IviCSharpSetting;

        private static string _iviDir = null;

        private static string _piaDir = null;

        /// <summary>
        /// Only C# and Visual Basic are offered; the MATLAB setting is not included.
        /// </summary>
        private CodeGenerationSetting[] _codeGenSettings = new CodeGenerationSetting[]
            {
                IviCodeSettings.IviCSharpSetting,
                IviCodeSettings.IviVBSetting
            };

        private static XmlDocumentationProvider _docProvider;

        private Dictionary<string, IviCommandSet> _commandSets;

        private List<ICommandSet> _csList;
    }
}

/*
 * Works out which namespaces of IVI-COM driver interop assemblies a piece of C# source uses, and
 * which driver assemblies it needs. Analyze starts from the connect steps of a sequence.
 * GetInstrumentAssemblys maps each IVI command set to its driver assembly and CodeBase path. The
 * direct references of each driver are searched for in the registry interop folders and in
 * caller-given folders, every type they hold is grouped by namespace, and FilterNamespaces keeps
 * each namespace with a type name that appears in the text. A second path,
 * GetInstrumentAssemblys(string), reads the IVI configuration store through GetIviComTypes, maps
 * type full names to assembly files through the COM registry, and loads the assemblies whose types
 * the source creates with "new". The list of known folders is cached in a static field on first
 * use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Keysight.CommandExpert.DataModel.Sequence;
using Keysight.CommandExpert.InstrumentAbstraction;
using Keysight.CommandExpert.Sources.IviCom;
using Microsoft.Win32;


namespace Keysight.CommandExpert.Source.IviCom
{
    /// <summary>
    /// 分析csharp代码中的IviCom的命名空间.
    /// </summary>
    public class IviComTypeBasedAnalyzer
    {
        /// <summary>
        /// Interop folders read from the registry. This is null until InitializeKnownDirectroy
        /// first runs, and after that it is kept for the rest of the process even if it is empty.
        /// </summary>
        private static List<string> mKnownDirectory = null;

        /// <summary>
        /// Returns null when the model is null, the content is empty, no IVI connect step exists,
        /// or no namespace matches. referencedAssemblys is null on the first two early returns.
        /// Otherwise it lists each driver assembly path, followed by the paths of that driver's
        /// resolved references. A reference shared by two drivers is listed twice, and its types
        /// are added twice.
        /// </summary>
        public static string[] Analyze(SequenceModel sequenceModel, string csFileContent, string refAssemblyDir, out IList<string> referencedAssemblys)
        {
            referencedAssemblys = null;
            if (sequenceModel == null || string.IsNullOrEmpty(csFileContent))
            {
                return null;
            }
            // Registry folders come first and caller folders follow in the order given, so when a
            // file is in several folders DeterminAssemblyPath picks the first one.
            List<string> directorys = GetAssemblyPossibleDir(refAssemblyDir);
            IList<KeyValuePair<Assembly, string>> iviAssemblys = GetInstrumentAssemblys(sequenceModel);
            // GetInstrumentAssemblys never returns null, so the Count test is the one that catches
            // a sequence without IVI connect steps.
            if (iviAssemblys == null || iviAssemblys.Count == 0)
            {
                return null;
            }
            referencedAssemblys = new List<string>();
            Dictionary<string, IList<string>> namespaceAndType = new Dictionary<string, IList<string>>();
            foreach (KeyValuePair<Assembly, string> iviAssembly in iviAssemblys)
            {
                referencedAssemblys.Add(iviAssembly.Value);//把文件路径添加进去.
                // Only the direct references of each driver assembly are scanned. The driver
                // assembly itself and references of references are not scanned.
                AssemblyName[] names = iviAssembly.Key.GetReferencedAssemblies();
                foreach (AssemblyName name in names)
                {
                    // The lookup uses only the simple name plus ".dll", and the version and key in
                    // the AssemblyName are not used. A reference found in no searched folder is
                    // skipped.
                    string path = DeterminAssemblyPath(directorys, name.Name + ".dll");
                    if (path == null)
                    {
                        continue;
                    }
                    Assembly assembly = Assembly.LoadFrom(path);
                    if (assembly == null)
                    {
                        continue;
                    }
                    Type[] types = assembly.GetTypes();
                    foreach (Type type in types)
                    {
                        // Removes the trailing ".TypeName" to leave the namespace. For a type with
                        // FullName "A.B.C" and Name "C", the result is "A.B". Nested types use "+" and
                        // are not handled by this removal.
                        string namspace = type.FullName.EndsWith("." + type.Name) ? type.FullName.Substring(0, type.FullName.Length - type.Name.Length - 1) : type.FullName;//完全限定名中去掉类型名.
                        if (!namespaceAndType.ContainsKey(namspace))
                        {
                            namespaceAndType.Add(namspace, new List<string>());
                        }
                        namespaceAndType[namspace].Add(type.Name);//把类型添加到对应的命名空间中
                    }
                    referencedAssemblys.Add(path);
                }
            }
            // Matching is a plain substring test over the whole text, so a type name inside a
            // comment, a string or a longer identifier also counts. For example, a type named
            // "Ivi" matches any text that contains "IviDriver".
            IList<string> ivinamespace = FilterNamespaces(namespaceAndType, csFileContent);
            return ivinamespace.Count > 0 ? ivinamespace.ToArray() : null;
        }

        /// <summary>
        /// Returns the first directory in list order that holds the file, combined with the file
        /// name, or null if no directory does.
        /// </summary>
        private static string DeterminAssemblyPath(List<string> directorys, string fileFullName)
        {
            foreach (string directory in directorys)
            {
                string path = Path.Combine(directory, fileFullName);
                if (File.Exists(path))
                {
                    return path;
                }
            }
            return null;
        }

        /// <summary>
        /// 获取引用的程序集可能在的文件夹.
        /// </summary>
        private static List<string> GetAssemblyPossibleDir(string refAssemblyDir)
        {
            List<string> directorys = new List<string>();
            // Fills the cached registry folder list once, before it is copied below.
            InitializeKnownDirectroy();
            if (mKnownDirectory.Count > 0)
            {
                directorys.AddRange(mKnownDirectory);
            }
            if (!string.IsNullOrEmpty(refAssemblyDir))
            {
                // The argument is a semicolon-separated folder list such as "dirA;dirB;". Any
                // entry that does not exist is dropped, including the empty entry that a trailing
                // semicolon produces.
                string[] dirs = refAssemblyDir.Split(new char[] { ';' });

                for (int i = 0; i < dirs.Length; i++)
                {
                    if (Directory.Exists(dirs[i]))
                    {
                        directorys.Add(dirs[i]);
                    }
                }
            }
            return directorys;
        }

        /// <summary>
        /// Reads the IVI root folder and the VXIPNP path from HKLM only while the cache is null. A
        /// missing key, or a value that is not a string, leaves that folder out.
        /// </summary>
        private static void InitializeKnownDirectroy()
        {
            if (mKnownDirectory == null)
            {
                mKnownDirectory = new List<string>();
                string ivifoundInstallationDir = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\IVI", "IviStandardRootDir", null) as string;
                string visacomInstallationDir = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\VXIPNP_Alliance\VXIPNP\CurrentVersion", "VXIPNPPATH", null) as string;
                if (!string.IsNullOrEmpty(ivifoundInstallationDir))
                {
                    // The folder is joined by plain concatenation, so the registry value has to
                    // end with a path separator for the result to name the right folder.
                    mKnownDirectory.Add(ivifoundInstallationDir + "Bin\\Primary Interop Assemblies\\");
                }
                if (!string.IsNullOrEmpty(visacomInstallationDir))
                {
                    mKnownDirectory.Add(visacomInstallationDir + "VisaCom\\Primary Interop Assemblies\\");
                }
            }
        }

        /// <summary>
        /// Returns an empty list, never null, when nothing matches; Analyze turns that into null.
        /// Namespaces appear in dictionary enumeration order.
        /// </summary>
        private static IList<string> FilterNamespaces(IDictionary<string, IList<string>> namespaceAndTypes, string csFileContent)
        {
            IList<string> matchedNamespaces = new List<string>();
            foreach (KeyValuePair<string, IList<string>> namespaceAndType in namespaceAndTypes)
            {
                bool found = false;
                foreach (string type in namespaceAndType.Value)
                {
                    // string.Contains is an ordinal, case-sensitive test. The first hit ends the
                    // scan of this namespace.
                    if (csFileContent.Contains(type))
                    {
                        found = true;
                        break;
                    }
                    if (found)
                    {
                        break;
                    }
                }
                if (found && !matchedNamespaces.Contains(namespaceAndType.Key))
                {
                    matchedNamespaces.Add(namespaceAndType.Key);
                }
            }
            return matchedNamespaces;
        }

        /// <summary>
        /// Adds one entry for each connect step whose installed command set is an IviCommandSet, so
        /// two steps on the same command set give two entries. The path comes from the COM
        /// registration of the driver type and is null when the CLSID has no CodeBase value.
        /// sequenceModel must not be null.
        /// </summary>
        public static IList<KeyValuePair<Assembly, string>> GetInstrumentAssemblys(SequenceModel sequenceModel)
        {
            List<KeyValuePair<Assembly, string>> assemblys = new List<KeyValuePair<Assembly, string>>();
            ConnectStep[] steps = sequenceModel.GetConnectSteps();
            foreach (ConnectStep step in steps)
            {
                // Connect steps of other or uninstalled command sets need no IVI assembly.
                IviCommandSet commandSet = ConfigurationManager.GetInstalledCommandSet(step.CommandSetId) as IviCommandSet;
                if (commandSet == null)
                {
                    continue;
                }
                assemblys.Add(new KeyValuePair<Assembly, string>(commandSet.Type.Assembly, GetAssemblyPath(commandSet.Type)));
            }
            return assemblys;
        }

        /// <summary>
        /// Reads the whole file before delegating, and I/O errors from File.ReadAllText propagate
        /// to the caller.
        /// </summary>
        public static IList<Assembly> GetInstrumentAssemblysFromFile(string csFileName)
        {
            return GetInstrumentAssemblys(File.ReadAllText(csFileName));
        }

        /// <summary>
        /// Returns null when the content creates no known driver type. Otherwise it loads the
        /// assembly file of each matching type and skips files that no longer exist. Several
        /// matching types in one file load that assembly several times.
        /// </summary>
        public static IList<Assembly> GetInstrumentAssemblys(string csFileContent)
        {
            IDictionary<string, string> nameAssemblyMapping = GetInstrumentClassName(csFileContent);
            if (nameAssemblyMapping == null || nameAssemblyMapping.Count == 0)
            {
                return null;
            }
            List<Assembly> referenceAssemblys = new List<Assembly>();
            foreach (string assemblyPath in nameAssemblyMapping.Values)
            {
                if (!File.Exists(assemblyPath))
                {
                    continue;
                }
                Assembly assembly = Assembly.LoadFrom(assemblyPath);
                if (assembly != null)
                {
                    referenceAssemblys.Add(assembly);
                }
            }
            return referenceAssemblys;
        }

        /// <summary>
        /// Keeps a type only if the content names it and some semicolon-split piece holds both
        /// "new" and the full name. For example, "var d = new A.B.Driver();" keeps A.B.Driver. The
        /// "new" test is also a substring test, so the same letters inside a longer word count.
        /// </summary>
        private static IDictionary<string, string> GetInstrumentClassName(string csFileContent)
        {
            IDictionary<string, string> resultWithAssembly = new Dictionary<string, string>();

            IDictionary<string, string> mapping = GetIviComTypes();//获取所有的类型，类型完全限定名->类型所在的文件路径的映射.

            if (mapping == null | mapping.Count == 0)
            {
                return null;
            }
            // Splitting on ';' roughly divides the text into statements, so a declaration and its
            // new expression fall in the same piece.
            string[] lines = csFileContent.Split(new char[] { ';' });

            foreach (KeyValuePair<string, string> pair in mapping) //pair.Key: 全限定名，pair.Value:文件路径
            {
                if (csFileContent.Contains(pair.Key))//判断代码中是否包含该类
                {
                    foreach (string line in lines)//再判断是否是实例化的
                    {
                        if (line.Contains("new") && line.Contains(pair.Key))
                        {
                            resultWithAssembly[pair.Key] = pair.Value;
                            break;
                        }
                    }
                }
            }
            return resultWithAssembly;
        }

        /// <summary>
        /// 读取IviFondation数据库中的文件，
        /// </summary>
        /// <returns>返回所有类型的完全限定名与其对应的文件名的映射</returns>
        [HandleProcessCorruptedStateExceptions]
        private static IDictionary<string, string> GetIviComTypes()
        {
            IDictionary<string, string> resultWithAssembly = new Dictionary<string, string>();
            // Creates the IVI configuration store and loads its master file. A failure at this
            // point is outside the per-module try and propagates to the caller.
            Ivi.ConfigServer.Interop.IviConfigStoreClass store = new Ivi.ConfigServer.Interop.IviConfigStoreClass();
            store.Deserialize(store.MasterLocation);
            string driverRootDir = GetIviFoundationDir();
            foreach (Ivi.ConfigServer.Interop.IviSoftwareModule module in store.SoftwareModules)
            {
                // The attribute on this method lets the catch-all below also catch corrupted-state
                // exceptions, such as access violations raised while a driver loads. A failing
                // module is then skipped and the rest are still read.
                try
                {
                    // A module counts only when it has a ProgID and a folder named after it under
                    // the Drivers folder of the IVI root. The root is joined by concatenation.
                    string modulePath = driverRootDir + "Drivers\\" + module.Name;
                    if (string.IsNullOrEmpty(module.ProgID) || !Directory.Exists(modulePath))
                    {
                        continue;
                    }
                    Type type = IviSource.GetTypeFromProgID(module.ProgID);  //这个方法是真正加载Ivi程序集的方法..
                    string assemblyPath = GetAssemblyPath(type);
                    // File.Exists returns false for a null path, so types with no CodeBase value
                    // are skipped here as well.
                    if (!File.Exists(assemblyPath))
                    {
                        continue;
                    }
                    // For a COM object type, the class name registered under the CLSID's
                    // InProcServer32 key is used to find the managed type in the assembly file.
                    if (type.Name == "__ComObject" && assemblyPath != null)
                    {
                        //使用COM的Ivi.Driver有的事件通知:会通过com组件反射出 这样的类型需要特别处理.
                        string typeName = GetTypeName(type);
                        Assembly assembly = Assembly.LoadFile(assemblyPath);
                        if (assembly != null)
                        {
                            // Assembly.GetType returns null for an unknown name. GetTypeName then
                            // throws on the null type, and the catch skips that module.
                            type = assembly.GetType(typeName);
                        }
                    }
                    // A later module with the same type name overwrites the earlier entry.
                    resultWithAssembly[GetTypeName(type)] = assemblyPath;//类型完全限定名 ，程序集所在文件.
                }
                catch (Exception)
                {

                }
            }
            return resultWithAssembly;
        }
        private static string GetAssemblyPath(Type t)
        {
            string path = Registry.GetValue(GetRegistryPahtByClsid(t), "CodeBase", null) as string;
            if (path != null)
            {
                return new Uri(path).LocalPath;
            }
            return null;
        }
        /// <summary>
        /// Returns the managed class name registered under the same key, or null if there is none.
        /// </summary>
        private static string GetTypeName(Type t)
        {
            return Registry.GetValue(GetRegistryPahtByClsid(t), "Class", null) as string;
        }

        /// <summary>
        /// Reads the registry again on every call and does not use the cached folder list.
        /// </summary>
        public static string GetIviFoundationDir()
        {
            return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\IVI", "IviStandardRootDir", null) as string;
        }

        /// <summary>
        /// Registry.ClassesRoot formats as HKEY_CLASSES_ROOT, and the {1:B} format puts the GUID in
        /// braces, which gives the full key path that Registry.GetValue expects.
        /// </summary>
        public static string GetRegistryPahtByClsid(Type t)
        {
            return string.Format("{0}\\CLSID\\{1:B}\\InProcServer32", Registry.ClassesRoot, t.GUID);
        }
    }
}

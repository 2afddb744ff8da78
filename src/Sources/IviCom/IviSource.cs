/*
 * Builds a browsable command tree for one IVI-COM driver and connects it to an instrument. The
 * constructor first prepares a per-driver HTML help cache: it extracts the driver's CHM files with
 * hh.exe once per assembly file version and rewrites root-relative links. It then has Init create
 * the driver object and walk its interfaces by reflection into a HierarchyTree. Each interface
 * becomes a Resource node; each method and property becomes an IviBehavior, which carries the
 * chain of interface properties leading from the driver to it. Connect, Disconnect and Reconnect
 * call the driver's Initialize and Close, and the enum cache is cleared whenever the session
 * closes. UpdateOldSequence rewrites steps saved in an older path and step format.
 */
using System;
using Ivi.Driver.Interop;
using CE = Keysight.CommandExpert;
using Keysight.CommandExpert.InstrumentAbstraction;
using Keysight.CommandExpert.InstrumentAbstraction.Ivi;
using CE_Common = Keysight.CommandExpert.Common;
using Keysight.CommandExpert.Common;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Keysight.CommandExpert.Common.Services;
using Microsoft.Win32;
using DM = Keysight.CommandExpert.DataModel;
using Keysight.CommandExpert.DataModel.Sequence;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Keysight.CommandExpert.Sources.IviCom
{
	internal class IviSource : IIviSource, ISource, IDisposable
	{
		/// <summary>
		/// Has the same signature as Init, so the constructor can run Init through BeginInvoke and
		/// EndInvoke.
		/// </summary>
		private delegate void InitType(string name, string address, int timeout, IviCommandSet cs, RHFlags flags);
		private IIviDriver _driver;
		private string _address;
		private string _options;
		private RHFlags _flags;
		private HierarchyTree _hierarchy;
		private Dictionary<Type, Resource> _interfaceCache = new Dictionary<Type, Resource>();
		/// <summary>
		/// Init parses a driver interface if its name is in this list or if it derives from
		/// IIviDriver.
		/// </summary>
		private static string[] _iviInterfaceNames = new string[] {
			"IIviDriver",
			"IIviScope",
			"IIviDmm",
			"IIviFgen",
			"IIviDCPwr",
			"IIviACPwr",
			"IIviSwtch",
			"IIviPwrMeter",
			"IIviSpecAn",
			"IIviRFSigGen",
			"IIviCounter",
			"IIviDownconverter",
			"IIviUpconverter",
			"IIviDigitizer",
			"IIviLxiSync"
		};
		/// <summary>
		/// Holds one repeat enumeration per repeated-capability Item property, created by
		/// ParseInterface or on demand by GetRepeatEnumType.
		/// </summary>
		private Dictionary<PropertyInfo, IviRepeatEnumType> _repeatEnums = new Dictionary<PropertyInfo, IviRepeatEnumType>();
		/// <summary>
		/// Stores enumerated names per repeat enumeration; ClearCaches empties it on disconnect and
		/// reconnect, because the values come from a live session.
		/// </summary>
		private Dictionary<IviRepeatEnumType, List<DM.NamedValue>> _enumCache = new Dictionary<IviRepeatEnumType, List<DM.NamedValue>>();
		/// <summary>
		/// Holds the folder that contains the help page of the driver's first interface; while it
		/// is null, GetDocPath returns null and no help links are added.
		/// </summary>
		private string _docDir = null;
		/// <summary>
		/// Captures the Local value of the first sitemap object in an .hhc table of contents; Init
		/// uses that page as the help root.
		/// </summary>
		private static Regex _rootPage = new Regex(@"\<OBJECT type=""text\/sitemap""\>.*?\<param name=""Local"" value=""(.*?)""\>",
				RegexOptions.IgnoreCase | RegexOptions.Singleline);

		/// <summary>
		/// Looks up the CodeBase value under the class's InProcServer32 key, using its GUID in
		/// braces, and converts the file URI to a local path; returns null when the value is
		/// absent.
		/// </summary>
		public static string GetAssemblyPath(Type t)
		{
			string value = Registry.GetValue(
				String.Format(@"{0}\CLSID\{1:B}\InProcServer32", Registry.ClassesRoot, t.GUID), "CodeBase", null) as string;
			if (value != null)
				return new Uri(value).LocalPath;
			return null;
		}

		public static string GetTypeName(Type t)
		{
			return Registry.GetValue(
				String.Format(@"{0}\CLSID\{1:B}\InProcServer32", Registry.ClassesRoot, t.GUID), "Class", null) as string;
		}

		/// <summary>
		/// Type.GetTypeFromProgID, or where the runtime has no unmanaged activation (Mono), the
		/// ProgID resolved from the registry as COM does: its CLSID, then that class's CodeBase
		/// and Class.
		/// </summary>
		public static Type GetTypeFromProgID(string progID)
		{
			// On runtimes where this throws NotImplementedException, the catch below follows the
			// ProgID's CLSID key and loads the registered assembly and class by hand.
			try
			{
				return Type.GetTypeFromProgID(progID);
			}
			catch (NotImplementedException)
			{
				string clsid = Registry.GetValue(String.Format(@"{0}\{1}\CLSID", Registry.ClassesRoot, progID), "", null) as string;
				if (clsid == null)
					return null;
				string key = String.Format(@"{0}\CLSID\{1}\InProcServer32", Registry.ClassesRoot, clsid);
				string codeBase = Registry.GetValue(key, "CodeBase", null) as string;
				string typeName = Registry.GetValue(key, "Class", null) as string;
				if (codeBase == null || typeName == null)
					return null;
				return Assembly.LoadFile(new Uri(codeBase).LocalPath).GetType(typeName);
			}
		}

		/// <summary>
		/// Splits at the first comma, for example "GPIB0::5::INSTR,Cache=false" while simulating
		/// gives address "GPIB0::5::INSTR" and options "Simulate=true,Cache=false"; ",Cache=false"
		/// gives an empty address.
		/// </summary>
		public static void ParseAddress(string addr, RHFlags flags, out string address, out string options)
		{
			int i = addr.IndexOf(',');
			// A comma that is the last character does not count, so "X," stays the whole address
			// and the options hold only the simulation setting.
			if (i >= 0 && i < addr.Length - 1)
			{
				if (i == 0)
					address = "";
				else
					address = addr.Substring(0, i);
				options = addr.Substring(i + 1);
				if ((flags & RHFlags.Simulating) == RHFlags.Simulating)
				{
					// This is a case-sensitive substring test, so options that already hold
					// "Simulate=true" are not prefixed a second time.
					if (!options.Contains("Simulate=true"))
						options = "Simulate=true," + options;
				}
			}
			else
			{
				address = addr;
				if ((flags & RHFlags.Simulating) == RHFlags.Simulating)
					options = "Simulate=true";
				else
					options = "";
			}
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands")]
		internal IviSource(string name, string address, int timeout, IviCommandSet cs, RHFlags flags)
		{
			_hierarchy = new HierarchyTree("IVI-COM");
			Flags = flags;
			Name = name;
			// When the IVI directory is unknown, help preparation is skipped entirely and Init
			// finds no help cache.
			string ividir = IviSourceManager.IVIDir;
			if (ividir != null)
			{
				string assemblydir = ividir + "Drivers\\" + cs.Name;
				string docdir = Path.Combine(CE.Common.Helper.DataFileDirectoryAllUsers("IviCache", true), cs.Name);
				bool decompile = true;
				string assemblypath = GetAssemblyPath(cs.Type);
				FileVersionInfo asmfileversion = null;
				string decompileFlagFile = null;
				if (assemblypath != null && File.Exists(assemblypath))
				{
					asmfileversion = FileVersionInfo.GetVersionInfo(assemblypath);
					// The marker file's name carries the assembly file version, so installing a
					// different driver version makes the marker missing and triggers a new
					// extraction.
					decompileFlagFile = Path.Combine(
						docdir,
						"version." + asmfileversion.FileVersion + ".info");
				}
				else
				{
					// With no readable assembly file, the marker has no version in its name.
					decompileFlagFile = Path.Combine(docdir, "version.info");
				}
				string[] chmfiles = null;
				if (Directory.Exists(assemblydir))
					chmfiles = Directory.GetFiles(assemblydir, "*.chm");
				else
					decompile = false;
				// Extraction runs only when the driver folder exists, no marker exists for this
				// version, and at least one CHM file was found.
				if (decompile)
				{
					if (Directory.Exists(docdir))
					{
						if (File.Exists(decompileFlagFile))
							decompile = false;	// Already exists for this version
					}
					if (chmfiles == null || chmfiles.Length < 1)
						decompile = false;	// No chm file to decompile
				}
				if (decompile)
				{
					ServiceNotification.NotifyPopupMessage(null, "Command Expert needs to prepare the documentation for this IVI-COM driver, which may take some time. This will only happen once.");
					// The old cache is deleted, and the marker is written before extraction
					// starts; once it exists, later constructions skip this whole block.
					FileUtilities.DeleteDirectory(docdir);
					Directory.CreateDirectory(docdir);
					using (var s = File.CreateText(decompileFlagFile)) { }
					foreach (string f in chmfiles)
					{
						// hh.exe runs with docdir as its working directory and "." as its target,
						// so every CHM unpacks into the same cache. WaitForExit keeps the runs one
						// after another.
						using (var proc = Process.Start(new ProcessStartInfo
						{
							WorkingDirectory = docdir,
							FileName = "hh.exe",
							UseShellExecute = false,
							Arguments = string.Format("-decompile . \"{0}\"", f),
						}))
						{
							proc.WaitForExit();
						}
					}
					// Builds one regex per top-level subfolder, matching a quote followed by a
					// slash or backslash and that folder's name.
					var dirRegexes = new List<Regex>();
					foreach (string subdir in Directory.GetDirectories(docdir))
					{
						dirRegexes.Add(new Regex(
							"\"[/\\\\](" + subdir.Substring(subdir.LastIndexOf(Path.DirectorySeparatorChar) + 1) + ")",
							RegexOptions.IgnoreCase | RegexOptions.Singleline));
					}
					// For a page in docdir\sub\a.html the level is 1 and the prefix is "../", so
					// "\"/sub/x.html" becomes "\"../sub/x.html"; a top-level page just loses the
					// leading slash.
					foreach (string f in Directory.GetFiles(docdir, "*.html", SearchOption.AllDirectories))
					{
						string text = File.ReadAllText(f);
						int oldlen = text.Length;
						int level = Path.GetDirectoryName(f).Substring(docdir.Length).Split(
							new[] { Path.DirectorySeparatorChar },
							StringSplitOptions.RemoveEmptyEntries).Length;
						string prefix = "";
						for (int i = 0; i < level; ++i)
							prefix += @"../";
						foreach (Regex r in dirRegexes)
							text = r.Replace(text, @"""" + prefix + @"$1");
						// Each match drops one slash and adds three characters per level, so any
						// replacement changes the length; comparing lengths avoids rewriting
						// untouched files.
						if (text.Length != oldlen)
							File.WriteAllText(f, text);
					}
				}
			}
			// Init runs on a pool thread, and EndInvoke blocks until it finishes, rethrowing any
			// exception Init raised.
			var initdel = new InitType(Init);
			IAsyncResult ar = initdel.BeginInvoke(name, address, timeout, cs, flags, null, null);
			initdel.EndInvoke(ar);
		}

		~IviSource()
		{
			Dispose(false);
		}

		private void Init(string name, string addr, int timeout, IviCommandSet cs, RHFlags flags)
		{
			// Activator creates the COM class registered for the command set; the cast yields null
			// when the object does not implement IIviDriver.
			_driver = Activator.CreateInstance(cs.Type) as IIviDriver;
			if (_driver == null)
				throw new CE.InstrumentAbstraction.CommandExpertException("Unable to load IVI-COM driver: " + cs.Name);
			_flags = flags;
			ParseAddress(addr, flags, out _address, out _options);
			string docdir = Path.Combine(CE.Common.Helper.DataFileDirectoryAllUsers("IviCache", true), cs.Name);
			Type[] drvint = _driver.GetType().GetInterfaces();
			// The help page named after the full name of the first interface reported for the
			// driver is what locates _docDir below.
			string topdoc = drvint[0].FullName + ".html";
			if (Directory.Exists(docdir))
			{
				// Only the first .hhc file is read; without one, or without a match, no root help
				// node is added.
				string[] hhc = Directory.GetFiles(docdir, "*.hhc");
				string helproot = null;
				if (hhc.Length > 0)
				{
					string hhctext = File.ReadAllText(hhc[0]);
					var m = _rootPage.Match(hhctext);
					if (m != null && m.Success)
						helproot = Path.Combine(docdir, m.Groups[1].Value);
				}
				if (helproot != null)
				{
					// The root node sits at the empty path and links to the help root page.
					CE.InstrumentAbstraction.Resource rootres = new CE.InstrumentAbstraction.Resource("");
					rootres.AddHelpLink(new CE.InstrumentAbstraction.HelpLink(
						"IVI",
						new Uri(helproot).AbsoluteUri,
						""));
					_hierarchy.Add(new HierarchyPath(), rootres);
				}
				// Searches all subfolders; the folder of the first match becomes the base for
				// every later GetDocPath lookup.
				string[] docpathv = Directory.GetFiles(docdir, topdoc, SearchOption.AllDirectories);
				if (docpathv != null && docpathv.Length > 0)
				{
					_docDir = Path.GetDirectoryName(docpathv[0]);
				}
			}
			foreach (Type t in drvint)
			{
				if (Array.IndexOf(_iviInterfaceNames, t.Name) != -1 || typeof(IIviDriver).IsAssignableFrom(t))
				{
					// Each qualifying interface gets its own top-level node named after the
					// interface, starting with an empty property chain.
					ParseInterface(new HierarchyPath(t.Name), t, new List<PropertyInfo>());
				}
			}
		}

		#region Methods

		/// <summary>
		/// Does nothing if the driver already reports itself as initialized.
		/// </summary>
		public void Connect()
		{
			if (IsConnected)
				return;
			InternalConnect();
		}

		private void InternalConnect()
		{
			// Now, connect to the source
			if (_driver != null)
			{
				if ((_flags & RHFlags.Simulating) != RHFlags.Simulating)
					_driver.Initialize(_address, false, false, _options);
				else
					_driver.Initialize(_address, false, false, _options);
			}
		}

		public void Disconnect()
		{
			if (!IsConnected)
				return;
			InternalDiconnect();
		}

		private void InternalDiconnect()
		{
			// Caches are cleared before Close, so enum values read from this session are not
			// reused after it ends.
			ClearCaches();
			if (_driver != null)
				_driver.Close();
		}

		public void Reconnect()
		{
			InternalReconnect();
		}

		private void InternalReconnect()
		{
			// Unlike Connect and Disconnect, this does not check IsConnected; it always closes and
			// then initializes again with the stored address and options.
			ClearCaches();
			if (_driver != null)
			{
				_driver.Close();
				if ((_flags & RHFlags.Simulating) != RHFlags.Simulating)
					_driver.Initialize(_address, false, false, _options);
				else
					_driver.Initialize(_address, false, false, _options);
			}
		}
		#endregion

		#region Properties

		public bool IsConnected
		{
			// Relies on the driver's own Initialized flag, so a session opened or closed outside
			// this class is reflected here.
			get { return _driver != null && _driver.Initialized; }
		}

		public static string[] IVIInterfaceNames
		{
			get { return _iviInterfaceNames; }
		}

		#endregion

		#region ISource Members

		public string Name
		{
			get;
			private set;
		}

		public ISourceManager Manager
		{
			get { return IviSourceManager.Instance; }
		}

		public RHFlags Flags
		{
			get;
			private set;
		}

		public ICollection<string> Hierarchies
		{
			get { return new string[] { "IVI-COM" }; }
		}

		public string DefaultHierarchy
		{
			get { return "IVI-COM"; }
		}

		public IHierarchyNode GetNode(
				HierarchyPath path)
		{
			IHierarchyNode node;
			_hierarchy.TryGetValue(path, out node);
			return node;
		}

		/// <summary>
		/// The hierarchy argument is not consulted, because this source holds only the single
		/// "IVI-COM" tree.
		/// </summary>
		public IHierarchyNode GetNode(
				string hierarchy,
				HierarchyPath path)
		{
			IHierarchyNode node;
			_hierarchy.TryGetValue(path, out node);
			return node;
		}

		public IHierarchyNode FindResource<T>(
				string hierarchy,
				HierarchyPath path)
				where T : class, IResource
		{
			IHierarchyNode node = GetNode(hierarchy, path);
			// Returns a node only when its resource is of type T; a missing path and a resource of
			// another type both give null.
			if (node == null || !(node.Resource is T))
				return null;
			return node;
		}
		#endregion

		#region IIviSource Members

		/// <summary>
		/// Walks the property chain from the driver object. Each indexed property consumes the next
		/// repeat parameter in order; if the parameters run out, ElementAtOrDefault passes null as
		/// the index.
		/// </summary>
		internal object GetObject(IEnumerable<PropertyInfo> props, IEnumerable<object> repeatParams)
		{
			object target = _driver;
			int i = 0;
			foreach (PropertyInfo p in props)
			{
				if (p.GetIndexParameters().Length > 0)
					target = p.GetValue(target, new object[] { repeatParams.ElementAtOrDefault(i++) });
				else
					target = p.GetValue(target, null);
			}
			return target;
		}

		internal bool TryGetEnumCache(IviRepeatEnumType enumeration, out List<DM.NamedValue> list)
		{
			return _enumCache.TryGetValue(enumeration, out list);
		}
		internal void CacheEnumValues(IviRepeatEnumType enumeration, List<DM.NamedValue> list)
		{
			_enumCache[enumeration] = list;
		}
		#endregion

		#region Access to IIviSource Members

		private void ClearCaches()
		{
			_enumCache.Clear();
		}

		public bool IsOldRepeatedCapbilityPath(string hierarchy, HierarchyPath path)
		{
			// Checks each proper prefix of the path. When a prefix has no node, it retries with
			// its last segment replaced by "Item" and writes that replacement into the caller's
			// path. It returns false at the first prefix for which neither form exists.
			for (int i = 1; i < path.Count; ++i)
			{
				var checkPath = new HierarchyPath(path, 0, i, path.Delimiter);
				IHierarchyNode node = GetNode(checkPath);
				if (node == null)
				{
					checkPath.Name = "Item";
					if (GetNode(checkPath) == null)
						return false;
					path[i - 1] = "Item";
				}
			}
			return true;
		}

		public bool UpdateOldSequence(DM.Sequence.SequenceModel model)
		{
			bool changed = false;
			for (int i = 0; i < model.Steps.Count; ++i)
			{
				ResourceStep step = model.Steps[i] as ResourceStep;
				// Only resource steps addressed to this instrument's name are considered; all
				// other steps are left as they are.
				if (step == null || step.InstrumentName != Name)
					continue;
				DoStep newStep = step as DoStep;
				GetStep getStep = step as GetStep;
				SetStep setStep = step as SetStep;
				HierarchyPath path = new HierarchyPath(step.PathText);
				IHierarchyNode node = GetNode(path);
				// Collects the old repeated-capability names that are replaced by "Item", so they
				// can be passed back as leading inputs.
				Stack<string> items = new Stack<string>();
				if (node == null)
				{
					// Uses the same prefix walk as IsOldRepeatedCapbilityPath, but stops rewriting
					// at the first prefix that cannot be resolved.
					for (int j = 1; j < path.Count; ++j)
					{
						var checkPath = new HierarchyPath(path, 0, j, path.Delimiter);
						if (GetNode(checkPath) == null)
						{
							checkPath.Name = "Item";
							if (GetNode(checkPath) == null)
								break;
							// Rewrite Indexed/Named property names into "Item".
							items.Push(path[j-1]);
							path[j-1] = "Item";
						}
					}
				}
				if (GetNode(path) != null)
				{	// rewrite Get and Set into Stimulus
					// A Get step becomes a DoStep with syntax 0 that keeps its output; a Set step
					// becomes a DoStep with syntax 1 that keeps its input.
					if (getStep != null)
					{
						newStep = new DoStep();
						newStep.InstrumentName = getStep.InstrumentName;
						newStep.HierarchyName = getStep.HierarchyName;
						newStep.SyntaxIndex = 0;
						newStep.Outputs.Add(getStep.Output);
						changed = true;
					}
					else if (setStep != null)
					{
						newStep = new DoStep();
						newStep.InstrumentName = setStep.InstrumentName;
						newStep.HierarchyName = setStep.HierarchyName;
						newStep.SyntaxIndex = 1;
						newStep.Inputs.Add(setStep.Input);
						changed = true;
					}
					newStep.PathText = path.Text;
					// The stack enumerates in last-pushed order and each name is inserted at index
					// 0, so pushing "A" then "B" yields inputs [A, B, ...], matching their order
					// in the path.
					foreach (string item in items)
					{
						newStep.Inputs.Insert(0, new Input
						{
							 Value = new DM.DataValue(item),
						});
						changed = true;
					}
					// The step is written back even when nothing changed; changed is set only for
					// a conversion or an inserted item input.
					model.Steps[i] = newStep;
				}
			}
			return changed;
		}
		#endregion

		#region Implementation

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disconnects on both the Dispose and finalizer paths, then drops the driver reference so
		/// that IsConnected becomes false.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			Disconnect();
			_driver = null;
		}

		/// <summary>
		/// Returns the existing entry for the Item property, or creates and stores an empty one;
		/// ParseInterface fills the same entry through SetInfo.
		/// </summary>
		internal IviRepeatEnumType GetRepeatEnumType(PropertyInfo itemProp)
		{
			IviRepeatEnumType retval;
			if (!_repeatEnums.TryGetValue(itemProp, out retval))
			{
				retval = new IviRepeatEnumType();
				_repeatEnums[itemProp] = retval;
			}
			return retval;
		}
		#endregion

		private void LogProblem(Type type, MemberInfo info, string text)
		{
			this.LogDebug(string.Format("{0}.{1}: {2}", type.Name, info.Name, text));
		}

		/// <summary>
		/// Used to accept numbered Item properties such as "Item2" as repeated-capability
		/// accessors.
		/// </summary>
		private bool IsNumeric(string number)
		{
			int i;
			return int.TryParse(number, out i);
		}

		/// <summary>
		/// Adds this interface's node and parses every property. While doing so, it records a Count
		/// property of type int, Item or ItemN properties indexed by string that return an
		/// interface, and a Name property indexed by int that returns a string.
		/// </summary>
		private void ParseInterface(HierarchyPath path, Type type, List<PropertyInfo> props)
		{
			PropertyInfo countProp = null;
			PropertyInfo nameProp = null;
			List<PropertyInfo> itemProps = new List<PropertyInfo>();

			Resource res;
			if ( !_interfaceCache.TryGetValue(type, out res))
			{
				res = new Resource(type.Name);
				// The synopsis comes from the documentation provider, and the help link is set
				// whether or not the resource came from the cache.
				res.Synopsis = IviSourceManager.DocProvider.GetSummary(type);
			}
			SetHelpLink(res, GetDocPath(type));
			_hierarchy.Add(path, res);


			foreach (PropertyInfo prop in GetInterfaceProperties(type))
			{
				if (prop.Name == "Count" && prop.PropertyType == typeof(int))
					countProp = prop;
				else if (prop.Name.StartsWith("Item") &&
						(prop.Name.Substring(4) == string.Empty || IsNumeric(prop.Name.Substring(4))) &&
						prop.GetIndexParameters().Length == 1 && prop.PropertyType.IsInterface &&
						prop.GetIndexParameters()[0].ParameterType == typeof(string))
					itemProps.Add(prop);
				else if (prop.Name == "Name" && prop.GetIndexParameters().Length == 1 &&
						prop.PropertyType == typeof(string) && prop.GetIndexParameters()[0].ParameterType == typeof(int))
					nameProp = prop;
				ParseProperty(path, prop, props);
			}
			foreach (PropertyInfo prop in itemProps)
			{
				// A repeat enumeration is configured only when Count, Name and the Item property
				// all exist on this interface. SetInfo gets a copy of props because the shared
				// list changes as parsing continues.
				if (countProp != null && prop != null && nameProp != null)
				{
					IviRepeatEnumType ret;
					if (!_repeatEnums.TryGetValue(prop, out ret))
						ret = new IviRepeatEnumType();
					ret.SetInfo(countProp, nameProp, new List<PropertyInfo>(props), this);
					_repeatEnums[prop] = ret;
				}
			}
			foreach (MethodInfo method in GetInterfaceMethods(type))
			{
				// Special-name methods, such as property accessors, are excluded here because
				// ParseProperty handles them; a method that fails to wrap is logged and skipped.
				if (!method.IsSpecialName)
				{
					HierarchyPath res_path = new HierarchyPath(path, method.Name);
					try
					{
						Behavior behavior = new Behavior(method, null, IviSourceManager.DocProvider);
						SetHelpLink(behavior, GetDocPath(method.DeclaringType, method));
						IviBehavior ivires = new IviBehavior(behavior, props, _driver, this);
						_hierarchy.Add(res_path, ivires);
					}
					catch (Exception ex)
					{
						LogProblem(type, method, ex.Message);
					}
				}
			}
		}

		/// <summary>
		/// Handles three cases: an interface-typed property is recursed into, an indexed property
		/// becomes get and set behaviors, and any other property becomes an Entity.
		/// </summary>
		private void ParseProperty(HierarchyPath path, PropertyInfo p, List<PropertyInfo> props)
		{
			if (p.PropertyType.IsInterface)
			{
				// props acts as a stack of the properties leading to the current interface; the
				// RemoveAt below pops this entry after the subtree is parsed, whatever the
				// outcome.
				props.Add(p);
				if (p.CanRead)
				{
					try
					{
						ParseInterface(new HierarchyPath(path, p.Name), p.PropertyType, props);
					}
					catch (TargetInvocationException ex)
					{
						LogProblem(p.DeclaringType, p, ex.InnerException.Message);
					}
				}
				else
				{
					LogProblem(p.DeclaringType, p, "Write-only interface??");
				}
				props.RemoveAt(props.Count - 1);
				return;
			}
			if (p.GetIndexParameters().Length > 0)
			{
				// Indexed Attributes
				if (p.CanRead)
				{
					MethodInfo method = p.GetGetMethod();
					// Indexed properties are placed under their accessor names, such as get_Name
					// and set_Name, rather than under the property name.
					HierarchyPath res_path = new HierarchyPath(path, method.Name);
					try
					{
						IndexedPropertyGetBehavior behavior =
							new IndexedPropertyGetBehavior(method, null, p);
						behavior.Synopsis = IviSourceManager.DocProvider.GetSummary(p);
						SetHelpLink(behavior, GetDocPath(p.DeclaringType, p));
						IviBehavior ivires = new IviBehavior(behavior, props, _driver, this);
						_hierarchy.Add(res_path, ivires);
					}
					catch (Exception ex)
					{
						LogProblem(p.DeclaringType, method, ex.Message);
					}
				}
				if (p.CanWrite)
				{
					MethodInfo method = p.GetSetMethod();
					HierarchyPath res_path = new HierarchyPath(path, method.Name);
					try
					{
						IndexedPropertySetBehavior behavior =
							new IndexedPropertySetBehavior(method, null, p);
						behavior.Synopsis = IviSourceManager.DocProvider.GetSummary(p);
						SetHelpLink(behavior, GetDocPath(p.DeclaringType, p));
						IviBehavior ivires = new IviBehavior(behavior, props, _driver, this);
						_hierarchy.Add(res_path, ivires);
					}
					catch (Exception ex)
					{
						LogProblem(p.DeclaringType, method, ex.Message);
					}
				}
			}
			else
			{
				HierarchyPath res_path = new HierarchyPath(path, p.Name);
				try
				{
					Entity entity = new Entity(p, null, IviSourceManager.DocProvider);
					SetHelpLink(entity, GetDocPath(p.DeclaringType, p));
					IviBehavior ivires = new IviBehavior(entity, props, _driver, this);
					_hierarchy.Add(res_path, ivires);
				}
				catch (Exception ex)
				{
					LogProblem(p.DeclaringType, p, ex.Message);
				}
			}
		}

		private ICollection<PropertyInfo> GetInterfaceProperties(Type type)
		{
			// Names already present win, so a property on the interface itself shadows one of the
			// same name inherited from a base interface, which is visited depth-first.
			Dictionary<string, PropertyInfo> set = new Dictionary<string, PropertyInfo>();
			GetInterfacePropertiesRecursive(type, set);
			return set.Values;
		}

		private void GetInterfacePropertiesRecursive(Type type, Dictionary<string, PropertyInfo> set)
		{
			PropertyInfo[] props = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
			foreach (PropertyInfo prop in props)
			{
				if (!set.ContainsKey(prop.Name))
					set.Add(prop.Name, prop);
			}
			foreach (Type t in type.GetInterfaces())
			{
				GetInterfacePropertiesRecursive(t, set);
			}
		}

		private ICollection<MethodInfo> GetInterfaceMethods(Type type)
		{
			Dictionary<string, MethodInfo> set = new Dictionary<string, MethodInfo>();
			GetInterfaceMethodsRecursive(type, set);
			return set.Values;
		}

		private void SetHelpLink(Resource resource, string path)
		{
			// A null path, meaning no help page was found, adds no link.
			if (path != null)
				resource.AddHelpLink(new CE.InstrumentAbstraction.HelpLink(
					"IVI",
					new Uri(path).AbsoluteUri,
					""));
		}

		/// <summary>
		/// Tries the page named after the type's full name, then the first page found among the
		/// interfaces that type inherits; returns null if neither exists.
		/// </summary>
		private string GetDocPath(Type type)
		{
			if (_docDir == null)
				return null;
			string path = Path.Combine(_docDir, type.FullName + ".html");
			if (!File.Exists(path))
			{
				// Search Inherited Types
				foreach (Type it in type.GetInterfaces())
				{
					path = Path.Combine(_docDir, it.FullName + ".html");
					if (File.Exists(path))
						return path;
				}
				return null;
			}
			return path;
		}

		private string GetDocPath(Type type, MemberInfo info)
		{
			if (_docDir == null)
				return null;
			// Looks for a "Type.Member.html" page, then searches base interfaces recursively, so a
			// member inherited at any depth can still find its page.
			string path = Path.Combine(_docDir, type.FullName + "." + info.Name + ".html");
			if (File.Exists(path))
			{
				return path;
			}
			else
			{
				// Search Inherited Types
				foreach (Type it in type.GetInterfaces())
				{
					path = GetDocPath(it, info);
					if (File.Exists(path))
						return path;
				}
				return null;
			}
		}

		private void GetInterfaceMethodsRecursive(Type type, Dictionary<string, MethodInfo> set)
		{
			var methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public);
			foreach (MethodInfo method in methods)
			{
				// Only the first method seen for each name is kept, so overloads that share a name
				// produce a single node.
				if (!set.ContainsKey(method.Name))
					set.Add(method.Name, method);
			}
			foreach (Type t in type.GetInterfaces())
			{
				GetInterfaceMethodsRecursive(t, set);
			}
		}
	}
}

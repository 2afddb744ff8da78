/*
 * Tests for the IVI-COM source: address parsing, listing the installed driver from the
 * configuration store, loading and connecting, the node tree, unpacking help, running methods and
 * properties, migrating old get and set steps, and identifying instruments. Most tests load a
 * fresh source with Driver.Load and call nodes by path. Tests that change the shared install (the
 * configuration store, the help cache or the COM registration) reinstall in finally so that later
 * tests see it unchanged.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Keysight.CommandExpert.Common;
using Keysight.CommandExpert.DataModel;
using Keysight.CommandExpert.DataModel.Sequence;
using Keysight.CommandExpert.InstrumentAbstraction;
using Keysight.CommandExpert.InstrumentAbstraction.Ivi;
using Keysight.CommandExpert.Source.IviCom;
using Keysight.CommandExpert.Sources.IviCom;
using Simulated.DCPwr.Setup;
using Xunit;

namespace IviCom.Tests
{
    public class SourceTests
    {
        private const string Voltage = "IIviDCPwr/Outputs/Item/VoltageLevel";

        /// <summary>
        /// The address ends at the comma, except that a trailing comma with nothing after it stays
        /// in the address ("addr," gives "addr," and no options). With Simulating, "Simulate=true"
        /// is put before any options unless they already contain it, in which case the options keep
        /// their order.
        /// </summary>
        [Theory]
        [InlineData("addr,Cache=false", RHFlags.None, "addr", "Cache=false")]
        [InlineData("addr,", RHFlags.None, "addr,", "")]
        [InlineData(",Cache=false", RHFlags.None, "", "Cache=false")]
        [InlineData("addr", RHFlags.Simulating, "addr", "Simulate=true")]
        [InlineData("addr,Cache=false", RHFlags.Simulating, "addr", "Simulate=true,Cache=false")]
        [InlineData("addr,Cache=false,Simulate=true", RHFlags.Simulating, "addr", "Cache=false,Simulate=true")]
        public void ParseAddressSplitsOptionsAndAddsSimulate(string text, RHFlags flags, string address, string options)
        {
            string a, o;
            IviHelper.ParseAddress(text, flags, out a, out o);
            Assert.Equal(address, a);
            Assert.Equal(options, o);
        }

        [Fact]
        public void InitRegistersTheManager()
        {
            Assert.Equal("SimDCPwr", ConfigurationManager.GetInstalledCommandSet(Driver.Guid).Name);
        }

        [Fact]
        public void ListsDriversWithAFolderOnly()
        {
            // Adds a SoftwareModule with no folder entry. The single-result assertion shows that
            // listing skips it, while the real driver's description, models and revision are still
            // read.
            string store = Path.Combine(Driver.Root, "Data", "IviConfigurationStore.xml");
            var doc = XDocument.Load(store);
            doc.Root.Add(new XElement("SoftwareModule", new XAttribute("Name", "NoFolder"), new XAttribute("ProgID", "SimDCPwr.SimDCPwr")));
            doc.Save(store);
            try
            {
                var cs = (IviCommandSet)IviSourceManager.Instance.GetInstalledCommandSets(true).Single();
                Assert.Equal("Simulated DC power supply with three outputs", cs.Description);
                Assert.Equal("SIM-DCP3,SIM-DCP3A", cs.SupportedModels);
                Assert.Equal("1.2.3.4", cs.RevisionComment);
            }
            finally
            {
                // Reinstalling rewrites the store without the added entry.
                Installer.Install(Driver.Root);
            }
        }

        [Fact]
        public void LoadsTheTreeOrNothingForAnUnknownGuid()
        {
            var source = Driver.Load();
            foreach (string path in new[] { "IIviDCPwr", "IIviDCPwr/Session/OptionString", "IIviDCPwr/Outputs/Item/Measure", Voltage, "IIviDCPwr/QueryOption", "IIviDCPwr/get_Register", "IIviDriver/Initialize" })
                Assert.NotNull(source.GetNode(new HierarchyPath(path)));
            Assert.Equal(new[] { "IVI-COM" }, source.Hierarchies);
            // A command-set id other than the installed driver's gives null instead of a source.
            Assert.Null(IviSourceManager.Instance.LoadCommandSet("x", Driver.Address, "00000000-0000-0000-0000-000000000000", 2000, RHFlags.None));
        }

        [Fact]
        public void ConnectsWithTheParsedAddressAndReconnects()
        {
            // With Simulating, the session's option string gets "Simulate=true" ahead of the given
            // options, while the resource name keeps only the address.
            var source = Driver.Load(",Model=SIM-DCP3", RHFlags.Simulating);
            Assert.Equal(Driver.Address, source.Invoke("IIviDCPwr/Session/ResourceName", 0));
            Assert.Equal("Simulate=true,Model=SIM-DCP3", source.Invoke("IIviDCPwr/Session/OptionString", 0));
            source.Disconnect();
            Assert.False(source.IsConnected);
            // After a Disconnect, Connect followed by Reconnect must leave the source connected
            // and on the same address.
            source.Connect();
            source.Reconnect();
            Assert.True(source.IsConnected);
            Assert.Equal(Driver.Address, source.Invoke("IIviDCPwr/Session/ResourceName", 0));
        }

        [Fact]
        public void FindResourceChecksTheType()
        {
            var source = Driver.Load();
            // FindResource returns null both when the node's resource is not of the requested type
            // and when the path does not exist.
            Assert.NotNull(source.FindResource<IBehavior>(source.DefaultHierarchy, new HierarchyPath(Voltage)));
            Assert.Null(source.FindResource<IEntity>(source.DefaultHierarchy, new HierarchyPath(Voltage)));
            Assert.Null(source.FindResource<IBehavior>(source.DefaultHierarchy, new HierarchyPath("IIviDCPwr/Nothing")));
        }

        [Fact]
        public void UnpacksTheHelpOncePerDriverVersion()
        {
            // Loading with an empty cache unpacks the help and writes a marker named after driver
            // version 1.2.3.4. Links inside the pages are rewritten to relative "../html/" paths,
            // and the root node and each behavior link to their own pages.
            string cache = Path.Combine(Helper.DataFileDirectoryAllUsers("IviCache", true), "SimDCPwr");
            Keysight.CommandExpert.Common.Services.FileUtilities.DeleteDirectory(cache);
            var source = Driver.Load();
            Assert.True(File.Exists(Path.Combine(cache, "version.1.2.3.4.info")));
            string page = Path.Combine(cache, "html", "Ivi.DCPwr.Interop.IIviDCPwr.html");
            Assert.Contains("\"../html/Ivi.DCPwr.Interop.IIviDCPwrOutput.html\"", File.ReadAllText(page));
            Assert.Equal(new System.Uri(page).AbsoluteUri, source.GetNode(new HierarchyPath()).Resource.HelpLinkValues.Single().Uri);
            var voltage = source.Node(Voltage);
            Assert.EndsWith("/html/Ivi.DCPwr.Interop.IIviDCPwrOutput.VoltageLevel.html", voltage.HelpLinkValues.Single().Uri);
            Assert.Equal("The voltage that the output supplies, in volts.", voltage.Synopsis);

            // While the marker exists, a second load leaves an extra file in place, so the help is
            // not unpacked again.
            File.WriteAllText(Path.Combine(cache, "stale.txt"), "");
            Driver.Load();
            Assert.True(File.Exists(Path.Combine(cache, "stale.txt")));

            Keysight.CommandExpert.Common.Services.FileUtilities.DeleteDirectory(cache);
            // With the COM class's CodeBase value removed, the marker is written without a version
            // in its name. The reinstall in finally restores the registration.
            Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"CLSID\{" + Simulated.DCPwr.SimDCPwr.ClassId + @"}\InProcServer32", true).DeleteValue("CodeBase");
            try
            {
                Driver.Load();
                Assert.True(File.Exists(Path.Combine(cache, "version.info")));
            }
            finally
            {
                Installer.Install(Driver.Root);
            }
        }

        [Fact]
        public void RunsMethodsAndPropertiesOnNamedChannels()
        {
            var source = Driver.Load(",Model=SIM-DCP3");
            // Syntax 1 sets the property and syntax 0 reads it. Only the named channel changes, so
            // Output1 still reads 0.0, and in simulation, measuring voltage on Output2 returns the
            // level that was set.
            source.Invoke(Voltage, 1, "Output2", "5.5");
            Assert.Equal(5.5, source.Invoke(Voltage, 0, "Output2"));
            Assert.Equal(0.0, source.Invoke(Voltage, 0, "Output1"));
            Assert.Equal(5.5, source.Invoke("IIviDCPwr/Outputs/Item/Measure", 0, "Output2", "IviDCPwrMeasurementVoltage"));
            // The node's own Invoke returns every result: the out value first, then the return
            // value. The lower-case option name still matches.
            Assert.Equal(new object[] { "SIM-DCP3", true }, source.Node("IIviDCPwr/QueryOption").Invoke(0, "model"));
            // set_Register takes the index first, then the value.
            source.Invoke("IIviDCPwr/set_Register", 0, 7, 42);
            Assert.Equal(42, source.Invoke("IIviDCPwr/get_Register", 0, 7));
        }

        [Fact]
        public void RepeatedCapabilityNamesComeFromTheDriver()
        {
            // The first parameter of the first syntax is the channel selector. Its enumerated
            // names come from the driver's repeated-capability names.
            var selector = Driver.Load().Node(Voltage).Syntaxes[0].Parameters[0];
            var names = selector.DataTypes.OfType<EnumType>().Single().NamedValues.Select(v => v.Name);
            Assert.Equal(new[] { "Output1", "Output2", "Output3" }, names);
        }

        [Fact]
        public void MigratesOldGetAndSetSteps()
        {
            var source = Driver.Load();
            var output = new VariableReference("v");
            var model = new SequenceModel();
            model.Steps.Add(new GetStep { InstrumentName = "Supply", PathText = "IIviDCPwr/Outputs/Output2/VoltageLevel", Output = output });
            model.Steps.Add(new SetStep { InstrumentName = "Supply", PathText = "IIviDCPwr/Outputs/Output3/VoltageLevel", Input = new Input { Value = new DataValue(1.5) } });
            Assert.True(((IIviSource)source).UpdateOldSequence(model));
            var get = (DoStep)model.Steps[0];
            var set = (DoStep)model.Steps[1];
            Assert.Equal(Voltage, get.PathText);
            Assert.Equal(0, get.SyntaxIndex);
            Assert.Equal("Output2", get.Inputs.Single().Value.Value);
            Assert.Same(output, get.Outputs.Single());
            Assert.Equal(1, set.SyntaxIndex);
            Assert.Equal(new object[] { "Output3", 1.5 }, set.Inputs.Select(i => i.Value.Value));
        }

        [Fact]
        public void LeavesStepsOfOtherInstrumentsAndUnresolvedPaths()
        {
            var source = Driver.Load();
            var model = new SequenceModel();
            model.Steps.Add(new GetStep { InstrumentName = "Other", PathText = "IIviDCPwr/Outputs/Output2/VoltageLevel" });
            model.Steps.Add(new GetStep { InstrumentName = "Supply", PathText = "IIviDCPwr/Nothing/Output2/VoltageLevel" });
            // False means nothing was migrated: steps of other instruments, and steps whose paths
            // do not resolve, stay as GetSteps.
            Assert.False(((IIviSource)source).UpdateOldSequence(model));
            Assert.All(model.Steps, s => Assert.IsType<GetStep>(s));
        }

        [Fact]
        public void RecognizesOldRepeatedCapabilityPaths()
        {
            var source = (IIviSource)Driver.Load();
            var path = new HierarchyPath("IIviDCPwr/Outputs/Output1/VoltageLevel");
            // A recognised path is rewritten in place to the Item form, so the caller's
            // HierarchyPath object changes.
            Assert.True(source.IsOldRepeatedCapbilityPath("IVI-COM", path));
            Assert.Equal(Voltage, path.Text);
            Assert.False(source.IsOldRepeatedCapbilityPath("IVI-COM", new HierarchyPath("IIviDCPwr/Nothing/Output1/VoltageLevel")));
        }

        [Fact]
        public void IdentifiesListedInstruments()
        {
            var manager = IviSourceManager.Instance;
            // A listed resource reports its manufacturer and model, including when a second
            // argument is passed. A resource that answers without being identified reports
            // "Unidentified", and a resource that is not listed gives null.
            var info = manager.GetInstrumentInfo(Installer.VisaResource);
            Assert.Equal("Simulated Instruments", info.Manufacturer);
            Assert.Equal("SIM-DCP3", info.Model);
            Assert.Equal("SIM-DCP3", manager.GetInstrumentInfo(Installer.VisaResource, 1000).Model);
            Assert.Equal("Unidentified", manager.GetInstrumentInfo(Installer.UnidentifiedVisaResource).Model);
            Assert.Null(manager.GetInstrumentInfo("GPIB0::9::INSTR"));
        }
    }
}

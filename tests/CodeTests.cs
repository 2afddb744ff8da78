/*
 * Tests for the IVI-COM code generators and the type-based analyzer, checking the exact C# and
 * Visual Basic text produced for connect and do steps. Connect loads and registers the simulated
 * "Supply" source through Driver.Load before it returns a matching ConnectStep, so generators that
 * resolve the instrument by name find a live source. Do builds a DoStep from literal inputs and a
 * count of empty output slots. Code joins the generated statements so that a multi-statement
 * result can be compared as one string.
 */
using System.CodeDom;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ivi.DCPwr.Interop;
using Keysight.CommandExpert.DataModel;
using Keysight.CommandExpert.DataModel.Sequence;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration;
using Keysight.CommandExpert.Source.IviCom;
using Keysight.CommandExpert.Sources.IviCom;
using Keysight.CommandExpert.Sources.IviCom.CodeGeneration;
using Xunit;

namespace IviCom.Tests
{
    public class CodeTests
    {
        /// <summary>
        /// Options are appended to the address unchanged, so they must begin with a comma. For
        /// example, ",Model=SIM-DCP3" gives "TCPIP0::localhost::inst0::INSTR,Model=SIM-DCP3", which
        /// the generated Initialize call splits back into its address and option arguments.
        /// </summary>
        private static ConnectStep Connect(string options = "")
        {
            Driver.Load(options);
            return new ConnectStep { InstrumentName = "Supply", SourceManagerName = "IVI-COM", CommandSetId = Driver.Guid, Address = Driver.Address + options };
        }

        /// <summary>
        /// Output slots are added as null, so no output is bound to a variable and the generator
        /// names the variables itself, as "value" and "retval" in the out-parameter test.
        /// </summary>
        private static DoStep Do(string path, int syntax, int outputs, params object[] values)
        {
            var step = new DoStep { InstrumentName = "Supply", PathText = path, SyntaxIndex = syntax };
            foreach (object value in values)
                step.Inputs.Add(new Input { Value = new DataValue(value) });
            for (int i = 0; i < outputs; i++)
                step.Outputs.Add(null);
            return step;
        }

        /// <summary>
        /// Statements are joined with "\n", so expected strings for a single statement contain no
        /// newline.
        /// </summary>
        private static string Code(IEnumerable<ICodeStatement> statements)
        {
            return string.Join("\n", statements.Select(s => s.GenerateCode()));
        }

        [Fact]
        public void GeneratesCSharpForAChannelProperty()
        {
            // The part after the comma reappears as Initialize's fourth argument, and the address
            // keeps only the VISA resource. In the set step, "Output2" becomes the get_Item
            // argument, and the string "5.5" is emitted as the double literal 5.5D because syntax
            // 1 sets the property.
            var connect = Connect(",Model=SIM-DCP3");
            var set = Do("IIviDCPwr/Outputs/Item/VoltageLevel", 1, 0, "Output2", "5.5");
            var context = new CodeGenerationContext(ProgrammingLanguage.CSharp);
            var generator = new ConnectStepCsharpCodeGenerator();
            Assert.Equal("Ivi.Driver.Interop.IIviDriver Supply = new Simulated.DCPwr.SimDCPwr();", Code(generator.GetDeclareStatements(connect, context)));
            Assert.Equal("Supply.Initialize(\"TCPIP0::localhost::inst0::INSTR\", false, false, \"Model=SIM-DCP3\");", generator.GetStatement(connect, context).GenerateCode());
            Assert.Equal("((IIviDCPwr)(Supply)).Outputs.get_Item(\"Output2\").VoltageLevel = 5.5D;", new DoStepCsharpCodeGenerator().GetStatement(set, context).GenerateCode());
            Assert.Equal("Supply.Close();", Code(generator.GetFinalizeStatements(connect, context)));
        }

        [Fact]
        public void DeclaresOutParametersBeforeTheCall()
        {
            // Called only for its side effect of loading and registering the "Supply" source; the
            // returned step is unused.
            Connect();
            // Two outputs match QueryOption's out parameter and its return value.
            // GenerateMiscStatement must declare the out variable, initialised to null, before
            // GetStatement emits the call that passes it with out.
            var query = Do("IIviDCPwr/QueryOption", 0, 2, "Model");
            var context = new CodeGenerationContext(ProgrammingLanguage.CSharp);
            var generator = new DoStepCsharpCodeGenerator();
            Assert.Equal("string value = null;", Code(generator.GenerateMiscStatement(query, context)));
            Assert.Equal("bool retval = ((IIviDCPwr)(Supply)).QueryOption(\"Model\", out value);", generator.GetStatement(query, context).GenerateCode());
        }

        [Fact]
        public void GeneratesVisualBasicWithReplacementVariables()
        {
            // Without the replacement dictionaries, the address and the options are written as
            // string literals.
            var connect = Connect();
            var context = new CodeGenerationContext(ProgrammingLanguage.VisualBasic);
            var generator = new ConnectStepVBCodeGenerator();
            Assert.Equal("Dim Supply As Ivi.Driver.Interop.IIviDriver = New Simulated.DCPwr.SimDCPwr()", Code(generator.GetDeclareStatements(connect, context)));
            Assert.Equal("Supply.Initialize(\"TCPIP0::localhost::inst0::INSTR\", false, false, \"\")", generator.GetStatement(connect, context).GenerateCode());
            // Once "Supply" is mapped in both replacement dictionaries, Initialize receives those
            // variable names in place of the literals.
            context.InstrumentAddressReplacementDic["Supply"] = "address";
            context.InstrumentOptionReplacementDic["Supply"] = "options";
            Assert.Equal("Supply.Initialize(address, false, false, options)", generator.GetStatement(connect, context).GenerateCode());
        }

        [Fact]
        public void StaticGeneratorIndexesAnIndexedProperty()
        {
            // The behavior is built straight from the reflected Register property, and the static
            // generator gets an explicit receiver, "supply". With literal input 7 and one unbound
            // output, it declares "int val" and indexes with the literal.
            var register = typeof(IIviDCPwr).GetProperty("Register");
            var behavior = new IndexedPropertyGetBehavior(register.GetGetMethod(), null, register);
            var context = new CodeGenerationContext(ProgrammingLanguage.CSharp);
            var statement = Keysight.CommandExpert.Sources.IviCom.IviCodeGenerator.GenerateDriverInvokeStatement(
                new CodeVariableReferenceExpression("supply"), IviCodeSettings.IviCSharpSetting, behavior, Do("IIviDCPwr/get_Register", 0, 1, 7), context);
            Assert.Equal("int val = supply.Register[7];", new CodeDomCodeStatement(statement, ProgrammingLanguage.CSharp).GenerateCode());

            // Zero outputs here, so the Add below supplies the only output slot. With a variable
            // as index and a variable as output, the generator assigns to the existing variable
            // instead of declaring one.
            var byVariable = Do("IIviDCPwr/get_Register", 0, 0);
            byVariable.Inputs.Add(new VariableReference("address"));
            byVariable.Outputs.Add(new VariableReference("reading"));
            statement = Keysight.CommandExpert.Sources.IviCom.IviCodeGenerator.GenerateDriverInvokeStatement(
                new CodeVariableReferenceExpression("supply"), IviCodeSettings.IviCSharpSetting, behavior, byVariable, context);
            Assert.Equal("reading = supply.Register[address];", new CodeDomCodeStatement(statement, ProgrammingLanguage.CSharp).GenerateCode());
        }

        [Fact]
        public void AnalyzesTheAssembliesThatCodeNeeds()
        {
            // This step belongs to another source manager, and the expected results list only IVI
            // assemblies, so the analyzer has to pass over it.
            var model = new SequenceModel();
            model.Steps.Add(new ConnectStep { InstrumentName = "Meter", SourceManagerName = "Other", CommandSetId = "other-command-set" });
            model.Steps.Add(Connect());
            // The code goes into a real file because GetInstrumentAssemblysFromFile takes a path.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "Ivi.Driver.Interop.IIviDriver Supply = new Simulated.DCPwr.SimDCPwr();\n((IIviDCPwr)(Supply)).Outputs.get_Item(\"Output1\");");
            IList<string> assemblies;
            // Analyze returns the namespaces that the code text needs and gives the assembly paths
            // through the out parameter; here no framework directory is passed.
            var namespaces = IviComTypeBasedAnalyzer.Analyze(model, File.ReadAllText(file), null, out assemblies);
            Assert.Equal(new[] { "Ivi.DCPwr.Interop", "Ivi.Driver.Interop" }, namespaces.OrderBy(n => n));
            // Only file names are compared, because the out list holds full paths.
            Assert.Equal(new[] { "Ivi.DCPwr.Interop.dll", "Ivi.Driver.Interop.dll", "SimDCPwr.dll" }, assemblies.Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("SimDCPwr", IviComTypeBasedAnalyzer.GetInstrumentAssemblysFromFile(file).Single().GetName().Name);

            // When the runtime's directory is passed, a System type named in the code, here
            // Thread, also yields its namespace.
            string framework = Path.GetDirectoryName(typeof(object).Assembly.Location);
            namespaces = IviComTypeBasedAnalyzer.Analyze(model, "var worker = new System.Threading.Thread(Run);", framework, out assemblies);
            Assert.Contains("System.Threading", namespaces);

            // Code that names no known type yields null. Empty code yields null for both the
            // namespaces and the out assembly list.
            Assert.Null(IviComTypeBasedAnalyzer.Analyze(model, "int count = 1;", null, out assemblies));
            Assert.Null(IviComTypeBasedAnalyzer.GetInstrumentAssemblys("int count = 1;"));
            Assert.Null(IviComTypeBasedAnalyzer.Analyze(model, "", null, out assemblies));
            Assert.Null(assemblies);
        }
    }
}

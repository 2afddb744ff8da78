// The host application's part: registers the IVI-COM source manager and drives it from the command line.
namespace Example
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Keysight.CommandExpert.DataModel;
    using Keysight.CommandExpert.DataModel.Sequence;
    using Keysight.CommandExpert.InstrumentAbstraction;
    using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration;
    using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration.StepGenerator;
    using Keysight.CommandExpert.InstrumentAbstraction.Ivi;
    using Keysight.CommandExpert.Source.IviCom;
    using Keysight.CommandExpert.Sources.IviCom;

    public static class Program
    {
        public static int Main(string[] args)
        {
            // The installer gets args[0] before anything else runs, so every command needs a first
            // argument, even an unknown one. Without it, indexing args throws
            // IndexOutOfRangeException.
            Simulated.DCPwr.Setup.Installer.Install(args[0]);
            // IviSourceManager.Instance is used only after this call, in every branch and in every
            // helper below.
            IviSourceManager.Init();
            // Holds the command's own arguments. For example, args {x, "tree", "drv", "addr",
            // "simulate"} gives a = {"drv", "addr", "simulate"}, so a[0] is always the first word
            // after the command.
            var a = args.Skip(2).ToArray();
            // A missing command becomes "", which matches no case and falls through to the usage
            // message.
            switch (args.Length > 1 ? args[1] : "")
            {
                case "drivers":
                    foreach (var cs in IviSourceManager.Instance.GetInstalledCommandSets(true))
                        Console.WriteLine("{0}\t{1}\t{2}\tmodels: {3}\trevision: {4}", cs.Name, cs.Guid, cs.Description, cs.SupportedModels, cs.RevisionComment);
                    return 0;
                case "tree":
                    // Simulation is used only when a third argument is exactly "simulate"; the
                    // comparison is case-sensitive.
                    var source = Load(a[0], a[1], a.Length > 2 && a[2] == "simulate");
                    // Starts at the empty path, so Print walks the whole default hierarchy from
                    // its root.
                    Print(source.GetNode(source.DefaultHierarchy, new HierarchyPath()));
                    return 0;
                case "do":
                    source = Load(a[0], a[1], false);
                    // Everything after driver and address is a list of calls separated by "--",
                    // each written as path, syntax index, then arguments. For example, "Out 0 true
                    // -- Meas 0" gives {Out, 0, true} and {Meas, 0}.
                    foreach (var call in Split(a.Skip(2)))
                    {
                        // A resource that is not an IBehavior makes this cast throw
                        // InvalidCastException.
                        var behavior = (IBehavior)source.FindResource<IBehavior>(source.DefaultHierarchy, new HierarchyPath(call[0])).Resource;
                        // A call with only a path throws IndexOutOfRangeException. A non-numeric
                        // index throws FormatException. The arguments stay strings, and converting
                        // them is left to the behavior.
                        var result = behavior.Invoke(int.Parse(call[1]), call.Skip(2).ToArray());
                        Console.WriteLine("{0} {1}: {2}", call[0], call[1], string.Join(", ", result));
                    }
                    return 0;
                case "code":
                    Code(a);
                    return 0;
                case "migrate":
                    source = Load(a[0], a[1], false);
                    var model = new SequenceModel();
                    // The cast gives the conditional operator a single type, because GetStep and
                    // SetStep do not convert to each other. Any word other than "get" takes the
                    // set branch, which also needs a[4].
                    model.Steps.Add(a[2] == "get"
                        ? (SequenceStep)new GetStep { InstrumentName = source.Name, PathText = a[3], Output = new VariableReference("result") }
                        : new SetStep { InstrumentName = source.Name, PathText = a[3], Input = new Input { Value = new DataValue(a[4]) } });
                    Console.WriteLine("changed: {0}", ((IIviSource)source).UpdateOldSequence(model));
                    // The first step is read again after the update, so whatever stands there then
                    // is printed. Syntax, inputs and outputs are added only when it is a DoStep.
                    var step = (ResourceStep)model.Steps[0];
                    var doStep = step as DoStep;
                    Console.WriteLine("{0} {1}{2}", step.GetType().Name, step.PathText, doStep == null ? "" : string.Format(
                        " syntax {0} inputs [{1}] outputs [{2}]", doStep.SyntaxIndex, string.Join(", ", doStep.Inputs), string.Join(", ", doStep.Outputs)));
                    return 0;
                case "idn":
                    var info = IviSourceManager.Instance.GetInstrumentInfo(a[0]);
                    // A null answer prints a message, yet the exit code stays 0.
                    Console.WriteLine(info == null ? "nothing answered at " + a[0] : info.Manufacturer + ", " + info.Model);
                    return 0;
                case "analyze":
                    model = new SequenceModel();
                    // The model gets only a connect step for the loaded driver, so the analysis
                    // sees just that instrument.
                    model.Steps.Add(Connect(Load(a[0], a[1], false), a[1]));
                    IList<string> assemblies;
                    // a[2] is a file path whose text is analyzed. The optional a[3] is passed on,
                    // or null when it is absent.
                    var namespaces = IviComTypeBasedAnalyzer.Analyze(model, File.ReadAllText(a[2]), a.Length > 3 ? a[3] : null, out assemblies);
                    Console.WriteLine("namespaces: {0}", namespaces == null ? "none" : string.Join(", ", namespaces));
                    Console.WriteLine("assemblies: {0}", namespaces == null ? "none needed" : string.Join(", ", assemblies));
                    // The same file is given here by path, not by its text.
                    var created = IviComTypeBasedAnalyzer.GetInstrumentAssemblysFromFile(a[2]);
                    Console.WriteLine("created: {0}", created == null ? "none" : string.Join(", ", created.Select(x => x.Location)));
                    return 0;
            }
            // Reached only for an empty or unknown command. Exit code 2 sets this apart from the 0
            // of every handled command.
            Console.Error.WriteLine("commands: drivers | tree | do | code | migrate | idn | analyze (see README.md)");
            return 2;
        }

        /// <summary>
        /// The driver name selects the command set's Guid through CommandSet, so an uninstalled
        /// name throws there before anything loads. The source is connected before it is added to
        /// ConfigurationManager, and every command that loads a driver goes through here.
        /// </summary>
        private static ISource Load(string driver, string address, bool simulate)
        {
            var source = IviSourceManager.Instance.LoadCommandSet(driver, address, CommandSet(driver).Guid, 5000, simulate ? RHFlags.Simulating : RHFlags.None);
            source.Connect();
            ConfigurationManager.AddSource(source);
            return source;
        }

        /// <summary>
        /// Looks up the command set by source.Name, so this only works when the source's name
        /// equals an installed command set's name.
        /// </summary>
        private static ConnectStep Connect(ISource source, string address)
        {
            return new ConnectStep { InstrumentName = source.Name, SourceManagerName = "IVI-COM", CommandSetId = CommandSet(source.Name).Guid, Address = address };
        }

        private static ICommandSet CommandSet(string driver)
        {
            // First throws InvalidOperationException when no name matches exactly, with case
            // counted.
            return IviSourceManager.Instance.GetInstalledCommandSets(false).First(c => c.Name == driver);
        }

        /// <summary>
        /// Runs lazily as the caller enumerates. The appended "--" flushes the last group, and
        /// empty groups from leading, doubled or trailing separators are skipped. For example, {A,
        /// 0, --, --, B} yields {A, 0} and {B}.
        /// </summary>
        private static IEnumerable<string[]> Split(IEnumerable<string> args)
        {
            var call = new List<string>();
            foreach (string arg in args.Concat(new[] { "--" }))
            {
                if (arg != "--")
                    call.Add(arg);
                else if (call.Count > 0)
                {
                    yield return call.ToArray();
                    // ToArray has already copied the group, so clearing the list leaves the
                    // yielded array intact.
                    call.Clear();
                }
            }
        }

        /// <summary>
        /// Prints depth-first, each node before its children. A behavior whose first syntax is a
        /// parameterless "Get" is invoked, so printing the tree also reads live values.
        /// </summary>
        private static void Print(IHierarchyNode node)
        {
            var resource = node.Resource;
            Console.WriteLine("/" + node.Path.Text);
            if (resource != null)
            {
                var behavior = resource as IBehavior;
                // A resource that is not a behavior gets an empty array, so it lists no syntaxes.
                foreach (var syntax in behavior == null ? new IBehaviorDescription[0] : behavior.Syntaxes)
                {
                    Console.WriteLine("  {0}({1}) -> ({2})", syntax.Name,
                        string.Join(", ", syntax.Parameters.Select(p => p.Name + " " + Types(p.DataTypes))),
                        string.Join(", ", syntax.ReturnValues.Select(r => r.Name + " " + Types(r.DataTypes))));
                }
                if (behavior != null && behavior.Syntaxes[0].Name == "Get" && behavior.Syntaxes[0].Parameters.Count == 0)
                    Console.WriteLine("  value: " + behavior.Invoke(0)[0]);
                if (resource.Synopsis != null)
                    Console.WriteLine("  synopsis: " + resource.Synopsis);
                foreach (var link in resource.HelpLinkValues)
                    Console.WriteLine("  help: " + link.Uri);
            }
            foreach (var child in node.Children)
                Print(child);
        }

        private static string Types(IEnumerable<DataType> types)
        {
            // Alternatives are joined by "|". A null type shows as "?" and an enum shows its names
            // in braces, so an enum with On and Off plus a null gives "{On,Off}|?".
            return string.Join("|", types.Select(t => t == null ? "?" : t is EnumType
                ? "{" + string.Join(",", ((EnumType)t).NamedValues.Select(v => v.Name)) + "}" : t.ToString()));
        }

        /// <summary>
        /// Arguments: a[0] language, a[1] driver, a[2] address, a[3] path, a[4] syntax index, then
        /// input values. The output comes in three passes: first all declarations, then each step's
        /// misc, main and post-invoke statements, then all finalizers. Null lists count as empty,
        /// and null statements are dropped when printing.
        /// </summary>
        private static void Code(string[] a)
        {
            var language = KnownLanguages.GetLanguage(a[0]);
            var source = Load(a[1], a[2], false);
            var doStep = new DoStep { InstrumentName = source.Name, HierarchyName = source.DefaultHierarchy, PathText = a[3], SyntaxIndex = int.Parse(a[4]) };
            foreach (string value in a.Skip(5))
                doStep.Inputs.Add(new Input { Value = new DataValue(value) });
            var node = source.GetNode(new HierarchyPath(a[3]));
            // Adds one null output per return value, so the output count matches the syntax, but
            // no sequence variable receives any of them.
            foreach (var returnValue in ((IBehavior)node.Resource).Syntaxes[doStep.SyntaxIndex].ReturnValues)
                doStep.Outputs.Add(null);
            var steps = new SequenceStep[] { Connect(source, a[2]), doStep };
            // Generators come from this assembly's types whose attribute names this language and
            // the IVI drivers API. Each type needs a parameterless constructor. Two generators for
            // one step type make ToDictionary throw, and a step type with none makes the lookups
            // below throw KeyNotFoundException.
            var generators = typeof(IviSourceManager).Assembly.GetTypes()
                .Select(t => new { Type = t, Description = (CodeGeneratorDescriptionAttribute)Attribute.GetCustomAttribute(t, typeof(CodeGeneratorDescriptionAttribute)) })
                .Where(g => g.Description != null && g.Description.Language == language.Name && g.Description.API == IviCodeSettings.IviDriversApi)
                .Select(g => (IStepCodeGenerator)Activator.CreateInstance(g.Type))
                .ToDictionary(g => g.StepType);
            // The same context object is passed to every generator call in all three passes.
            var context = new CodeGenerationContext(language);
            var lines = new List<ICodeStatement>();
            foreach (var step in steps)
                lines.AddRange(generators[step.GetType()].GetDeclareStatements(step, context) ?? new ICodeStatement[0]);
            foreach (var step in steps)
            {
                var generator = generators[step.GetType()];
                lines.AddRange(generator.GenerateMiscStatement(step, context) ?? new ICodeStatement[0]);
                lines.Add(generator.GetStatement(step, context));
                lines.AddRange(generator.GeneratePostInvokeStatement(step, context) ?? new ICodeStatement[0]);
            }
            foreach (var step in steps)
                lines.AddRange(generators[step.GetType()].GetFinalizeStatements(step, context) ?? new ICodeStatement[0]);
            foreach (var line in lines.Where(l => l != null))
                Console.WriteLine(line.GenerateCode());
        }
    }
}

// Stand-in for the host application's framework: code generation settings, context, statements
// rendered through System.CodeDom, and the step generator base classes.
namespace Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration
{
    using System;
    using System.CodeDom;
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Keysight.CommandExpert.DataModel.Sequence;

    public class ProgrammingLanguage
    {
        public static readonly ProgrammingLanguage CSharp = new ProgrammingLanguage("CSharp");

        public static readonly ProgrammingLanguage VisualBasic = new ProgrammingLanguage("VisualBasic");

        private ProgrammingLanguage(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public static explicit operator ProgrammingLanguage(string name)
        {
            return new ProgrammingLanguage(name);
        }

        public static bool operator ==(ProgrammingLanguage a, ProgrammingLanguage b)
        {
            return Equals(a, b);
        }

        public static bool operator !=(ProgrammingLanguage a, ProgrammingLanguage b)
        {
            return !Equals(a, b);
        }

        public override bool Equals(object obj)
        {
            var other = obj as ProgrammingLanguage;
            return other != null && other.Name == Name;
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public static class KnownLanguages
    {
        public static ProgrammingLanguage GetLanguage(string name)
        {
            var language = new[] { ProgrammingLanguage.CSharp, ProgrammingLanguage.VisualBasic }.FirstOrDefault(l => l.Name == name);
            if (language == null)
                throw new ArgumentException("Unknown language: " + name);
            return language;
        }
    }

    public class DriverAPI
    {
        public DriverAPI(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public static implicit operator DriverAPI(string name)
        {
            return new DriverAPI(name);
        }
    }

    public abstract class BaseKnownDrivers
    {
    }

    public class CodeGenerationSetting
    {
        public CodeGenerationSetting(ProgrammingLanguage language, DriverAPI api, bool isSupported)
        {
            Language = language;
            Api = api;
        }

        public ProgrammingLanguage Language { get; private set; }

        public DriverAPI Api { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class CodeGeneratorDescriptionAttribute : Attribute
    {
        public string Language { get; set; }

        public string API { get; set; }

        public string Source { get; set; }
    }

    public interface ICodeStatement
    {
        string GenerateCode();
    }

    public class CodeDomCodeStatement : ICodeStatement
    {
        public CodeDomCodeStatement(CodeStatement statement, ProgrammingLanguage language)
        {
            Statement = statement;
            Language = language;
        }

        public CodeStatement Statement { get; private set; }

        public ProgrammingLanguage Language { get; private set; }

        /// <summary>The statement in its language, by System.CodeDom's provider; empty for none.</summary>
        public string GenerateCode()
        {
            if (Statement == null)
                return "";
            var writer = new StringWriter();
            using (var provider = CodeDomProvider.CreateProvider(Language.Name))
                provider.GenerateCodeFromStatement(Statement, writer, new CodeGeneratorOptions());
            return writer.ToString().TrimEnd();
        }
    }

    /// <summary>The names that the generated code uses, each unique.</summary>
    public class CodeGenerationContext
    {
        private readonly Dictionary<string, string> _names = new Dictionary<string, string>();

        private readonly HashSet<string> _used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public CodeGenerationContext(ProgrammingLanguage language)
        {
            Language = language;
            InstrumentAddressReplacementDic = new Dictionary<string, string>();
            InstrumentOptionReplacementDic = new Dictionary<string, string>();
        }

        public ProgrammingLanguage Language { get; private set; }

        /// <summary>Instrument name to the variable that holds its address in the generated code.</summary>
        public IDictionary<string, string> InstrumentAddressReplacementDic { get; private set; }

        /// <summary>Instrument name to the variable that holds its options in the generated code.</summary>
        public IDictionary<string, string> InstrumentOptionReplacementDic { get; private set; }

        public string GetConfigName(string instrumentName)
        {
            return Name("config:" + instrumentName, instrumentName);
        }

        public string GetParameterName(string variableId)
        {
            return Name("parameter:" + variableId, variableId);
        }

        /// <summary>A local variable of a step; the same for the same step (or its clone) and name.</summary>
        public string GetVariableName(string name, SequenceStep step, Type type = null)
        {
            return Name("variable:" + step.Id + ":" + name, name);
        }

        /// <summary>The variable of a step's out parameter, as the declaration and the call both name it.</summary>
        public string GetLastOutParameterName(string parameterName, SequenceStep step)
        {
            return GetVariableName(parameterName, step);
        }

        private string Name(string key, string wanted)
        {
            string name;
            if (!_names.TryGetValue(key, out name))
            {
                var text = new StringBuilder();
                foreach (char c in wanted ?? "")
                    text.Append(char.IsLetterOrDigit(c) ? c : '_');
                if (text.Length == 0 || char.IsDigit(text[0]))
                    text.Insert(0, '_');
                name = text.ToString();
                for (int i = 2; _used.Contains(name); i++)
                    name = text.ToString() + i;
                _used.Add(name);
                _names[key] = name;
            }
            return name;
        }
    }
}

namespace Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration.StepGenerator
{
    using System;
    using System.Collections.Generic;
    using Keysight.CommandExpert.DataModel.Sequence;

    /// <summary>What the host asks of a step generator.</summary>
    public interface IStepCodeGenerator
    {
        Type StepType { get; }

        IList<ICodeStatement> GetDeclareStatements(SequenceStep step, CodeGenerationContext context);

        ICodeStatement GetStatement(SequenceStep step, CodeGenerationContext context);

        IList<ICodeStatement> GenerateMiscStatement(SequenceStep step, CodeGenerationContext context);

        IList<ICodeStatement> GeneratePostInvokeStatement(SequenceStep step, CodeGenerationContext context);

        IList<ICodeStatement> GetFinalizeStatements(SequenceStep step, CodeGenerationContext context);
    }

    public abstract class StepCodeGenerator<TStep> : IStepCodeGenerator where TStep : SequenceStep
    {
        public Type StepType
        {
            get { return typeof(TStep); }
        }

        public IList<ICodeStatement> GetDeclareStatements(SequenceStep step, CodeGenerationContext context)
        {
            return GenerateDeclareStatement((TStep)step, context);
        }

        public ICodeStatement GetStatement(SequenceStep step, CodeGenerationContext context)
        {
            return GenerateStatement((TStep)step, context);
        }

        public IList<ICodeStatement> GetFinalizeStatements(SequenceStep step, CodeGenerationContext context)
        {
            return GenerateFinalizeStatement((TStep)step, context);
        }

        public abstract IList<ICodeStatement> GenerateMiscStatement(SequenceStep step, CodeGenerationContext context);

        public abstract IList<ICodeStatement> GeneratePostInvokeStatement(SequenceStep step, CodeGenerationContext context);

        protected abstract ICodeStatement GenerateStatement(TStep step, CodeGenerationContext context);

        protected abstract IList<ICodeStatement> GenerateDeclareStatement(TStep step, CodeGenerationContext context);

        protected abstract IList<ICodeStatement> GenerateFinalizeStatement(TStep step, CodeGenerationContext context);

        /// <summary>The node of the step's path in the source loaded for the step's instrument.</summary>
        protected static IHierarchyNode GetNode(ResourceStep step)
        {
            var source = ConfigurationManager.GetSource(step.InstrumentName);
            return source == null ? null
                : source.GetNode(step.HierarchyName ?? source.DefaultHierarchy, new HierarchyPath(step.PathText));
        }
    }

    public abstract class ConnectStepCodeGenerator : StepCodeGenerator<ConnectStep>
    {
    }

    public abstract class DoStepCodeGenerator : StepCodeGenerator<DoStep>
    {
        protected IBehavior mBehavior;

        protected IBehavior GetBehavior(DoStep step)
        {
            var node = GetNode(step);
            return node == null ? null : node.Resource as IBehavior;
        }
    }

    public abstract class GetStepCodeGenerator : StepCodeGenerator<GetStep>
    {
        protected IEntity mEntity;

        protected IEntity GetEntity(GetStep step)
        {
            var node = GetNode(step);
            return node == null ? null : node.Resource as IEntity;
        }
    }

    public abstract class SetStepCodeGenerator : StepCodeGenerator<SetStep>
    {
        protected IEntity mEntity;

        protected IEntity GetEntity(SetStep step)
        {
            var node = GetNode(step);
            return node == null ? null : node.Resource as IEntity;
        }
    }
}

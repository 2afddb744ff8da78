// Stand-in for the host application's framework: behaviors (methods), entities (properties) and
// their descriptions, which call the driver through reflection.
namespace Keysight.CommandExpert.InstrumentAbstraction
{
    using System;
    using System.CodeDom;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using Keysight.CommandExpert.DataModel;
    using Keysight.CommandExpert.DataModel.Sequence;
    using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration;

    public interface IBehavior : IResource
    {
        IList<IBehaviorDescription> Syntaxes { get; }

        object[] Invoke(int syntax, params object[] parameters);
    }

    public interface IEntity : IResource
    {
        object Get();

        void Set(object value);
    }

    public interface IBehaviorDescription
    {
        string Name { get; }

        string Synopsis { get; }

        IList<IParameterDescription> Parameters { get; }

        IList<ReturnDescription> ReturnValues { get; }
    }

    public interface IParameterDescription
    {
        string Name { get; }

        IList<DataType> DataTypes { get; }

        string Synopsis { get; }
    }

    public class BehaviorDescription : IBehaviorDescription
    {
        public BehaviorDescription(IEnumerable<IParameterDescription> parameters, IEnumerable<ReturnDescription> returnValues,
            string name, string synopsis)
        {
            Parameters = parameters.ToList();
            ReturnValues = returnValues.ToList();
            Name = name;
            Synopsis = synopsis;
        }

        public string Name { get; private set; }

        public string Synopsis { get; private set; }

        public IList<IParameterDescription> Parameters { get; private set; }

        public IList<ReturnDescription> ReturnValues { get; private set; }
    }

    public class ParameterDescription : IParameterDescription
    {
        public ParameterDescription(string name, IEnumerable<DataType> dataTypes, bool isOptional, bool isArray,
            string synopsis, bool isHidden, object defaultValue)
        {
            Name = name;
            DataTypes = dataTypes.ToList();
            Synopsis = synopsis;
        }

        public string Name { get; private set; }

        public IList<DataType> DataTypes { get; private set; }

        public string Synopsis { get; private set; }
    }

    public class ReturnDescription
    {
        public ReturnDescription(string name, IEnumerable<DataType> dataTypes, bool isArray, string synopsis)
        {
            Name = name;
            DataTypes = dataTypes.ToList();
            Synopsis = synopsis;
        }

        public string Name { get; private set; }

        public IList<DataType> DataTypes { get; private set; }

        public string Synopsis { get; private set; }
    }

    /// <summary>Calls a method of the target, or of what GetObject gives.</summary>
    public class Behavior : Resource, IBehavior
    {
        private readonly List<IBehaviorDescription> _syntaxes = new List<IBehaviorDescription>();

        public Behavior(MethodInfo method, object target, XmlDocumentationProvider provider = null)
            : base(method.Name)
        {
            Method = method;
            Target = target;
            if (provider != null)
                Synopsis = provider.GetSummary(method);
            var parameters = method.GetParameters();
            OutParams = Enumerable.Range(0, parameters.Length).Where(i => parameters[i].IsOut).ToArray();
            var returns = OutParams.Select(i => new ReturnDescription(parameters[i].Name, Types(parameters[i].ParameterType), false, null)).ToList();
            if (method.ReturnType != typeof(void))
                returns.Add(new ReturnDescription("retval", Types(method.ReturnType), false, null));
            _syntaxes.Add(new BehaviorDescription(
                parameters.Where(p => !p.IsOut).Select(p => (IParameterDescription)new ParameterDescription(
                    p.Name, Types(p.ParameterType), p.IsOptional, false, null, false, null)),
                returns, method.Name, Synopsis));
        }

        public MethodInfo Method { get; private set; }

        public object Target { get; private set; }

        /// <summary>Gives the object that a call goes to; the target when not set.</summary>
        public Func<object> GetObject { get; set; }

        /// <summary>The indices of the out parameters among the method's parameters.</summary>
        public int[] OutParams { get; private set; }

        public IList<IBehaviorDescription> Syntaxes
        {
            get { return _syntaxes; }
        }

        public Type GetReturnType()
        {
            return Method.ReturnType;
        }

        /// <summary>Gives the out values, then the return value.</summary>
        public object[] Invoke(int syntax, params object[] parameters)
        {
            if (syntax < 0 || syntax >= _syntaxes.Count)
                throw new ArgumentOutOfRangeException("syntax");
            var infos = Method.GetParameters();
            var args = new object[infos.Length];
            int next = 0;
            for (int i = 0; i < infos.Length; i++)
            {
                if (!infos[i].IsOut)
                    args[i] = next < parameters.Length ? Values.Convert(parameters[next++], infos[i].ParameterType) : null;
            }
            object result = Method.Invoke(GetObject != null ? GetObject() : Target, args);
            var values = OutParams.Select(i => args[i]).ToList();
            if (Method.ReturnType != typeof(void))
                values.Add(result);
            return values.ToArray();
        }

        public CodeExpression[] GenerateParamExpressions(DoStep action, CodeGenerationContext context)
        {
            var infos = Method.GetParameters();
            var expressions = new CodeExpression[infos.Length];
            int input = 0, output = 0;
            for (int i = 0; i < infos.Length; i++)
            {
                if (infos[i].IsOut)
                {
                    expressions[i] = new CodeDirectionExpression(FieldDirection.Out,
                        new CodeVariableReferenceExpression(OutVariableName(action, output++, infos[i], context)));
                }
                else
                {
                    expressions[i] = Values.Expression(infos[i].ParameterType,
                        input < action.Inputs.Count ? action.Inputs[input] : null, context);
                    input++;
                }
            }
            return expressions;
        }

        /// <summary>Declares the out variables that no sequence variable receives.</summary>
        public IEnumerable<CodeStatement> GenerateOutVariableStatements(DoStep action, CodeGenerationContext context)
        {
            var infos = Method.GetParameters();
            for (int index = 0; index < OutParams.Length; index++)
            {
                if (index < action.Outputs.Count && action.Outputs[index] is VariableReference)
                    continue;
                var info = infos[OutParams[index]];
                yield return new CodeVariableDeclarationStatement(info.ParameterType.GetElementType(),
                    OutVariableName(action, index, info, context));
            }
        }

        private static string OutVariableName(DoStep action, int index, ParameterInfo info, CodeGenerationContext context)
        {
            var variable = index < action.Outputs.Count ? action.Outputs[index] as VariableReference : null;
            return variable != null
                ? context.GetParameterName(variable.VariableId)
                : context.GetLastOutParameterName(info.Name, action);
        }

        private static IEnumerable<DataType> Types(Type type)
        {
            return new[] { DataType.GetDataType(type) };
        }
    }

    internal static class Values
    {
        /// <summary>Converts a value to a parameter type; an enum value may be given by its name.</summary>
        public static object Convert(object value, Type type)
        {
            if (type.IsByRef)
                type = type.GetElementType();
            if (value == null || type.IsInstanceOfType(value))
                return value;
            if (type.IsEnum)
                return value is string ? Enum.Parse(type, (string)value, true) : Enum.ToObject(type, value);
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        public static CodeExpression Expression(Type type, IInput input, CodeGenerationContext context)
        {
            var variable = input as VariableReference;
            if (variable != null)
                return new CodeVariableReferenceExpression(context.GetParameterName(variable.VariableId));
            if (input == null || input.Value == null || input.Value.Value == null)
                return new CodePrimitiveExpression(null);
            object value = Convert(input.Value.Value, type);
            if (value is Enum)
                return new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(value.GetType()), value.ToString());
            return new CodePrimitiveExpression(value);
        }
    }
}

namespace Keysight.CommandExpert.DataModel.Sequence
{
    using System;
    using System.CodeDom;
    using System.Collections.Generic;
    using System.Reflection;
    using Keysight.CommandExpert.InstrumentAbstraction;
    using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration;

    /// <summary>Gets and sets a property of the target, or of what GetObject gives.</summary>
    public class Entity : Resource, IEntity
    {
        public Entity(PropertyInfo property, object target, XmlDocumentationProvider provider)
            : base(property.Name)
        {
            PropertyInfo = property;
            Target = target;
            if (provider != null)
                Synopsis = provider.GetSummary(property);
        }

        public PropertyInfo PropertyInfo { get; private set; }

        public object Target { get; private set; }

        public Func<object> GetObject { get; set; }

        public bool WriteAccess
        {
            get { return PropertyInfo.CanWrite; }
        }

        public IList<DataType> Overloads
        {
            get { return new List<DataType> { DataType.GetDataType(PropertyInfo.PropertyType) }; }
        }

        public IList<DataType> SemanticType
        {
            get { return Overloads; }
        }

        public object Get()
        {
            return PropertyInfo.GetValue(GetObject != null ? GetObject() : Target, null);
        }

        public void Set(object value)
        {
            PropertyInfo.SetValue(GetObject != null ? GetObject() : Target, Values.Convert(value, PropertyInfo.PropertyType), null);
        }

        public CodeExpression GenerateValueExpression(IInput input, CodeGenerationContext context)
        {
            return Values.Expression(PropertyInfo.PropertyType, input, context);
        }
    }
}

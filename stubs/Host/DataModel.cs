// Stand-in for the host application's framework: data types, values and sequence steps.
namespace Keysight.CommandExpert.DataModel
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public enum BaseType
    {
        Text,
        Integer,
        Real,
        Boolean,
        Enum
    }

    public abstract class DataType
    {
        protected DataType(BaseType baseType)
        {
            BaseType = baseType;
        }

        public BaseType BaseType { get; private set; }

        public virtual bool Equals(DataType other)
        {
            return other != null && other.GetType() == GetType() && other.BaseType == BaseType;
        }

        /// <summary>
        /// The data type of a .NET type (a by-ref type by its element type), or null where the host
        /// has none.
        /// </summary>
        public static DataType GetDataType(Type type)
        {
            if (type.IsByRef)
                type = type.GetElementType();
            if (type.IsEnum)
                return new EnumType(BaseType.Enum, type.Name,
                    Enum.GetNames(type).Select(n => new NamedValue(n, Enum.Parse(type, n))));
            if (type == typeof(string))
                return new ScalarType(BaseType.Text);
            if (type == typeof(bool))
                return new ScalarType(BaseType.Boolean);
            if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
                return new ScalarType(BaseType.Real);
            if (type.IsPrimitive && type != typeof(char) && type != typeof(IntPtr) && type != typeof(UIntPtr))
                return new ScalarType(BaseType.Integer);
            return null;
        }
    }

    public class ScalarType : DataType
    {
        public ScalarType(BaseType baseType) : base(baseType)
        {
        }

        public override string ToString()
        {
            return BaseType.ToString();
        }
    }

    public class EnumType : DataType
    {
        private readonly List<NamedValue> _values;

        public EnumType(BaseType baseType, string name, IEnumerable<NamedValue> values) : base(baseType)
        {
            Name = name;
            _values = values == null ? new List<NamedValue>() : values.ToList();
        }

        public string Name { get; private set; }

        public virtual IEnumerable<NamedValue> NamedValues
        {
            get { return _values; }
        }

        public override bool Equals(DataType other)
        {
            var e = other as EnumType;
            return e != null && e.Name == Name && e.NamedValues.Select(v => v.Name).SequenceEqual(NamedValues.Select(v => v.Name));
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class NamedValue
    {
        public NamedValue(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }
    }

    public class DataValue
    {
        public DataValue(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }

        public override string ToString()
        {
            return Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

namespace Keysight.CommandExpert.DataModel.Sequence
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public interface IInput
    {
        DataValue Value { get; }
    }

    public interface IOutput
    {
    }

    public class Input : IInput
    {
        public DataValue Value { get; set; }

        public override string ToString()
        {
            return Value == null ? "null" : Value.ToString();
        }
    }

    /// <summary>A sequence variable, used as an input or as an output.</summary>
    public class VariableReference : IInput, IOutput
    {
        public VariableReference(string variableId)
        {
            VariableId = variableId;
        }

        public string VariableId { get; private set; }

        public DataValue Value { get; set; }

        public override string ToString()
        {
            return "$" + VariableId;
        }
    }

    public abstract class SequenceStep
    {
        protected SequenceStep()
        {
            Id = Guid.NewGuid();
        }

        /// <summary>Kept by Clone, so a clone is the same step to code generation.</summary>
        public Guid Id { get; private set; }
    }

    public abstract class SourceStep : SequenceStep
    {
        public string InstrumentName { get; set; }
    }

    public class ConnectStep : SourceStep
    {
        public string SourceManagerName { get; set; }

        public string CommandSetId { get; set; }

        public string Address { get; set; }
    }

    public abstract class ResourceStep : SourceStep
    {
        public string HierarchyName { get; set; }

        public string PathText { get; set; }
    }

    public class DoStep : ResourceStep
    {
        public DoStep()
        {
            Inputs = new List<IInput>();
            Outputs = new List<IOutput>();
        }

        public int SyntaxIndex { get; set; }

        public IList<IInput> Inputs { get; private set; }

        public IList<IOutput> Outputs { get; private set; }

        public object Clone()
        {
            var clone = (DoStep)MemberwiseClone();
            clone.Inputs = new List<IInput>(Inputs);
            clone.Outputs = new List<IOutput>(Outputs);
            return clone;
        }
    }

    public class GetStep : ResourceStep
    {
        public IOutput Output { get; set; }
    }

    public class SetStep : ResourceStep
    {
        public IInput Input { get; set; }
    }

    public class SequenceModel
    {
        public SequenceModel()
        {
            Steps = new List<SequenceStep>();
        }

        public IList<SequenceStep> Steps { get; private set; }

        public ConnectStep[] GetConnectSteps()
        {
            return Steps.OfType<ConnectStep>().ToArray();
        }
    }
}

/*
 * Supplies enumeration choices whose names are read at run time, through reflection, from an
 * object that the owning source resolves. SetInfo must be called first to store the count and name
 * properties, the property path and the parent; until a parent is set, NamedValues yields an empty
 * list. Equality is by reference only.
 */
namespace Keysight.CommandExpert.Sources.IviCom
{
    using System.Collections.Generic;
    using System.Reflection;

    using Keysight.CommandExpert.DataModel;

    /// <summary clg-ignoreforupgrade="true">
    ///   Represents an IVI-COM repeated enumeration type
    /// </summary>
    internal class IviRepeatEnumType : EnumType
    {
        internal IviRepeatEnumType()
            : base(BaseType.Enum, "IviReapeatEnum", null)
        {
        }

        internal void SetInfo(
            PropertyInfo countProp,
            PropertyInfo namesProp,
            IEnumerable<PropertyInfo> props,
            IviSource parent)
        {
            _countProp = countProp;
            _namesProp = namesProp;
            _props = props;
            _parent = parent;
        }

        public override IEnumerable<NamedValue> NamedValues
        {
            get
            {
                if (_parent == null)
                {
                    return new List<NamedValue>();
                }

                var retVal = new List<NamedValue>();

                try
                {
                    // Passes the stored property path and the always-empty parameter list to the
                    // parent to get the object whose count and names are read.
                    var obj = _parent.GetObject(_props, _repeatParams);

                    var count = (int)_countProp.GetValue(obj, null);
                    // Indexes run from 1 to count inclusive: a count of 3 reads names at 1, 2 and
                    // 3, each used as both name and value.
                    for (int i = 1; i <= count; i++)
                    {
                        string name = (string)_namesProp.GetValue(obj, new object[] { i });
                        retVal.Add(new NamedValue(name, name));
                    }
                }
                catch
                {
                }

                // If reading fails partway, names added before the failure are still returned.
                return retVal;
            }
        }

        public override bool Equals(DataType other)
        {
            return ReferenceEquals(this, other);
        }

        public override bool Equals(object obj)
        {
            return ReferenceEquals(this, obj);
        }

        /// <summary>
        /// The per-instance private object keeps hashing consistent with reference equality.
        /// </summary>
        public override int GetHashCode()
        {
            return _hash.GetHashCode();
        }

        private PropertyInfo _countProp;

        private PropertyInfo _namesProp;

        private IEnumerable<PropertyInfo> _props;

        private IviSource _parent;

        private object _hash = new object();

        // Note, currently not really used.
        private List<object> _repeatParams = new List<object>();
    }
}

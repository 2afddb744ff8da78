// Stand-in for an IVI-COM instrument driver: a simulated DC power supply with three outputs (the
// device). What it gives back comes from what was set and from what Initialize was given.
namespace Simulated.DCPwr
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using Ivi.DCPwr.Interop;
    using Ivi.Driver.Interop;

    [ComVisible(true)]
    [Guid(SimDCPwr.ClassId)]
    [ProgId(SimDCPwr.ProgId)]
    public class SimDCPwr : IIviDriver, IIviDCPwr
    {
        public const string ClassId = "525932ab-6037-4836-a531-77461220e4b0";

        public const string ProgId = "SimDCPwr.SimDCPwr";

        private readonly Outputs _outputs = new Outputs("Output1", "Output2", "Output3");

        private readonly Dictionary<int, int> _registers = new Dictionary<int, int>();

        private OpenSession _session;

        public bool Initialized
        {
            get { return _session != null; }
        }

        public IIviDCPwrSession Session
        {
            get
            {
                if (_session == null)
                    throw new InvalidOperationException("The driver is not initialized.");
                return _session;
            }
        }

        public IIviDCPwrOutputs Outputs
        {
            get { return _outputs; }
        }

        [IndexerName("Register")]
        public int this[int address]
        {
            get
            {
                int value;
                _registers.TryGetValue(address, out value);
                return value;
            }
            set
            {
                _registers[address] = value;
            }
        }

        public void Initialize(string resourceName, bool idQuery, bool reset, string optionString)
        {
            // The idQuery and reset arguments are ignored here, unlike an IVI-COM driver, where
            // IdQuery true checks that the instrument is one the driver supports and Reset true
            // resets the instrument during Initialize.
            _session = new OpenSession { ResourceName = resourceName, OptionString = optionString };
        }

        public void Close()
        {
            _session = null;
        }

        public bool QueryOption(string name, out string value)
        {
            var option = Session.OptionString.Split(',').Select(o => o.Split(new[] { '=' }, 2))
                .FirstOrDefault(o => string.Equals(o[0].Trim(), name, StringComparison.OrdinalIgnoreCase));
            value = option == null ? null : option.Length > 1 ? option[1].Trim() : "";
            return option != null;
        }

        private class OpenSession : IIviDCPwrSession
        {
            public string ResourceName { get; set; }

            public string OptionString { get; set; }
        }
    }

    internal class Outputs : IIviDCPwrOutputs
    {
        private readonly List<KeyValuePair<string, Output>> _outputs;

        public Outputs(params string[] names)
        {
            _outputs = names.Select(n => new KeyValuePair<string, Output>(n, new Output())).ToList();
        }

        public int Count
        {
            get { return _outputs.Count; }
        }

        string IIviDCPwrOutputNames.this[int index]
        {
            get { return _outputs[index - 1].Key; }
        }

        IIviDCPwrOutput IIviDCPwrOutputs.this[string name]
        {
            get
            {
                foreach (var output in _outputs)
                {
                    if (string.Equals(output.Key, name, StringComparison.OrdinalIgnoreCase))
                        return output.Value;
                }
                throw new ArgumentException("Unknown output: " + name);
            }
        }
    }

    internal class Output : IIviDCPwrOutput
    {
        public double VoltageLevel { get; set; }

        public double CurrentLimit { get; set; }

        public IviDCPwrCurrentLimitBehaviorEnum CurrentLimitBehavior { get; set; }

        /// <summary>The simulated load draws the current limit.</summary>
        public double Measure(IviDCPwrMeasurementTypeEnum measurementType)
        {
            return measurementType == IviDCPwrMeasurementTypeEnum.IviDCPwrMeasurementVoltage ? VoltageLevel : CurrentLimit;
        }
    }
}

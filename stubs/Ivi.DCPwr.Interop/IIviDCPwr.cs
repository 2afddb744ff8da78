// Stand-in for an IVI class interface interop assembly: the interfaces of the simulated DC power
// supply (stubs/SimDCPwr), whose class interface carries a name of IviSource's list.
namespace Ivi.DCPwr.Interop
{
    using System.Runtime.CompilerServices;

    /// <summary>What an output measures.</summary>
    public enum IviDCPwrMeasurementTypeEnum
    {
        /// <summary>The output voltage.</summary>
        IviDCPwrMeasurementVoltage = 0,

        /// <summary>The output current.</summary>
        IviDCPwrMeasurementCurrent = 1
    }

    /// <summary>What an output does when its current reaches the limit.</summary>
    public enum IviDCPwrCurrentLimitBehaviorEnum
    {
        /// <summary>The output holds the current at the limit.</summary>
        IviDCPwrCurrentRegulate = 0,

        /// <summary>The output switches off.</summary>
        IviDCPwrCurrentTrip = 1
    }

    /// <summary>A DC power supply.</summary>
    public interface IIviDCPwr
    {
        /// <summary>The session that Initialize opened.</summary>
        IIviDCPwrSession Session { get; }

        /// <summary>The outputs of the supply.</summary>
        IIviDCPwrOutputs Outputs { get; }

        /// <summary>A register of the instrument, by its address.</summary>
        [IndexerName("Register")]
        int this[int address] { get; set; }

        /// <summary>Tells whether the option string named an option, and gives its value.</summary>
        bool QueryOption(string name, out string value);
    }

    /// <summary>The session that Initialize opened.</summary>
    public interface IIviDCPwrSession
    {
        /// <summary>The resource that Initialize was given.</summary>
        string ResourceName { get; }

        /// <summary>The option string that Initialize was given.</summary>
        string OptionString { get; }
    }

    /// <summary>The names of the outputs.</summary>
    public interface IIviDCPwrOutputNames
    {
        /// <summary>The name of the output at an index from 1.</summary>
        [IndexerName("Name")]
        string this[int index] { get; }
    }

    /// <summary>The outputs of the supply, a repeated capability.</summary>
    public interface IIviDCPwrOutputs : IIviDCPwrOutputNames
    {
        /// <summary>The number of outputs.</summary>
        int Count { get; }

        /// <summary>The output of that name.</summary>
        IIviDCPwrOutput this[string name] { get; }
    }

    /// <summary>An output of the supply.</summary>
    public interface IIviDCPwrOutput
    {
        /// <summary>The voltage that the output supplies, in volts.</summary>
        double VoltageLevel { get; set; }

        /// <summary>The current limit of the output, in amperes.</summary>
        double CurrentLimit { get; set; }

        /// <summary>What the output does at the current limit.</summary>
        IviDCPwrCurrentLimitBehaviorEnum CurrentLimitBehavior { get; set; }

        /// <summary>Measures the output.</summary>
        double Measure(IviDCPwrMeasurementTypeEnum measurementType);
    }
}

// Stand-in for the IVI Shared Components: the inherent interface of every IVI-COM driver.
namespace Ivi.Driver.Interop
{
    /// <summary>The inherent capabilities of an IVI-COM driver.</summary>
    public interface IIviDriver
    {
        /// <summary>True between Initialize and Close.</summary>
        bool Initialized { get; }

        /// <summary>Opens a session to the instrument at the resource, with the option string.</summary>
        void Initialize(string resourceName, bool idQuery, bool reset, string optionString);

        /// <summary>Closes the session.</summary>
        void Close();
    }
}

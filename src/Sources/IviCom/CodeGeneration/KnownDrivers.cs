/*
 * Registers the API names used for IVI-COM code generation. The static constructor fills a table
 * once, mapping "NoDriver" and the IVI-COM drivers name each to a DriverAPI built from the same
 * string.
 */
using System.Collections.Generic;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration;

namespace Keysight.CommandExpert.Sources.IviCom.CodeGeneration
{
    public class KnownDrivers : BaseKnownDrivers
    {
        /// <summary>
        /// The set-step generators give this constant as their API value.
        /// </summary>
        public const string IviDriversApi = "IVI-COM Drivers";

        private static readonly IDictionary<string, DriverAPI> mDrivers;

        static KnownDrivers()
        {
            mDrivers = new Dictionary<string, DriverAPI>
                       {       
                           { "NoDriver", "NoDriver" },
                           { IviDriversApi, IviDriversApi },
                       };
        }
    }
}

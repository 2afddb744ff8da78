/*
 * Passes an address string and its flags to IviSource.ParseAddress and returns that method's
 * address and options outputs unchanged.
 */
namespace Keysight.CommandExpert.Source.IviCom
{
    using Keysight.CommandExpert.InstrumentAbstraction;

    public static class IviHelper
    {
        public static void ParseAddress(string addr, RHFlags flags, out string address, out string options)
        {
            Sources.IviCom.IviSource.ParseAddress(addr, flags, out address, out options);
        }
    }
}

namespace Keysight.CommandExpert.Source.IviCom.Properties
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    ///   Strongly typed access to the strings of Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager(
                        "Keysight.CommandExpert.Source.IviCom.Properties.Resources", typeof(Resources).Assembly);
                }

                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        /// <summary>
        ///   Looks up the text shown for an instrument that answers but does not identify itself.
        /// </summary>
        internal static string UnIdentifiedInstrumentInfo
        {
            get { return ResourceManager.GetString("UnIdentifiedInstrumentInfo", Culture); }
        }
    }
}

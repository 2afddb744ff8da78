namespace Keysight.CommandExpert.Sources.IviCom
{
    using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration;

    /// <summary>
    /// Shared code generation settings; each pairs a language name with the IVI-COM driver API
    /// name.
    /// </summary>
    public static class IviCodeSettings
    {
        /// <summary>
        /// Every setting below is built with this API name, so changing it changes all of them.
        /// </summary>
        public const string IviDriversApi = "IVI-COM Drivers";

        /// <summary clg-ignoreforupgrade="true">
        ///   C Sharp code generation setting for IVI-COM drivers
        /// </summary>
        public static readonly CodeGenerationSetting IviCSharpSetting =
            new CodeGenerationSetting((ProgrammingLanguage)"CSharp", (DriverAPI)IviDriversApi, true);

        /// <summary clg-ignoreforupgrade="true">
        ///   Visual Basic code generation setting for IVI-COM drivers
        /// </summary>
        public static readonly CodeGenerationSetting IviVBSetting =
            new CodeGenerationSetting(
                (ProgrammingLanguage)"VisualBasic",
                (DriverAPI)IviDriversApi,
                true);

        /// <summary clg-ignoreforupgrade="true">
        ///   MATLAB code generation setting for IVI-COM drivers
        /// </summary>
        public static readonly CodeGenerationSetting IviMSetting =
            new CodeGenerationSetting(
                (ProgrammingLanguage)"MATLAB",
                (DriverAPI)IviDriversApi,
                true);
    }
}

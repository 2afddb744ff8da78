// Stand-in for the setup of the IVI Shared Components and of the simulated driver: writes the
// registry entries (under MONO_REGISTRY_PATH on Mono) and lays out the IVI root's folders.
namespace Simulated.DCPwr.Setup
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Xml.Linq;
    using Microsoft.Win32;

    public static class Installer
    {
        public const string ModuleName = "SimDCPwr";

        public const string VisaResource = "TCPIP0::localhost::inst0::INSTR";

        public const string UnidentifiedVisaResource = "GPIB0::5::INSTR";

        /// <summary>Installs the driver into the IVI root <paramref name="root"/>; gives the root, ending in a separator.</summary>
        public static string Install(string root)
        {
            root = Path.GetFullPath(root).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
            string here = Path.GetDirectoryName(new Uri(typeof(Installer).Assembly.CodeBase).LocalPath);
            string bin = Path.Combine(root, "Bin");
            string pia = Path.Combine(bin, "Primary Interop Assemblies");
            string driverDir = Path.Combine(root, "Drivers", ModuleName);
            string data = Path.Combine(root, "Data");
            foreach (string dir in new[] { pia, driverDir, data })
                Directory.CreateDirectory(dir);

            string driver = Path.Combine(bin, "SimDCPwr.dll");
            File.Copy(Path.Combine(here, "SimDCPwr.dll"), driver, true);
            foreach (string name in new[] { "Ivi.Driver.Interop", "Ivi.DCPwr.Interop", "Ivi.ConfigServer.Interop" })
            {
                File.Copy(Path.Combine(here, name + ".dll"), Path.Combine(pia, name + ".dll"), true);
                File.Copy(Path.Combine(here, name + ".xml"), Path.Combine(pia, name + ".xml"), true);
            }

            string help = Path.Combine(here, "help");
            var chmcmd = Process.Start(new ProcessStartInfo("chmcmd", "SimDCPwr.hhp")
            {
                WorkingDirectory = help,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            chmcmd.StandardOutput.ReadToEnd();
            chmcmd.StandardError.ReadToEnd();
            chmcmd.WaitForExit();
            File.Copy(Path.Combine(help, "SimDCPwr.chm"), Path.Combine(driverDir, "SimDCPwr.chm"), true);

            new XDocument(new XElement("IviConfigStore", new XElement("SoftwareModule",
                new XAttribute("Name", ModuleName),
                new XAttribute("ProgID", SimDCPwr.ProgId),
                new XAttribute("Description", "Simulated DC power supply with three outputs"),
                new XAttribute("SupportedInstrumentModels", "SIM-DCP3,SIM-DCP3A"))))
                .Save(Path.Combine(data, "IviConfigurationStore.xml"));
            File.WriteAllLines(Path.Combine(data, "SimulatedVisaInstruments.txt"), new[]
            {
                VisaResource + "\tSimulated Instruments\tSIM-DCP3",
                UnidentifiedVisaResource,
            });

            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\IVI", "IviStandardRootDir", root);
            string clsid = "{" + SimDCPwr.ClassId + "}";
            Registry.SetValue(@"HKEY_CLASSES_ROOT\" + SimDCPwr.ProgId + @"\CLSID", "", clsid);
            string server = @"HKEY_CLASSES_ROOT\CLSID\" + clsid + @"\InProcServer32";
            // Only CodeBase and Class are written under InProcServer32, unlike registration by
            // regasm, which also writes the default value mscoree.dll and the Assembly,
            // RuntimeVersion and ThreadingModel values.
            Registry.SetValue(server, "CodeBase", new Uri(driver).AbsoluteUri);
            Registry.SetValue(server, "Class", typeof(SimDCPwr).FullName);
            return root;
        }
    }
}

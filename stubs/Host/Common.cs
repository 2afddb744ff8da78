// Stand-in for the host application's framework: data folders, files, logging and notifications.
namespace Keysight.CommandExpert.Common
{
    using System;
    using System.Diagnostics;
    using System.IO;

    public static class Helper
    {
        /// <summary>A folder of the host's data for all users, created on request.</summary>
        public static string DataFileDirectoryAllUsers(string folder, bool create)
        {
            string path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "HostApplication", folder);
            if (create)
                Directory.CreateDirectory(path);
            return path;
        }
    }

    public static class LogExtensions
    {
        public static void LogDebug(this object source, string message)
        {
            Trace.WriteLine(source.GetType().Name + ": " + message, "Debug");
        }
    }
}

namespace Keysight.CommandExpert.Common.Services
{
    using System;
    using System.IO;

    public static class FileUtilities
    {
        public static void DeleteDirectory(string path)
        {
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }
    }

    public static class ServiceNotification
    {
        /// <summary>The host shows a popup; here the message goes to the error output.</summary>
        public static void NotifyPopupMessage(object owner, string message)
        {
            Console.Error.WriteLine(message);
        }
    }
}

using DRAVEVIO.Robotics.RobotStudio;
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;
using System.Configuration;
using System.Reflection;

namespace RobotStudio.API.Internal
{
    /// <summary>
    /// Class to be used by the RobotStudio application
    /// </summary>
    public static class ApiConfiguration
    {
        /// <summary>
        /// The trailing backslash makes this a folder path that is appended under both the per-user
        /// and the all-users application data roots.
        /// </summary>
        private const string _relativeLocation = @"DRAVEVIO Industrial IT\Robotics IT\RobotStudio\";

        private static string _productLocalAppData;
        private static string _productCommonAppData;
        private static string _bin32Directory;
        private static DateTime _buildDateUtc = DateTime.MinValue;

        /// <summary>
        /// Each path is resolved once when the type is first used; the folders are created only
        /// when the matching property is read.
        /// </summary>
        static ApiConfiguration()
        {
            _productLocalAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), _relativeLocation);
            _productCommonAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), _relativeLocation);
            _bin32Directory = AppDomain.CurrentDomain.BaseDirectory;
            // A 64-bit process looks for the 32-bit binaries first in the sibling Bin folder of an
            // installation, then in the build output layout.
            if (Environment.Is64BitProcess)
            {
                // Installed bin/bin64
                _bin32Directory = Path.GetFullPath(Path.Combine(_bin32Directory, "../Bin"));
                if (!Directory.Exists(_bin32Directory))
                {
                    // Build output bin64.exe - bin32:
                    _bin32Directory = Path.GetFullPath(Path.Combine(_bin32Directory, @"../../x86/Release"));
                }
            }
            // The build date comes from the PE header of the assembly that triggers this type
            // initializer, so it is fixed for the life of the process.
            _buildDateUtc = RetrieveLinkerTimestampUtc();
        }
        public static string MajorVersion { get { return "6.04"; } }
        /// <summary>
        /// Returns null when the application configuration has no BuildTag entry.
        /// </summary>
        public static string BuildTag { get { return ConfigurationManager.AppSettings["BuildTag"]; } }

        /// <summary>
        /// Temp dir is the Data directory during ToolControl execution
        /// </summary>
        public static string DataDirectory { get { return RobotStudioAPI.DataDirectory; } }
        public static string DRAVEVIOLibraryDirectory { get { return Path.Combine(DataDirectory, "DRAVEVIO Library"); } }
        public static String BinDirectory { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        public static String Bin32Directory { get { return _bin32Directory; } }

        /// <summary>
        /// The build time for the API file that is executed.
        /// </summary>
        public static DateTime BuildDateUtc { get { return _buildDateUtc; } }

        /// <summary>
        /// Validate a start folder for a manual save.
        /// Eg. at the PC several projects are stored in the same structure.
        /// With this the client RobotStudio can determine if a directory may contain a solution or not.
        /// </summary>
        public static Predicate<string> IsValidSolutionFolder { get; set; }

        /// <summary>
        /// This is the local data store for the current user.
        /// </summary>
        public static string LocalAppDataDirectory
        {
            get
            {
                // The folder is created on demand each time this is read and left as it is if it
                // already exists.
                EnsureDirectory(_productLocalAppData, false);
                return _productLocalAppData;
            }
        }

        /// <summary>
        /// This is the local data store for the all users.
        /// </summary>
        public static string CommonAppDataDirectory
        {
            get
            {
                // Passing true grants the local users group access when the folder is first
                // created, so every account can write to the shared folder.
                EnsureDirectory(_productCommonAppData, true);
                return _productCommonAppData;
            }
        }

        /// <summary>
        /// Returns silently when the folder already exists. Every failure, whether in creation or
        /// in setting access rules, is swallowed, so callers cannot assume the folder exists
        /// afterwards.
        /// </summary>
        public static void EnsureDirectory(string path, bool allowAllUserAccess)
        {
            try
            {
                if (Directory.Exists(path))
                    return;
                Directory.CreateDirectory(path);

                if (allowAllUserAccess)
                {
                    // We want insurance that the user has access to the folders ( from Vista).
                    DirectorySecurity ds = Directory.GetAccessControl(path);
                    // The rule is added only when this call created the folder; folders that
                    // already exist keep their current access rules. The users group is named by
                    // its well-known SID, whatever the Windows language, and the rule is inherited
                    // by the files and subfolders created in the folder.
                    ds.AddAccessRule(
                        new FileSystemAccessRule(
                        new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                        FileSystemRights.ReadData | FileSystemRights.WriteData |
                        FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes |
                        FileSystemRights.WriteExtendedAttributes | FileSystemRights.ExecuteFile |
                        FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.ReadAttributes |
                        FileSystemRights.WriteAttributes | FileSystemRights.Delete |
                        FileSystemRights.ReadPermissions,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow));
                    Directory.SetAccessControl(path, ds);
                }
            }
            catch
            {
            }
        }

        public static string FindLocalizedXslFile(string fileName)
        {
            return FindLocalizedFile(Path.Combine(DataDirectory, "XSL"), fileName);
        }

        /// <summary>
        /// The full culture name such as "de-DE" is tried first, then the bare language "de", then
        /// "en-US" and "en". If none is found, the unlocalized path is returned even when that file
        /// does not exist.
        /// </summary>
        public static string FindLocalizedFile(string baseDir, string fileName)
        {
            string lang = Options.Language;
            // The text before the first hyphen: "de-DE" becomes "de", and a name without a hyphen
            // is kept whole.
            string shortLang = lang.Split("-".ToCharArray())[0];
            return FindLocalizedFile(baseDir, fileName, lang) ??
                   FindLocalizedFile(baseDir, fileName, shortLang) ??
                   FindLocalizedFile(baseDir, fileName, "en-US") ??
                   FindLocalizedFile(baseDir, fileName, "en") ??
                   Path.Combine(baseDir, fileName);
        }

        /// <summary>
        /// Checks the language subfolder first, for example XSL\de\report.xsl, then a suffixed name
        /// beside it, for example XSL\report.de.xsl. Returns null if neither exists.
        /// </summary>
        private static string FindLocalizedFile(string baseDir, string fileName, string lang)
        {
            string fullPath = Path.Combine((baseDir + @"\" + lang), fileName);
            if (File.Exists(fullPath))
                return fullPath;

            fullPath = Path.Combine(baseDir, Path.GetFileNameWithoutExtension(fileName) + "." + lang + Path.GetExtension(fileName));
            if (File.Exists(fullPath))
                return fullPath;

            return null;
        }

        public static string GetInteropPath()
        {
            // The path into a development checkout is tried first; an installation falls back to
            // the folder above the binaries.
            string path = Path.GetFullPath(Path.Combine(BinDirectory, @"..\..\..\..\External\Components\Spatial\2017.1.0\iop"));
            if (!Directory.Exists(path))
            {
                path = Path.GetFullPath(Path.Combine(BinDirectory, @".."));
            }
            // The platform subfolder is chosen to match the bitness of the current process.
            path = Path.Combine(path, Environment.Is64BitProcess? "NT_VC14_64_DLL" : "NT_VC14_DLL");
            path = Path.Combine(path, @"code\bin");

            return path;
        }

        /// <summary>
        /// Does nothing when the interop folder is missing; otherwise it changes only this
        /// process's PATH.
        /// </summary>
        public static void SetInteropPath()
        {
            string path = GetInteropPath();
            if (Directory.Exists(path))
            {
                var currentPath = Environment.GetEnvironmentVariable("PATH");
                // Entries containing "NT_VC" are dropped first so that repeated calls or an
                // earlier platform folder do not pile up.
                var paths = currentPath.Split(new char[] { ';' })
                    .Where(p => !p.Contains("NT_VC"))
                    .ToList();
                paths.Add(path);
                currentPath = String.Join(";", paths);
                Environment.SetEnvironmentVariable("PATH", currentPath);
            }
        }

        /// <summary>
        /// Reads the linker timestamp from the PE header of the calling assembly.
        /// </summary>
        private static DateTime RetrieveLinkerTimestampUtc()
        {
            string filePath = Assembly.GetCallingAssembly().Location;
            // Offset 60 (0x3C) holds the file offset of the PE header, and the timestamp lies 8
            // bytes past that signature.
            const int c_PeHeaderOffset = 60;
            const int c_LinkerTimestampOffset = 8;
            // Only the first 2048 bytes are read, so the PE header offset plus 12 must fall inside
            // that buffer or the conversion below throws.
            byte[] fileBytes = new byte[2048];
            Stream stream = null;
            try
            {
                stream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                stream.Read(fileBytes, 0, 2048);
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            int positionOfTimestamp = BitConverter.ToInt32(fileBytes, c_PeHeaderOffset) + c_LinkerTimestampOffset;
            int secondsSince1970 = BitConverter.ToInt32(fileBytes, positionOfTimestamp);
            // The linker stores seconds since the Unix epoch; for example 1500000000 gives
            // 2017-07-14 02:40:00 UTC.
            DateTime u = new DateTime(1970, 1, 1, 0, 0, 0);
            u = u.AddSeconds(secondsSince1970);
            return u;
        }
    }
}

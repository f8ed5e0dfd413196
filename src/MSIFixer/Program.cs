/*
 * Patches a Windows Installer database in place so that its custom actions and installer-class
 * support work in 64-bit setups. Main checks the MSI path and the VS2008/VS2010 argument. It then
 * picks a 64-bit InstallUtilLib.dll, either the copy beside the executable or a readable one under
 * the system Framework64 folder with the same major version, and checks that both files exist and
 * can be read. The database steps then run in a fixed order on one shared handle: open in
 * transacted mode, clear the no-impersonate bit on in-script custom actions, make sure Error 1001
 * exists, swap in the 64-bit InstallUtil binary for 64-bit packages, and commit. Any exception in
 * those steps becomes exit code 1.
 */
using System;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Security;
using System.Security.Permissions;
using System.Windows.Forms;
using WindowsInstaller;

namespace LanraNor.Sharepoint.MSI.Fixer
{
    /// <summary>
    /// All state lives in static fields, so the check methods share one open database and only work
    /// after OpenMsi has set it.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Caches the result of Is64BitMSI; null means the summary information has not been read
        /// yet.
        /// </summary>
        static Nullable<bool> _is64BitMsi = null;
        private static string hr = "--------------------------------------------------";
        /// <summary>
        /// Custom action type flag bits, as stored in the Type column of the CustomAction table.
        /// </summary>
        private static int _msidbCustomActionTypeInScript = 1024;
        private static int _msidbCustomActionTypeNoImpersonate = 2048;
        private static int _msidbCustomActionTypeDll = 1;
        /// <summary>
        /// Combines to 1 | 1024 | 2048 = 3073.
        /// </summary>
        private static int _msidbCustomActionTypeInManagedDll =
            _msidbCustomActionTypeDll | _msidbCustomActionTypeInScript | _msidbCustomActionTypeNoImpersonate;
        /// <summary>
        /// Set by OpenMsi and set back to null by CommitAndCloseMsi; the check methods read
        /// _msiDatabase and need it to be open.
        /// </summary>
        private static WindowsInstaller.Installer _msiInstaller;
        private static WindowsInstaller.Database _msiDatabase;
        private static string _msiFileName;
        private static string _installUtil64BitFileSpec;
        private static string _currentDirectory;
        /// <summary>
        /// %systemroot% is expanded once, when the type is initialized; Main searches only the
        /// 64-bit folder.
        /// </summary>
        private static string _framework64Directory = Environment.ExpandEnvironmentVariables(@"%systemroot%\Microsoft.NET\Framework64");
        private static string _framework86Directory = Environment.ExpandEnvironmentVariables(@"%systemroot%\Microsoft.NET\Framework");

        /// <summary>
        /// Names accepted as the platform part of the summary Template property; Is64BitMSI parses
        /// it with Enum.Parse, so the spelling and case must match exactly.
        /// </summary>
        public enum Platforms
        {
            Intel,
            Intel64,
            AMD64,
            x64
        }

        /// <summary>
        /// Summary information property IDs; only PID_TEMPLATE is read.
        /// </summary>
        public enum PID
        {
            PID_CODEPAGE = 0x1,
            PID_TITLE = 0x2,
            PID_SUBJECT = 0x3,
            PID_AUTHOR = 0x4,
            PID_KEYWORDS = 0x5,
            PID_COMMENTS = 0x6,
            PID_TEMPLATE = 0x7,
            PID_LASTAUTHOR = 0x8,
            PID_REVNUMBER = 0x9,
            PID_LASTPRINTED = 0xa,
            PID_CREATE_DTM = 0xb,
            PID_LASTSAVE_DTM = 0xc,
            PID_PAGECOUNT = 0xd,
        }

        /// <summary>
        /// Returns 0 on success, 160 for bad arguments, 2 when a file is missing, 5 when a read
        /// permission demand fails, and 1 for any failure while editing the database.
        /// </summary>
        static int Main(string[] args)
        {
            // A third argument of exactly "debug" prompts to attach a debugger before anything
            // else runs.
            if (args.Length == 3 && args[2] == "debug")
            {
                Debugger.Launch();
            }
            if (args.Length < 2)
            {
                return FormatErrorMessage(160, "Specify a MSI file path and version of Visual Studio (VS2008/VS2010).");
            }
            // Bundled InstallUtilLib copies are found relative to the executable's folder, not the
            // working directory.
            _currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Console.WriteLine(_currentDirectory);
            _msiFileName = args[0];

            bool success = false;
            // The match ignores case, so "vs2010" selects the v4.0.30319 copy and "vs2008" the
            // v2.0.50727 copy; any other value leaves success false.
            switch (args[1].ToUpper()) 
            {
                case "VS2010":
                    _installUtil64BitFileSpec = _currentDirectory + @"\InstallUtilLib\Framework64\v4.0.30319\InstallUtilLib.dll";
                    success = true;
                    break;

                case "VS2008":
                    _installUtil64BitFileSpec = _currentDirectory + @"\InstallUtilLib\Framework64\v2.0.50727\InstallUtilLib.dll";
                    success = true;
                    break;

                default:
                    success = false;
                    break;
            }

            if (!success)
            {
                return FormatErrorMessage(160, "Please specify a valid Visual Studio Version (VS2008/VS2010).");
            }

            // If a system Framework64 folder exists, a matching system copy replaces the bundled
            // path. Versions come from folder names: the bundled v4.0.30319 path gives major 4, so
            // any readable InstallUtilLib.dll under a v4.x folder is accepted. If several match,
            // the last one returned by GetFiles wins.
            if(Directory.Exists(_framework64Directory))
            {
                // Fix DLL File Path to latest version
                Version installUtilVersion = GetVersionFromPath(_installUtil64BitFileSpec);
                string[] files = Directory.GetFiles(_framework64Directory, "InstallUtilLib.dll", SearchOption.AllDirectories);
                foreach (string file in files)
                {
                    Version version = GetVersionFromPath(file);
                    // Files whose path has no parseable "v" segment give null and are skipped.
                    if (version != null && version.Major == installUtilVersion.Major && CheckPermission(file, FileIOPermissionAccess.Read))
                    {
                        _installUtil64BitFileSpec = file;
                    }
                }
            }
            // Existence is checked after the search, so a missing bundled copy is still fine when
            // a system copy was found.
            if (!File.Exists(_installUtil64BitFileSpec))
            {
                return FormatErrorMessage(2, string.Format("File Not Found: {0}.", _installUtil64BitFileSpec));
            }
            if (!File.Exists(_msiFileName))
            {
                return FormatErrorMessage(2, string.Format("File Not Found: {0}.", _msiFileName));
            }
            if (!CheckPermission(_installUtil64BitFileSpec, FileIOPermissionAccess.Read))
            {
                return FormatErrorMessage(5, string.Format("No read persmissions to file: {0}.", _installUtil64BitFileSpec));
            }
            if (!CheckPermission(_msiFileName, FileIOPermissionAccess.Read))
            {
                return FormatErrorMessage(5, string.Format("No read and write persmissions to file: {0}.", _msiFileName));
            }

            // OpenMsi must run first, because every later step reads the database it opens. Edits
            // are only written by the Commit in CommitAndCloseMsi, so an exception in any step
            // means nothing is committed.
            try
            {
                OpenMsi();
                CheckImpersonation();
                CheckErrors();
                CheckInstallUtilLib();
                CommitAndCloseMsi();
            }
            catch (Exception ex)
            {
                return FormatErrorMessage(1, ex.ToString());
            }
            Console.WriteLine(); 
            Console.WriteLine("Completed.....");
            return 0;
        }
        /// <summary>
        /// The codes are the Win32 system error codes for file not found (2), access denied (5) and
        /// bad arguments (160), shown with their standard texts; any other code gets a generic
        /// title. The code passed in is returned unchanged, so Main can return it directly.
        /// </summary>
        static int FormatErrorMessage(int exitCode, string message)
        {
            string standardMessage = "";
            switch (exitCode)
            {
                case 2:
                    standardMessage = "The system cannot find the file specified.";
                    WriteErrorMessageToScreen(standardMessage, message);
                    break;

                case 5:
                    standardMessage = "Access is denied.";
                    WriteErrorMessageToScreen(standardMessage, message);
                    break;

                case 160:
                    standardMessage = "One or more arguments are not correct.";
                    WriteErrorMessageToScreen(standardMessage, message);
                    break;

                default:
                    standardMessage = "Unspecified error.";
                    WriteErrorMessageToScreen(standardMessage, message);
                    break;
            }
            return exitCode;
        }
        /// <summary>
        /// Writes to the console and also shows a modal message box, so the process waits until the
        /// box is dismissed, even when run from a script.
        /// </summary>
        static void WriteErrorMessageToScreen(string standardMessage, string message)
        {
            Console.WriteLine(standardMessage + "\n" + message);
            MessageBox.Show(message, standardMessage);
        }
        /// <summary>
        /// Returns the first path segment that starts with "v" and parses as a Version once the "v"
        /// is dropped. For example, ...\Framework64\v4.0.30319\InstallUtilLib.dll gives 4.0.30319.
        /// A segment such as "vendor" fails TryParse and is passed over, and null is returned when
        /// no segment parses.
        /// </summary>
        static Version GetVersionFromPath(string path)
        {
            // Splitting on both separators lets forward-slash paths work too.
            string[] parts = path.Split('\\', '/');
            foreach (string s in parts)
            {
                if (s.StartsWith("v"))
                {
                    Version version;
                    if (Version.TryParse(s.Substring(1), out version))
                        return version;
                }
            }
            return null;
        }
        private static void OpenMsi()
        {
            Console.WriteLine("Opening the MSI File: {0}", _msiFileName);
            Console.WriteLine(); 
            _msiInstaller = (WindowsInstaller.Installer)Activator.CreateInstance(typeof(WindowsInstaller.Installer));
            // In transacted mode, edits are not persisted to the file until Commit is called.
            _msiDatabase = _msiInstaller.OpenDatabase(_msiFileName, MsiOpenDatabaseMode.msiOpenDatabaseModeTransact);
        }

        /// <summary>
        /// Commit is the only call that writes the changes; afterwards the COM references are
        /// simply set to null.
        /// </summary>
        private static void CommitAndCloseMsi()
        {
            Console.WriteLine(hr);
            Console.WriteLine("Commiting the changes to the database");
            _msiDatabase.Commit();
            _msiInstaller = null;
            _msiDatabase = null;
        }

        /// <summary>
        /// Walks every CustomAction row. For each row with the in-script bit (1024) set, it clears
        /// the no-impersonate bit (2048) and writes the row back; rows without that bit are left
        /// untouched.
        /// </summary>
        private static void CheckImpersonation()
        {
            Console.WriteLine(hr);
            Console.WriteLine("Checking Impersonation");
            Console.WriteLine("Updating MSI File by setting the NO_IMPERSONATE bit for all the custom actions", _msiFileName);
            Console.WriteLine(); 
            Console.WriteLine("Running SQL Query for Custom Actions in the CustomAction MSI table");
            string sqlQuery = "SELECT `Action`, `Type`, `Source`, `Target` FROM `CustomAction`";
            Console.WriteLine("SQLQuery: " + sqlQuery);
            Console.WriteLine(); 
            WindowsInstaller.View view = _msiDatabase.OpenView(sqlQuery);
            view.Execute(null);
            Record currentRecord = view.Fetch();
            while (currentRecord != null)
            {
                int msiCAType = currentRecord.get_IntegerData(2);
                // Example: type 3073 (1 | 1024 | 2048) has the in-script bit, so it becomes 3073 &
                // ~2048 = 1025. Type 1025 is also written back, still as 1025, and type 1 is
                // skipped.
                if ((msiCAType & _msidbCustomActionTypeInScript) > 0)
                {
                    int modifiedMsiCAType = msiCAType & ~_msidbCustomActionTypeNoImpersonate;
                    Console.WriteLine("Updating the Custom Action with NO_IMPERSONATE bit set to off");
                    Console.WriteLine("Action: " + currentRecord.get_StringData(1));
                    Console.WriteLine("Type: " + currentRecord.get_IntegerData(2));
                    Console.WriteLine("Target: " + currentRecord.get_StringData(4));
                    Console.WriteLine("Source: " + currentRecord.get_StringData(3));
                    Console.WriteLine("Old Record Value: " + msiCAType);
                    Console.WriteLine("New Record Value: " + modifiedMsiCAType);
                    Console.WriteLine(); 
                    currentRecord.set_IntegerData(2, modifiedMsiCAType);
                    // Replace writes the changed record over the row fetched through this view;
                    // the loop then fetches the next row.
                    view.Modify(MsiViewModify.msiViewModifyReplace, currentRecord);
                }
                currentRecord = view.Fetch();
            }
            currentRecord = null;
            view.Close();
            view = null;
            Console.WriteLine("Checking Impersonation Complete");
            Console.WriteLine(); 
        }


        /// <summary>
        /// Runs only for 64-bit packages. It replaces the data of the Binary row named
        /// 'InstallUtil' with the bytes of the chosen InstallUtilLib.dll. A missing row is reported
        /// but not treated as a failure, so the commit still happens.
        /// </summary>
        private static void CheckInstallUtilLib()
        {
            Console.WriteLine(hr);
            Console.WriteLine("Checking InstallUtilLib");
            // The first use of Is64BitMSI reads the summary information, so it needs the database
            // opened by OpenMsi.
            if (Is64BitMSI == false)
            {
                Console.WriteLine("MSI file is not a 64 bit MSI. InstallUtilLib does not need to be updated");
                Console.WriteLine(); 
            }
            else
            {
                Console.WriteLine("Updating MSI file with a 64bit version of InstallUtilLib");
                Console.WriteLine(); 
                Console.WriteLine("InstallUtil: " + _installUtil64BitFileSpec);
                Console.WriteLine();
                Console.WriteLine("Running SQL Query for InstallUtil in the Binary MSI table");
                string sqlQuery = "SELECT `Name`,`Data` FROM `Binary` where `Binary`.`Name` = 'InstallUtil'";
                Console.WriteLine("SQLQuery: " + sqlQuery);
                WindowsInstaller.View view = _msiDatabase.OpenView(sqlQuery);
                view.Execute(null);
                Record currentRecord = view.Fetch();
                if (currentRecord != null)
                {
                    Console.WriteLine("Updating the Binary Data for InstallUtilLib");
                    // SetStream loads the file from disk into field 2, the Data column, and the
                    // Update then writes it to the existing row.
                    currentRecord.SetStream(2, _installUtil64BitFileSpec);
                    view.Modify(MsiViewModify.msiViewModifyUpdate, currentRecord);
                }
                else
                {
                    Console.WriteLine("Error : InstallUtil not found in the Binary MSI Table");
                }
                currentRecord = null;
                view.Close();
                view = null;
            }
            Console.WriteLine("Checking InstallUtilLib Complete");
            Console.WriteLine(); 
        }
        /// <summary>
        /// Adds Error table entry 1001 with the message '[2]' when it is absent, so errors raised
        /// with number 1001 show their second field as the text. An existing 1001 row is left
        /// unchanged.
        /// </summary>
        private static void CheckErrors()
        {
            Console.WriteLine(hr);
            Console.WriteLine("Checking Errors");
            bool errorPresent = false;
            Console.WriteLine("Updating MSI file with Error problems");
            Console.WriteLine(); 
            Console.WriteLine("Running SQL Query for CheckErrors in Error table");
            string sqlQuery = "SELECT `Error`, `Message` from `Error` where `Error`=1001";
            Console.WriteLine("SQLQuery: " + sqlQuery);
            WindowsInstaller.View view = _msiDatabase.OpenView(sqlQuery);
            view.Execute(null);
            Record currentRecord = view.Fetch();
            // Only the presence of a row matters; its message is not compared.
            if (currentRecord != null)
            {
                errorPresent = true;
            }
            view.Close();
            if (!errorPresent)
            {
                Console.WriteLine(); 
                Console.WriteLine("Running SQL Query to insert Error Record in MSI for CheckErrors");
                sqlQuery = "INSERT INTO `Error` (`Error`, `Message`) VALUES (1001, '[2]')";
                Console.WriteLine("SQLQuery: " + sqlQuery);
                view = _msiDatabase.OpenView(sqlQuery);
                view.Execute(null);
            }
            else
            {
                Console.WriteLine();
                Console.WriteLine("Error Record already present in MSI");
            }
            currentRecord = null;
            view.Close();
            view = null;
            Console.WriteLine("Checking Errors Complete");
            Console.WriteLine(); 
        }

        /// <summary>
        /// Returns true when a FileIOPermission demand for the given access on the path succeeds.
        /// Any exception, including one from an invalid path, yields false.
        /// </summary>
        private static bool CheckPermission(string path, FileIOPermissionAccess permissionAccess)
        {
            bool isAllowed = false;

            try
            {
                FileIOPermission permission = new FileIOPermission(permissionAccess, path);
                permission.Demand();
                isAllowed = true; // ok to go
            }

            catch
            {
                isAllowed = false;
            }
            return isAllowed;
        }

        /// <summary>
        /// Reads the Template summary property once and caches the answer in _is64BitMsi. The
        /// platform is the text before the first ';'. For example, "x64;1033" gives x64 and true,
        /// "Intel;1033" gives false, and an empty template gives false.
        /// </summary>
        private static bool Is64BitMSI
        {
            get
            {
                // Check platform is specified
                if (_is64BitMsi == null)
                {
                    // Set to false before the template is read, so the cached answer stays false
                    // when the template is empty.
                    _is64BitMsi = false;
                    WindowsInstaller.SummaryInfo summaryInfo = _msiDatabase.get_SummaryInformation(0);
                    string template = summaryInfo.get_Property((int)PID.PID_TEMPLATE) as System.String;
                    if (!string.IsNullOrEmpty(template))
                    {
                        string[] templateParts = template.Split(';');
                        // Enum.Parse throws ArgumentException for a name not in Platforms. That
                        // exception reaches Main through CheckInstallUtilLib and becomes exit code
                        // 1.
                        Platforms platformEnum = (Platforms)Enum.Parse(typeof(Platforms), templateParts[0]);
                        if (platformEnum == Platforms.AMD64 || platformEnum == Platforms.Intel64 || platformEnum == Platforms.x64)
                        {
                            if (!String.IsNullOrEmpty(templateParts[0]))
                            {
                                _is64BitMsi = true;
                            }
                        }
                    }
                }

                // Every path above assigns _is64BitMsi a value before this point, so .Value does
                // not throw.
                return _is64BitMsi.Value;
            }
        }
    }
}

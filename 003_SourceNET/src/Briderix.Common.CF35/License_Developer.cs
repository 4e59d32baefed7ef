/*
 * Decides at component start-up whether a licensed component may run, based on which executable
 * hosts the process. ValidateLicense finds the host file through GetProcessFile. Under lc.exe it
 * stores a key in the design-time license context via InitializeError and MakeLicenseKey, and
 * under devenv.exe it does nothing. Anywhere else, ValidateRuntime reads the '.LICENSES' resource
 * embedded in the host executable and passes the stored key to DisplayMissingLicenseError. The
 * static TrialNoticeShown flag is shared state: once it is true, every later ValidateLicense call
 * in the process returns at once.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Reflection;
using System.Collections;
using System.Text;
using System.Windows.Forms;

namespace Briderix.Support
{
    class LicenseValidator
        {
            /// <summary>
            /// Host kind passed to DisplayMissingLicenseError. There, WebDev and AppDev make a
            /// near-expiry warning also set TrialNoticeShown.
            /// </summary>
            private enum Environment { LicDev, AppDev, AppRun, WebDev, WebRun, Test, CF, PowerShell }

             const string ExceptionDetails = "\r\nPlease contact Briderix (vendor.example or 555.010.0100)\r\nfor support and information on plugin licensing.";
             const string SupportDetails = "\r\nPlease contact Briderix (vendor.example or 555.010.0100) for support and information on plugin licensing.";
            /// <summary>
            /// This is the support text appended to the trial-start and trial-expired messages
            /// built in this class.
            /// </summary>
            const string supportMessage = "\r\nPlease contact Briderix (vendor.example or 555.010.0100)\r\nfor support and licensing.";
            /// <summary>
            /// Set after the trial-start notice, after a non-trial key passes LicenseKeyValidator,
            /// or after a near-expiry warning in AppDev/WebDev. Because it is static, all later
            /// checks in the process are skipped once it is true.
            /// </summary>
            internal static bool TrialNoticeShown;
            /// <summary>
            /// The coredll pair is the Compact Framework form of the two Win32 calls, and the
            /// kernel32 pair is the desktop form. GetProcessFile tries coredll first and falls back
            /// to kernel32 when that attempt throws, for example DllNotFoundException on a desktop
            /// runtime.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("CoreDll.dll", EntryPoint = "GetModuleHandle", SetLastError = true)]
            private static extern IntPtr CoreGetModuleHandle(IntPtr moduleName);

            [System.Runtime.InteropServices.DllImport("CoreDll.dll", EntryPoint = "GetModuleFileName", SetLastError = true)]
            private static extern int CoreGetModuleFileName(IntPtr module, System.Text.StringBuilder fileName, int size);

            [System.Runtime.InteropServices.DllImport("Kernel32.dll", EntryPoint = "GetModuleHandle", SetLastError = true)]
            private static extern IntPtr DesktopGetModuleHandle(IntPtr moduleName);

            [System.Runtime.InteropServices.DllImport("Kernel32.dll", EntryPoint = "GetModuleFileName", SetLastError = true)]
            private static extern int DesktopGetModuleFileName(IntPtr module, System.Text.StringBuilder fileName, int size);

            internal static void ValidateLicense(object license)
            {                
                // Skips every check once a notice has been shown or a key accepted earlier in this
                // process.
                if (TrialNoticeShown) return;
                FileInfo fi = GetProcessFile();                
                // GetProcessFile lower-cases the path, so these name tests match however the OS
                // reports the case. lc.exe is the .NET license compiler run during a build, so
                // this branch is where the key gets written into the compiled licenses.
                if (fi.Name == "lc.exe")
                {
                    InitializeError(license);
                    return;
                }
                else if (fi.Name == "devenv.exe")
                {
                    return;
                }

                ValidateRuntime(license);
            }

            public static FileInfo GetProcessFile()
            {
                // GetModuleHandle with a null name returns the handle of the process executable.
                // GetModuleFileName then writes that file's full path into this 255-character
                // buffer and returns zero on failure.
                System.Text.StringBuilder sb = new System.Text.StringBuilder(255);
                IntPtr fileHandle;
                try
                {
                    //cf
                    fileHandle = CoreGetModuleHandle(IntPtr.Zero);
                    // If the handle is zero, the name call is skipped and the buffer stays empty.
                    // The exception thrown below is caught by the catch block that follows, so a
                    // failure on the coredll path also falls through to the kernel32 attempt.
                    if ((fileHandle != IntPtr.Zero) && (CoreGetModuleFileName(fileHandle, sb, sb.Capacity) == 0))
                    {
                        throw new System.Exception("Unable to retrieve process file name.");
                    }
                }
                catch
                {
                    //full.
                    fileHandle = DesktopGetModuleHandle(IntPtr.Zero);
                    // No handler surrounds the catch block, so a failure here propagates to the
                    // caller of ValidateLicense.
                    if ((fileHandle != IntPtr.Zero) && (DesktopGetModuleFileName(fileHandle, sb, sb.Capacity) == 0))
                    {
                        throw new System.Exception("Unable to retrieve process file name.");
                    }
                }
                
                // Lower-cased here for the lc.exe and devenv.exe tests. ValidateRuntime
                // upper-cases the name again when it compares it with the licensed application
                // name.
                string path = sb.ToString().ToLower();
                FileInfo fi = new FileInfo(path);
                return fi;
            }


            /// <summary>
            /// Runs only under lc.exe. Both types are resolved through Type.GetType with version
            /// 2.0 assembly-qualified names, and a null result throws LicenseException. The current
            /// LicenseManager context is read through reflection, and its SetSavedLicenseKey method
            /// is then called on it as a DesigntimeLicenseContext.
            /// </summary>
            private static void InitializeError(object license)
            {
                Type t = Type.GetType("System.ComponentModel.LicenseManager, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
                if (t == null) throw new Briderix.Common.LicenseException(license.GetType(), license, "LC unable to load: System.ComponentModel.LicenseManager, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");

                object context = t.InvokeMember("CurrentContext",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.GetProperty,
                    null, null, null);

                Type session = Type.GetType("System.ComponentModel.Design.DesigntimeLicenseContext, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
                if (session == null) throw new Briderix.Common.LicenseException(license.GetType(), license, "LC unable to load: System.ComponentModel.LicenseManager, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");

                // The key from MakeLicenseKey is saved under typeof(LicenseInfo). ValidateRuntime
                // later finds it in the deserialized table under that type's upper-cased
                // assembly-qualified name. The call only succeeds if CurrentContext really is a
                // DesigntimeLicenseContext.
                session.InvokeMember("SetSavedLicenseKey",
                    BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance,
                    null, context,
                    new object[] { typeof(LicenseInfo), MakeLicenseKey(license) }
                    );
            }


            private static void ValidateRuntime(object license)
            {
                FileInfo fi = GetProcessFile();
                // Assembly.LoadFrom is applied to the running executable so that its manifest
                // resources can be searched for the compiled licenses.
                Stream stream = GetPackageStream(fi);
                // No resource means the application was built without this component listed in
                // licenses.licx. A null key makes DisplayMissingLicenseError show the setup steps
                // and throw.
                if (stream == null)
                {
                    DisplayMissingLicenseError(null, license, Environment.CF, false, fi.Name);
                    return;
                }
                LicenseReader reader = new LicenseReader(stream);
                object[] licenses = reader.DeserializeLicense(license);
                stream.Close();
                
                // The deserialized array holds the licensed application name at index 0 and, at
                // index 1, a Hashtable that maps upper-cased type names to keys.
                string appName = licenses[0] as string;
                Hashtable licenseTable = licenses[1] as Hashtable;
                // Example: a process file 'myapp.exe' becomes 'MYAPP.EXE' and must equal the
                // stored name exactly, so a renamed executable fails here.
                if (fi.Name.ToUpper() != appName) throw new Briderix.Common.LicenseException(license.GetType(), license, "Licensed application (" + appName + ") does not match running application (" + fi.Name.ToUpper() + ")");
                // An absent entry yields null, which DisplayMissingLicenseError treats as a
                // missing licx line.
                string key = (string)(licenseTable[typeof(LicenseInfo).AssemblyQualifiedName.ToUpper()]);
                DisplayMissingLicenseError(key, license, Environment.CF, false, fi.Name);
            }

            private static void ShowMissingError(object license)
            {
                throw new Briderix.Common.LicenseException(license.GetType(), license, "Briderix License missing. Add a reference to this class to your licenses.licx file.");
            }

            private static void Info(string message, MessageBoxIcon icon)
            {                
                    // Every dialog takes the product name and major.minor version from
                    // GetProductVersion as its caption.
                    MessageBox.Show(message, GetProductVersion(), MessageBoxButtons.OK, icon, MessageBoxDefaultButton.Button1);
            }

            /// <summary>
            /// Produces the key saved at build time. If EmbeddedLicense can be built from this
            /// assembly, the key is that license's key. Otherwise the key is a trial key.
            /// </summary>
            private static string MakeLicenseKey(object license)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(Thankyou);
                string toReturn;

                try
                {
                    EmbeddedLicense licKey = new EmbeddedLicense(Assembly.GetExecutingAssembly());

                    sb.Append("License key (" + licKey.LicenseKey + ") added as a licensed resource on " + DateTime.Now.ToString() + ".");
                    toReturn = licKey.LicenseKey;
                }
                catch
                {
                    // Any exception while reading the embedded license starts a trial. The trial
                    // notice is shown once, and TrialNoticeShown is then set.
                    sb.Append("A free 7-day runtime trial license is active.\r\n");
                    sb.Append(supportMessage);
                    Info(sb.ToString(), MessageBoxIcon.Information);
                    TrialNoticeShown = true;
                    // A trial key is 'T' followed by the tick count of now plus seven days, which
                    // adds 6,048,000,000,000 ticks. DisplayMissingLicenseError parses the digits
                    // after 'T' back into that expiry DateTime.
                    toReturn = "T" + DateTime.Now.AddDays(7).Ticks.ToString();
                }

                return toReturn;
            }

            private static string Thankyou
            {
                get { return "Thank you for using " + GetProductVersion() + ".\r\n"; }
            }

            /// <summary>
            /// Handles three key forms. A null key shows setup instructions and throws. A key
            /// starting with 'T' is checked against its expiry. Any other key is handed to
            /// LicenseKeyValidator.
            /// </summary>
            private static void DisplayMissingLicenseError(string key, object @object, Environment environment, bool packageOnly, string appName)
            {
                if (key == null)
                {
                    StringBuilder message = new StringBuilder();
                    message.Append(DescribeLicensedComponent(@object) + "\r\n");
                    message.Append("is missing from your project's 'licenses.licx' file. ");
                    message.Append("If your project does not already include this file, add a new text ");
                    message.Append("file named 'licenses.licx' to your PROJECT (not the Solution) and ");
                    message.Append("ensure the 'Build Action' is set to 'Embedded Resource'. ");
                    message.Append("Then add the line shown at top (without the quotes) and rebuild all. ");
                    message.Append("Refer to the \"Licensing and Trial Operation\" section of the documentation for further assistance.");
                    Info(message.ToString(), MessageBoxIcon.Information);

                    // The exception carries the same text that the dialog showed.
                    throw new Briderix.Common.LicenseException(@object.GetType(), @object, message.ToString());
                }

                if (key.StartsWith("T"))
                {
                    // Convert.ToInt64 throws FormatException if the characters after 'T' are not a
                    // number.
                    System.DateTime trial = new DateTime(Convert.ToInt64(key.Substring(1)));
                    System.TimeSpan trialtime = trial.Subtract(System.DateTime.Now);
                    // A trial is valid while expiry minus now lies between 0 and 8 days. Example:
                    // a key made at build time starts near 7.0 days. It fails once the seven days
                    // pass, or if the clock reads more than a day earlier than the build time.
                    if (trialtime.TotalDays < 0 || trialtime.TotalDays > 8)
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.Append(Thankyou);
                        sb.Append("Your free 7-day ");
                        if (packageOnly) sb.Append("plugin ");
                        // Rebuilding runs lc.exe again, which produces a fresh key that expires
                        // seven days after the rebuild.
                        sb.Append("trial period has expired.\r\nYou can rebuild " + appName + " to reset the trial period.\r\n");
                        sb.Append(supportMessage);
                        Info(sb.ToString(), MessageBoxIcon.Hand);
                        throw new Briderix.Common.LicenseException(@object.GetType(), @object, sb.ToString());
                    }
                    else if (trialtime.Days < 3)
                    {
                        if (environment == Environment.WebDev || environment == Environment.AppDev)
                        {
                            TrialNoticeShown = true;
                        }

                        StringBuilder sb = new StringBuilder();
                        sb.Append(Thankyou);
                        sb.Append(trialtime.TotalDays.ToString("F1") + " days remain in this free trial period.\r\n");
                        Info(sb.ToString(), MessageBoxIcon.Warning);
                    }
                }
                else
                {
                    // Only the construction matters and the instance is not kept. TrialNoticeShown
                    // is set only if the constructor returns without throwing.
                    new LicenseKeyValidator(key);
                    TrialNoticeShown = true;
                }
            }

            internal static string DescribeLicensedComponent(object @object)
            {
                string filepath = GetAssemblyPath(Assembly.GetExecutingAssembly());
                FileInfo fi = new FileInfo(filepath);
                // Builds the text for the licx line: the object's full type name, then this
                // assembly's file name with its last four characters removed. Example: 'Ns.Grid'
                // in Example.Grid.dll gives "'Ns.Grid, Example.Grid'".
                return "'" + @object.GetType().FullName + ", " + fi.Name.Substring(0, fi.Name.Length - 4) + "'";
            }

            internal static string GetProductVersion()
            {
                // If the assembly carries no AssemblyProductAttribute, productAttribute is null
                // and the next line throws NullReferenceException.
                AssemblyProductAttribute productAttribute = (AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyProductAttribute));
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                return productAttribute.Product + " " + version.Major + "." + version.Minor;
            }

            internal static string GetAssemblyPath(Assembly assembly)
            {
                AssemblyName name = assembly.GetName();
                // CodeBase is a file URI, and LocalPath turns it into an ordinary file path with
                // escaped characters decoded.
                Uri uri = new Uri(name.CodeBase);
                return uri.LocalPath;
            }

            internal static string GetBuildConfiguration()
            {
                AssemblyConfigurationAttribute assConfig = (AssemblyConfigurationAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyConfigurationAttribute));
                return assConfig.Configuration;
            }

            private static Stream GetPackageStream(FileInfo fi)
            {
                return FindLicenseResource(fi.Name, Assembly.LoadFrom(fi.FullName));
            }

            /// <summary>
            /// Returns the first manifest resource whose name ends with the application file name
            /// plus '.LICENSES', compared in upper case. Example: 'myapp.exe' matches
            /// 'myapp.exe.licenses' in any case. Any exception while listing or opening the
            /// resources is swallowed and reported as null.
            /// </summary>
            internal static Stream FindLicenseResource(string applicationName, Assembly packageAssembly)
            {
                Stream result;
                try
                {
                    string[] resourceNames = packageAssembly.GetManifestResourceNames();
                    foreach (string name in resourceNames)
                    {
                        if (name.ToUpper().EndsWith(applicationName.ToUpper() + ".LICENSES"))
                        {
                            result = packageAssembly.GetManifestResourceStream(name);
                            return result;
                        }
                    }
                }
                catch
                {
                }
                return null;
            }

            /// <summary>
            /// Hashes the computer name with the default HashAlgorithm. The first four hash bytes
            /// are packed big-endian into a uint, so bytes 01 02 03 04 give 0x01020304. Any failure
            /// returns a fixed value instead.
            /// </summary>
            internal static uint GetMachineHash()
            {
                try
                {
                    // SystemInformation.ComputerName is reached by reflection through a version
                    // 2.0 assembly-qualified name.
                    Type t = Type.GetType("System.Windows.Forms.SystemInformation, System.Windows.Forms, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
                    if (t == null) throw new ApplicationException("Could not load: System.Windows.Forms.SystemInformation, System.Windows.Forms, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");

                    object name = t.InvokeMember("ComputerName",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.GetProperty,
                        null,
                        null,
                        null);

                    {
                        byte[] buffer = HashAlgorithm.Create().ComputeHash(Encoding.Default.GetBytes((string)name));
                        return ((uint)buffer[0] << 24) + ((uint)buffer[1] << 16) + ((uint)buffer[2] << 8) + buffer[3];
                    }
                }
                catch
                {
                    return 123456789;
                }
            }
        }
}

/*
 * Decides how to license a component from the name of the running executable. Under lc.exe it
 * saves a developer or trial key into the design-time license context, and under devenv.exe it
 * does nothing. In any other process it reads the key embedded in the application's ".licenses"
 * resource and validates it. WriteLicense is the shared checkpoint: a missing key, an expired
 * trial or a failed product key shows a message box and throws LicenseException. Once the static
 * TrialNoticeShown flag is set, every later CheckLicense call in the process returns immediately.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Briderix.Common;

namespace Licensing
{
	/// <summary>
	/// Provides licensing functionality for proxy classes.
	/// </summary>
	internal class LicenseValidator
	{
		/// <summary>
		/// Set after a trial key is issued, after a product key passes, or after a late-trial
		/// warning in AppDev or WebDev; it never resets for the life of the process.
		/// </summary>
		internal static bool TrialNoticeShown = false;

		/// <summary>
		/// Calls in this class pass only CompactFramework, but WriteLicense compares against AppDev
		/// and WebDev.
		/// </summary>
		private enum Environment {LicDev, AppDev, AppRun, WebDev, WebRun, Test, CompactFramework, PowerShell};

		/// <summary>
		/// CoreDll.dll exists only on Windows CE, so GetProcessFile tries these first and falls
		/// back to the Kernel32 pair below when the call throws.
		/// </summary>
		[DllImport("CoreDll.dll", EntryPoint = "GetModuleHandle", SetLastError = true)]
		private static extern IntPtr CeGetModuleHandle(IntPtr modname);

		[DllImport("CoreDll.dll", EntryPoint = "GetModuleFileName", SetLastError=true)]
		private static extern int CeGetModuleFileName(IntPtr hModule,StringBuilder lpFilename, int nSize);

		[DllImport("Kernel32.dll", EntryPoint = "GetModuleHandle", SetLastError=true)]
		private static extern IntPtr GetModuleHandle(IntPtr modname);

		[DllImport("Kernel32.dll", EntryPoint = "GetModuleFileName", SetLastError=true)]
		private static extern int GetModuleFileName(IntPtr hModule,StringBuilder lpFilename, int nSize);

		/// <summary>
		/// Entry point for a component: picks design-time, none or runtime licensing by process
		/// name.
		/// </summary>
		internal static void CheckLicense(object component)
		{
			if (TrialNoticeShown) return;

			FileInfo fi = GetProcessFile();

			// The lowercase literals match because GetProcessFile lowercases the path.
			if (fi.Name == "lc.exe") DesignTimeLicense(component);
			else if (fi.Name == "devenv.exe") return;
			else RuntimeLicense(component);
		}

		/// <summary>
		/// Gets the file of the running process.
		/// </summary>
		public static FileInfo GetProcessFile()
		{
			StringBuilder SB; IntPtr hwndMyself;

			SB = new StringBuilder(255);

			try
			{
				// A zero module name asks for the process executable's handle. A zero-length
				// result throws inside the try, so that case also falls through to the Kernel32
				// attempt.
				hwndMyself = CeGetModuleHandle(IntPtr.Zero);
				if (hwndMyself != IntPtr.Zero && CeGetModuleFileName(hwndMyself, SB, SB.Capacity) == 0)
					throw new Exception("Unable to retrieve process file name.");			
			}
			catch
			{
				hwndMyself = GetModuleHandle(IntPtr.Zero);
				if (hwndMyself != IntPtr.Zero && GetModuleFileName(hwndMyself, SB, SB.Capacity) == 0)
					throw new Exception("Unable to retrieve process file name.");			
			}

			// Lowercased so CheckLicense can compare names such as "lc.exe" exactly. The buffer
			// holds at most 255 characters.
			string filename = SB.ToString().ToLower();
			return new FileInfo(filename);
		}

		/// <summary>
		/// Uses reflection to reach LicenseManager.CurrentContext and call SetSavedLicenseKey on
		/// it. This stores the key under the LicenseKeyInfo type, which is the same key
		/// RuntimeLicense later looks up.
		/// </summary>
		private static void DesignTimeLicense(object component)
		{
			Type t = Type.GetType("System.ComponentModel.LicenseManager, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
			if (t == null) throw new LicenseException(component.GetType(),component,"LC unable to load: System.ComponentModel.LicenseManager, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
			
			object context = t.InvokeMember("CurrentContext",
				BindingFlags.Static | BindingFlags.Public | BindingFlags.GetProperty,null,null,null);

			Type lcType = Type.GetType("System.ComponentModel.Design.DesigntimeLicenseContext, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
			if (lcType == null) throw new LicenseException(component.GetType(),component,"LC unable to load: System.ComponentModel.LicenseManager, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");

			lcType.InvokeMember("SetSavedLicenseKey",
				BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod,
				null,context,new object[]{typeof(LicenseKeyInfo),GetLicenseKey(component)});
		}

		/// <summary>
		/// ReadLicense returns a two-element array: the licensed application name and a Hashtable
		/// of keys. A missing resource passes a null key, so WriteLicense reports the missing
		/// licenses.licx entry and throws.
		/// </summary>
		private static void RuntimeLicense(object component)
		{
			FileInfo fi = GetProcessFile();
			Stream stm = GetLicensesStream(fi);

			if (stm == null)
			{
				WriteLicense(null,component,Environment.CompactFramework,false,fi.Name);
				return;
			}

			LicenseReader reader		= new LicenseReader(stm);
			object[] result							= reader.ReadLicense(component);
			stm.Close();

			string appName							= result[0] as string;
			Hashtable licenses					= result[1] as Hashtable;

			// The stored name must be uppercase to match. For example, a running "myapp.exe"
			// requires "MYAPP.EXE".
			if (fi.Name.ToUpper() != appName)
				throw new LicenseException(component.GetType(),component,"Licensed application (" + appName + ") does not match running application (" + fi.Name.ToUpper() + ")");

			// The lookup uses the uppercased assembly-qualified name of LicenseKeyInfo. If no
			// entry exists, key is null and WriteLicense throws.
			string key									= (string)licenses[typeof(LicenseKeyInfo).AssemblyQualifiedName.ToUpper()];
			WriteLicense(key,component,Environment.CompactFramework,false,fi.Name);
		}

		private static void ShowBox(string msg,MessageBoxIcon icon)
		{
			MessageBox.Show(msg,GetProductTitle(),MessageBoxButtons.OK,icon,MessageBoxDefaultButton.Button1);
		}

		/// <summary>
		/// If DeveloperLicense loads, its key is returned. Any exception instead produces a trial
		/// key, shows the trial notice and sets the flag.
		/// </summary>
		private static string GetLicenseKey(object component)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(Thankyou);
			string lk;
			try
			{
				DeveloperLicense cf										= new DeveloperLicense(Assembly.GetExecutingAssembly());
				sb.Append("License key (" + cf.LicenseKey + ") added as a licensed resource on " +  DateTime.Now.ToString() + ".");
				lk													= cf.LicenseKey;
			}
			catch
			{
				sb.Append("A free 7-day runtime trial license is active.\r\n");
				sb.Append("\r\nPlease contact the publisher (publisher.example or 555.010.0199)\r\nfor support and licensing.");
				ShowBox(sb.ToString(),MessageBoxIcon.Asterisk);
				TrialNoticeShown = true;
				// The key is "T" followed by the tick count of now plus 7 days. Seven days is
				// 6,048,000,000,000 ticks, so a current tick count N gives "T" plus N +
				// 6048000000000.
				lk = "T" + DateTime.Now.AddDays(7).Ticks.ToString(); //Currently a 7 day trial per developers machine
			}
			return lk;
		}

		private static string Thankyou
		{
			get { return "Thank you for using " + GetProductTitle() + ".\r\n"; }
		}

		/// <summary>
		/// A null key shows the licx instructions and throws. A "T" key is checked as a trial
		/// expiry. Any other key is handed to ProductLicense.
		/// </summary>
		private static void WriteLicense(string key,object component,Environment environment,bool isPlugin,string name)
		{
			if (key == null)
			{
				StringBuilder sb = new StringBuilder();
				sb.Append(DescribeLicensedType(component) + "\r\n");
				sb.Append("is missing from your project's 'licenses.licx' file. ");
				sb.Append("If your project does not already include this file, add a new text ");
				sb.Append("file named 'licenses.licx' to your PROJECT (not the Solution) and ");
				sb.Append("ensure the 'Build Action' is set to 'Embedded Resource'. ");
				sb.Append("Then add the line shown at top (without the quotes) and rebuild all. ");
				sb.Append("Refer to the \"Licensing and Trial Operation\" section of the documentation for further assistance.");
				ShowBox(sb.ToString(),MessageBoxIcon.Asterisk);
				throw new LicenseException(component.GetType(),component,sb.ToString());
			}

			if (key.StartsWith("T"))
			{
				// A non-numeric suffix makes Convert.ToInt64 throw FormatException rather than
				// LicenseException.
				DateTime trialDate		= new DateTime(Convert.ToInt64(key.Substring(1)));
				TimeSpan ts						= trialDate.Subtract(DateTime.Now);
				// Accepts a remaining time of 0 to 8 days. For example, a trial key made 5 days
				// ago leaves about 2 days and passes. A key dated 9 days ahead, or one already
				// past, is rejected.
				if (ts.TotalDays < 0 || ts.TotalDays > 8) // Incase the date has been altered
				{
					StringBuilder sb = new StringBuilder();
					sb.Append(Thankyou);
					sb.Append("Your free 7-day ");
					if (isPlugin) sb.Append("plugin ");
					sb.Append("trial period has expired.\r\nYou can rebuild " + name + " to reset the trial period.\r\n");
					sb.Append("\r\nPlease contact the publisher (publisher.example or 555.010.0199)\r\nfor support and licensing.");
					ShowBox(sb.ToString(),MessageBoxIcon.Hand);
					throw new LicenseException(component.GetType(),component,sb.ToString());
				}
				else if (ts.Days < 3) 
				{
					// ts.Days truncates, so 2.9 remaining days warns and 3.0 does not. A 2.9-day
					// remainder is shown as "2.9 days remain".
					if (environment == Environment.WebDev || environment == Environment.AppDev) TrialNoticeShown = true;

					StringBuilder sb = new StringBuilder();
					sb.Append(Thankyou);
					sb.Append(ts.TotalDays.ToString("F1") + " days remain in this free trial period.\r\n");
					ShowBox(sb.ToString(),MessageBoxIcon.Exclamation);
				}
			} 
			else
			{
				// Constructing ProductLicense is the only check on a non-trial key here. If it
				// returns, the flag is set.
				new ProductLicense(key);
				TrialNoticeShown = true;
			}
		}

		internal static string DescribeLicensedType(object component)
		{
			FileInfo fi	= new FileInfo(GetAssemblyPath(Assembly.GetExecutingAssembly()));
			// Drops the last four characters of the assembly file name. For example, "Foo.dll"
			// with type Ns.Grid gives 'Ns.Grid, Foo', the line the licx instructions ask for.
			return "'" + component.GetType().FullName + ", " + fi.Name.Substring(0,fi.Name.Length - 4) + "'";
		}

		internal static string GetProductTitle()
		{
			AssemblyProductAttribute aProduct			= (AssemblyProductAttribute) System.Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyProductAttribute));
			Version ver													= Assembly.GetExecutingAssembly().GetName().Version;
			return aProduct.Product + " " + ver.Major + "." + ver.Minor;
		}

		internal static string GetAssemblyPath(Assembly a)
		{
			AssemblyName an = a.GetName();
			// CodeBase is a file URI, and LocalPath turns it into a filesystem path.
			Uri u = new Uri(an.CodeBase);
			return u.LocalPath;
		}

		internal static string GetBuildConfiguration()
		{
			AssemblyConfigurationAttribute a	= (AssemblyConfigurationAttribute) System.Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyConfigurationAttribute));
			return a.Configuration;
		}

		private static Stream GetLicensesStream(FileInfo execInfo)
		{
			return FindLicenseResource(execInfo.Name,Assembly.LoadFrom(execInfo.FullName));
		}

		/// <summary>
		/// Matches resource names case-insensitively by suffix and returns the first match. Any
		/// exception is swallowed and yields null, which RuntimeLicense treats as a missing
		/// license.
		/// </summary>
		internal static Stream FindLicenseResource(string name,Assembly assembly)
		{
			try
			{
				foreach (string manifestName in assembly.GetManifestResourceNames())
					if (manifestName.ToUpper().EndsWith(name.ToUpper() + ".LICENSES"))
						return assembly.GetManifestResourceStream(manifestName);
			}
			catch{}
			return null;
		}

		/// <summary>
		/// Hashes the computer name with the default HashAlgorithm and packs the first four hash
		/// bytes big-endian. For example, bytes 0x12, 0x34, 0x56, 0x78 give 0x12345678. Any failure
		/// returns a fixed constant.
		/// </summary>
		internal static uint GetMachineSeed()
		{
			try
			{
				Type type = Type.GetType("System.Windows.Forms.SystemInformation, System.Windows.Forms, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
				if (type == null) throw new ApplicationException("Could not load: System.Windows.Forms.SystemInformation, System.Windows.Forms, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");

				object name = type.InvokeMember("ComputerName",
					BindingFlags.Static | BindingFlags.Public | BindingFlags.GetProperty,null,null,null);
			
				System.Security.Cryptography.HashAlgorithm md5 = System.Security.Cryptography.HashAlgorithm.Create();
				byte[] arrName = md5.ComputeHash(System.Text.Encoding.Default.GetBytes(name as string));
				return ((uint)arrName[0] << 24) + ((uint)arrName[1] << 16) + ((uint)arrName[2] << 8) + arrName[3];
			}
			catch
			{
				return 123456789;
			}
		}
	}
}

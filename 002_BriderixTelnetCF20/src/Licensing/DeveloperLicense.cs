/*
 * Loads and checks a developer license file. The file is located through a registry folder. Header
 * lines are read up to the first blank line, and the text between the BEGIN and END markers is
 * taken as a Base64 block. That block is Triple-DES decrypted into three lines: a key, an
 * encrypted body and a signature. The key must pass the ProductLicense checks plus a fifth,
 * machine-bound hash part. The decrypted body must repeat the key, and the body text must carry a
 * valid DSA signature. The constructor runs these steps in order, and any failure becomes a
 * DeveloperLicenseLoadException that carries the path.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace Licensing
{
    /// <summary>
    /// The transform is supplied through an explicit interface implementation, so callers reach it
    /// only through the ICryptoTransformSource cast or through the virtual GetCryptoTransform
    /// wrapper.
    /// </summary>
    internal class DeveloperLicense : ProductLicense, ICryptoTransformSource
    {
        #region Private Constants

        private const string BeginLicenseData="BEGIN LICENSE DATA";
        private const string EndLicenseData="END LICENSE DATA";

        #endregion

        #region Protected Fields

        /// <summary>
        /// DeveloperHashValue is the fifth dash-separated part of the key. LicenseBody is the
        /// still-encrypted Base64 body line. LicenseContents is the first line of that body once
        /// decrypted.
        /// </summary>
        protected string DeveloperHashValue;
        protected string FileNameValue;
        protected string FullNameValue;
        protected string HeaderText;
        protected string LicenseContents;
        protected string SignatureText;
        protected string LicenseBody;

        #endregion

        #region Internal Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DeveloperLicense"/> class.
        /// </summary>
        internal DeveloperLicense()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeveloperLicense"/> class.
        /// </summary>
        /// <param name="assembly">The assembly.</param>
        internal DeveloperLicense(System.Reflection.Assembly assembly)
        {
            // path stays null if the lookup throws, so the wrapping exception reports a null path.
            string path = null;
            try
            {
                path = DeveloperLicense.FindDeveloperLicensePath();
                this.LoadFromFile(path);
                // The key is rebuilt only after loading, because BuildLicenseKey reads the fields
                // that ParseLicenseKey sets.
                this.licenseKey = this.BuildLicenseKey();
            }
            catch (Exception e)
            {
                throw new DeveloperLicenseLoadException(path, e);
            }
        }

        #endregion

        #region Internal Methods

        internal static string FindDeveloperLicensePath()
        {
            var name = "Briderix " + LicenseValidator.GetProductTitle();
            Microsoft.Win32.RegistryKey registryKey;
            // A 64-bit process (pointer size 8) reads the Wow6432Node view of the registry.
            if (IntPtr.Size == 8)
                registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\.NETFramework\v2.0.50727\AssemblyFoldersEx\" + name, false);
            else
                registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework\v2.0.50727\AssemblyFoldersEx\" + name, false);
            string licenseFileName = "";
            if (registryKey != null)
            {
                // The key's default value is taken as the folder. If the value is null or empty,
                // File.Exists below returns false and the method returns null.
                licenseFileName = (string)registryKey.GetValue("");
                if (!string.IsNullOrEmpty(licenseFileName))
                {
                    if (!licenseFileName.EndsWith(@"\"))
                    {
                        licenseFileName += @"\";
                    }
                    // A file name is formed from the executing assembly's name. Then the two
                    // characters right after the first ".CF" are cut out. For example,
                    // "D:\Lib\X.CF20.developer.dartlic" becomes "D:\Lib\X.CF.developer.dartlic".
                    licenseFileName += System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + ".developer.dartlic";
                    int index = licenseFileName.IndexOf(".CF");
                    licenseFileName = licenseFileName.Remove(index + 3, 2);
                }
                if (System.IO.File.Exists(licenseFileName))
                {
                    return licenseFileName;
                }
            }
            // The method returns null when the registry key is missing or the file does not exist.
            // LoadFromFile then turns a null path into a MissingLicenseFileException.
            return null;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the developer license key.
        /// </summary>
        /// <value>The developer license key.</value>
        public string DeveloperHash
        {
            get
            {
                return this.DeveloperHashValue;
            }
        }
        /// <summary>
        /// Gets the name of the file.
        /// </summary>
        /// <value>The name of the file.</value>
        public string FileName
        {
            get
            {
                return this.FileNameValue;
            }
        }
        /// <summary>
        /// Gets the full name of the file.
        /// </summary>
        /// <value>The full name of the file.</value>
        public string FullName
        {
            get
            {
                return this.FullNameValue;
            }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Reads the specified file name.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        protected void LoadFromFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new MissingLicenseFileException(fileName);
            }
            FileInfo fileInfo = new System.IO.FileInfo(fileName);
            if (!fileInfo.Exists)
            {
                throw new MissingLicenseFileException(fileName);
            }
            // The short and full names are recorded before the content is read.
            this.FileNameValue = fileInfo.Name;
            this.FullNameValue = fileInfo.FullName;
            using (System.IO.Stream stream = new System.IO.FileStream(fileInfo.FullName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                this.LoadFromStream(stream);
            }
        }
        /// <summary>
        /// Reads the specified stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        protected void LoadFromStream(Stream stream)
        {
            using (StreamReader streamReader = new StreamReader(stream))
            {
                this.HeaderText = this.ReadHeaderLines(streamReader);
                // A header that starts with "[DARTCOM]" makes the method return at once. No block
                // is read and the key fields stay null, so BuildLicenseKey later concatenates them
                // as empty strings.
                if (this.HeaderText.StartsWith("[DARTCOM]"))
                {
                    return;
                }
                string text = this.ReadLicenseBlock(streamReader);
                // This goes through the virtual GetCryptoTransform, so a subclass can change the
                // outer decryption.
                string licence = this.DecryptLicense(text, this.GetCryptoTransform(false));
                this.ParseLicense(licence);
            }
        }
        /// <summary>
        /// Parses the license data.
        /// </summary>
        /// <param name="license">The license.</param>
        /// <returns></returns>
        protected virtual string[] ParseLicense(string license)
        {
            // Carriage returns are stripped so that both CRLF and LF line endings split the same
            // way. Lines after the third are ignored.
            license = license.Replace("\r", "");
            string[] array = license.Split(new char[1]
			{
                '\n'
            });
            if (array.Length < 3)
            {
                throw new MalformedLicenseException("The developer license data is not long enough.");
            }
            string text = array[0];
            // The key must be parsed first, because it sets DeveloperHashValue and the product
            // fields that the next two checks depend on.
            this.ParseLicenseKey(text);
            this.LicenseBody = array[1];
            this.VerifyLicenseContents(this.LicenseBody, text);
            this.SignatureText = array[2];
            this.VerifySignature(this.LicenseBody, this.SignatureText);
            return array;
        }
        /// <summary>
        /// Reads the header lines up to the first blank line.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <returns></returns>
        protected string ReadHeaderLines(TextReader reader)
        {
            // Each line that is kept is rejoined with CRLF. The blank line that ends the header is
            // consumed and not kept.
            string text = "";
            while (true)
            {
                string text2 = reader.ReadLine();
                if (text2 == null || text2.Trim().Length == 0)
                {
                    break;
                }
                text += text2 + "\r\n";
            }
            return text;
        }
        /// <summary>
        /// Reads the license data.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <returns></returns>
        protected string ReadLicenseBlock(TextReader reader)
        {
            string text;
            // Blank and whitespace-only lines are skipped. The loop starts from an empty string,
            // so at least one line is always read, and end of file (null) leads to the exception
            // below.
            for (text = ""; text != null && text.Trim().Length == 0; text = reader.ReadLine())
            {
            }
            if (string.IsNullOrEmpty(text) || text.IndexOf("BEGIN LICENSE DATA") < 0)
            {
                throw new MalformedLicenseException("The license block does not begin properly.");
            }
            StringBuilder stringBuilder = new StringBuilder();
            while (true)
            {
                string text2 = reader.ReadLine();
                if (text2 == null)
                {
                    throw new MalformedLicenseException("The license block does not terminate properly.");
                }
                if (text2.IndexOf("END LICENSE DATA") >= 0)
                {
                    break;
                }
                // Lines are joined with no separator, since the block is one Base64 string wrapped
                // over several lines.
                stringBuilder.Append(text2);
            }
            if (stringBuilder.Length == 0)
            {
                throw new MalformedLicenseException("The license block was empty.");
            }
            return stringBuilder.ToString();
        }
        /// <summary>
        /// Builds the license key.
        /// </summary>
        /// <returns></returns>
        protected override string BuildLicenseKey()
        {
            // The result has five dash-separated parts. For example, product key "P-1.2-S-abc123"
            // with developer hash "0f9e1d" gives "P-1.2-S-abc123-0f9e1d".
            return base.BuildLicenseKey() + "-" + this.DeveloperHashValue;
        }
        /// <summary>
        /// Parses the license key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        protected override string[] ParseLicenseKey(string key)
        {
            string[] array = base.ParseLicenseKey(key);
            if (array.Length < 5)
            {
                throw new MalformedLicenseException("The developer license key is not long enough.");
            }
            this.DeveloperHashValue = array[4];
            // GetType returns the runtime type even when called through base, so the machine check
            // runs only for exact DeveloperLicense instances and is skipped for subclasses.
            if (base.GetType() == typeof(DeveloperLicense) && this.DeveloperHashValue != this.ComputeDeveloperHash(LicenseValidator.GetMachineSeed()))
            {
                throw new UnverifiedLicenseException("The developer license key will not work for the current computer.");
            }
            return array;
        }

        /// <summary>
        /// Verifies that the license content match the license key.
        /// </summary>
        /// <param name="licenseContents">The license contents.</param>
        /// <param name="licenseKey">The license key.</param>
        protected void VerifyLicenseContents(string licenseContents, string licenseKey)
        {
            // The body is decrypted through the interface directly, not through the virtual
            // wrapper, so an override of GetCryptoTransform does not affect this step.
            string text = this.DecryptLicense(licenseContents, ((ICryptoTransformSource)this).GetCryptoTransform(false));
            text = text.Replace("\r", "");
            string[] array = text.Split(new char[1]
			{
                '\n'
            });
            this.LicenseContents = array[0];
            // The decrypted body is expected to hold at least two lines. The second line must
            // equal the key line exactly.
            string text2 = array[1];
            if (licenseKey != text2)
            {
                throw new UnverifiedLicenseException("The license contents do not match the license key.");
            }
        }
        /// <summary>
        /// Verifies the signature.
        /// </summary>
        /// <param name="licenseBody">The signed license data.</param>
        /// <param name="licenseSignature">The license signature.</param>
        protected void VerifySignature(string licenseBody, string licenseSignature)
        {
            // The signature covers the ASCII bytes of the encrypted Base64 body line as it appears
            // in the file, not the decrypted text.
            byte[] bytes = Encoding.ASCII.GetBytes(licenseBody);
            SHA1 sHA = new SHA1CryptoServiceProvider();
            byte[] rgbHash = sHA.ComputeHash(bytes);
            DSACryptoServiceProvider dSACryptoServiceProvider = new DSACryptoServiceProvider();
            DSASignatureDeformatter dSASignatureDeformatter = new DSASignatureDeformatter(dSACryptoServiceProvider);
            // The deformatter holds the same provider, so importing the public parameters after
            // creating it still applies to the verification.
            dSACryptoServiceProvider.ImportParameters(this.BriderixDSAParameters);
            // Signature text that is not valid Base64 throws FormatException here. The constructor
            // wraps that exception.
            byte[] rgbSignature = Convert.FromBase64String(licenseSignature);
            if (!dSASignatureDeformatter.VerifySignature(rgbHash, rgbSignature))
            {
                throw new UnverifiedLicenseException("The license contents are not properly digitally signed.");
            }
        }
        /// <summary>
        /// Computes the developer hash for the specified seed.
        /// </summary>
        /// <param name="seed">The seed.</param>
        /// <returns></returns>
        protected string ComputeDeveloperHash(uint seed)
        {
            // The input is the four-part product key followed by the seed's four bytes, lowest
            // byte first. For example, seed 0x01020304 appends 04, 03, 02, 01. ComputeCrcHex
            // reduces this to six lowercase hex characters.
            string text = base.BuildLicenseKey();
            byte[] array = new byte[text.Length + 4];
            for (int i = 0; i < text.Length; i++)
            {
                array[i] = Encoding.ASCII.GetBytes(text)[i];
            }
            array[text.Length] = (byte)(seed % 256);
            array[text.Length + 1] = (byte)(seed / 256 % 256);
            array[text.Length + 2] = (byte)(seed / 65536 % 256);
            array[text.Length + 3] = (byte)(seed / 16777216 % 256);
            return this.ComputeCrcHex(array);
        }

        #endregion

        ICryptoTransform ICryptoTransformSource.GetCryptoTransform(bool encrypt)
        {
            // A new provider is made on every call with a fixed key and IV. Triple DES accepts
            // only 16- or 24-byte keys and an 8-byte IV, so those strings must keep those lengths.
            TripleDESCryptoServiceProvider tripleDESCryptoServiceProvider = new TripleDESCryptoServiceProvider();
            byte[] rgbKey = Encoding.ASCII.GetBytes("PLACEHOLDER_KEY1");
            byte[] rgbIV = Encoding.ASCII.GetBytes("IV_PLACE");
            ICryptoTransform result;
            if (encrypt)
            {
                result = tripleDESCryptoServiceProvider.CreateEncryptor(rgbKey, rgbIV);
            }
            else
            {
                result = tripleDESCryptoServiceProvider.CreateDecryptor(rgbKey, rgbIV);
            }
            return result;
        }

        #region Protected Methods

        /// <summary>
        /// Decrypts the specified licence data.
        /// </summary>
        /// <param name="data">The licence data.</param>
        /// <param name="transform">The transform.</param>
        /// <returns></returns>
        protected string DecryptLicense(string data, ICryptoTransform transform)
        {
            try
            {
                MemoryStream stream = new MemoryStream(Convert.FromBase64String(data));
                CryptoStream cryptoStream = new CryptoStream(stream, transform, CryptoStreamMode.Read);
                // The buffer is sized to the Base64 text, which is always longer than the bytes it
                // decodes to. For example, 24 characters decode to 16 ciphertext bytes. Only the
                // bytes actually read are turned into text.
                byte[] array = new byte[data.Length];
                int count = cryptoStream.Read(array, 0, array.Length);
                return Encoding.ASCII.GetString(array, 0, count);
            }
            catch (Exception)
            {
                // Any failure, such as bad Base64 or bad padding, is reported the same way.
                throw new UnverifiedLicenseException("The license contents is corrupt and could not be decrypted.");
            }
        }
        /// <summary>
        /// Gets the crypto transform.
        /// </summary>
        /// <param name="encrypt">if set to <c>true</c> [encrypt].</param>
        /// <returns></returns>
        protected virtual ICryptoTransform GetCryptoTransform(bool encrypt)
        {
            // This is the override point used by LoadFromStream. It forwards to the explicit
            // interface implementation.
            return ((ICryptoTransformSource)this).GetCryptoTransform(encrypt);
        }

        #endregion

        #region Internal Properties

        /// <summary>
        /// Gets the briderix DSA parameters.
        /// </summary>
        /// <value>The briderix DSA parameters.</value>
        protected virtual DSAParameters BriderixDSAParameters
        {
            get
            {
                // Only the public values are set and no private X is given, so this key can verify
                // signatures but cannot create them. The property is virtual, so a subclass can
                // supply a different key.
                DSAParameters result = default(DSAParameters);
                result.P = Convert.FromBase64String("gC5LjDDKZcYPdoAlOUCb/5fzDgZcZSFCDXFagYXzTzZJCeIAXzmf9LpK4Sn7S01+I2FuQWRhJrUHbPOSsvi4Tsfnrf7fjIoTASHCqwhk5h/hykId1P8c8WpvrKeeQTusYkC24bN5E+6UzYUq/aE3ioYA29z/aK6tZiaEOKwwXJc=");
                result.Q = Convert.FromBase64String("xUBwiOFlZEtRGfR4ky/6cPNPHnE=");
                result.G = Convert.FromBase64String("fT4S7TboeNaJ317XpKS6Ipwjti2hF+A4IfPikh3scd9/bPkv/qNuXiuLxfmMhFVQbqN5wXbDbzi/RoNVUUoB9fhnOcnONS+DUZbPxn2VnJzy5pwsepA6Bs/UT5znVMGZyNhWHJYNSrUasRxeCV8fykMFO+KSjP9nCfU6hPpyCnw=");
                result.Y = Convert.FromBase64String("S+7RCynSNC8YHaHWuXH34RH1Mq+dVVP/6wMiI8TBP+1onjNdjWYyXduBm4Mzt9bxGmcDjSrGkUfaaz71B8bGdxtXkeQu8RB7VrFiMumudaaa7QTCBZ49yBNCXP+DjUezJuB8V5MEgZieNGbMc4tNatfDSCPPR6w3pgFupkzUQR0=");
                result.J = Convert.FromBase64String("pluCpwod+DXk4lGYH+OLRG7UGXXRb0/784OX2f6cqYzmFmCrsltyMqkoy9ich3O4XrFGALiFfLgPfDFwNDT4NpcGdiLyQa083ymvfvgFSufi0RKH4J7YybGqnod5m6X+v72NGQDj8TTgANz2");
                result.Seed = Convert.FromBase64String("b1whegm9T1RbzE0EU07ktH0IZpw=");
                byte[] counterBytes = Convert.FromBase64String("Aio=");
                // The two decoded bytes are read in the platform's byte order.
                result.Counter = BitConverter.ToInt16(counterBytes, 0);
                return result;
            }
        }

        #endregion
    }
}

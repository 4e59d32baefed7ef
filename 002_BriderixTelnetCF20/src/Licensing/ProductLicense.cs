using System;
using System.Collections.Generic;
using System.Text;

namespace Licensing
{
    /// <summary>
    /// A key of the form "code-version-serial-hash" whose hash is derived from the first three
    /// parts.
    /// </summary>
    internal class ProductLicense : LicenseKeyInfo
    {
        #region Protected Fields

        protected string ProductCodeValue;
        protected string VersionValue;
        protected string SerialValue;
        protected string ProductHashValue;

        #endregion

        #region Internal Fields

        private static int HashByteCount=3;
        private static ulong HashIterations=10;

        #endregion

        #region Internal Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ProductLicense"/> class from the specified product license.
        /// </summary>
        /// <param name="key">The product license.</param>
        internal ProductLicense(string key) : base(key)
        {
            // Any failed check throws from here, so a constructed instance always holds a verified
            // key.
            ParseLicenseKey(key);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProductLicense"/> class.
        /// </summary>
        protected ProductLicense()
        {
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the product code.
        /// </summary>
        /// <value>The product code.</value>
        public string ProductCode
        {
            get
            {
                return this.ProductCodeValue;
            }
        }
        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <value>The version.</value>
        public string Version
        {
            get
            {
                return this.VersionValue;
            }
        }
        /// <summary>
        /// Gets the major version.
        /// </summary>
        /// <value>The major version.</value>
        public int MajorVersion
        {
            get
            {
                return this.GetVersionPart(this.VersionValue, 0);
            }
        }
        /// <summary>
        /// Gets the minor version.
        /// </summary>
        /// <value>The minor version.</value>
        public int MinorVersion
        {
            get
            {
                return this.GetVersionPart(this.VersionValue, 1);
            }
        }
        /// <summary>
        /// Gets the serial.
        /// </summary>
        /// <value>The serial.</value>
        public string Serial
        {
            get
            {
                return this.SerialValue;
            }
        }
        /// <summary>
        /// Gets the product hash.
        /// </summary>
        /// <value>The product hash.</value>
        public string ProductHash
        {
            get
            {
                return this.ProductHashValue;
            }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Parses the license key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        protected virtual string[] ParseLicenseKey(string key)
        {
            // Fills the four value fields, which the checks below read.
            string[] parts = this.SplitLicenseKey(key);
            string configuration = LicenseValidator.GetBuildConfiguration();
            if (!this.ProductCodeValue.StartsWith(configuration))
            {
                throw new UnverifiedLicenseException("The product license is for another product." + "(" + this.ProductCodeValue + " vs. " + configuration + ")");
            }
            System.Version assemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // Only major and minor must match the assembly, so a key stays valid across build and
            // revision changes.
            if (assemblyVersion.Major != this.MajorVersion || assemblyVersion.Minor != this.MinorVersion)
            {
                throw new UnverifiedLicenseException("The product license is for another version of the product.");
            }
            if (this.ProductHashValue != this.ComputeKeyHash())
            {
                throw new UnverifiedLicenseException("The product license is invalid.");
            }
            return parts;
        }
        /// <summary>
        /// Builds the license key.
        /// </summary>
        /// <returns></returns>
        protected virtual string BuildLicenseKey()
        {
            return this.BuildBaseKey() + "-" + this.ProductHashValue;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Splits the license key into its parts.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        protected string[] SplitLicenseKey(string key)
        {
            string[] parts = key.Split(new char[1]
			{
                '-'
            });
            // Extra parts beyond four are kept in the returned array for subclasses such as
            // DeveloperLicense.
            if (parts.Length < 4)
            {
                throw new MalformedLicenseException("The product license key is not long enough.");
            }
            this.ProductCodeValue = parts[0];
            this.VersionValue = parts[1];
            this.SerialValue = parts[2];
            this.ProductHashValue = parts[3];
            return parts;
        }
        /// <summary>
        /// Builds the license key without the product hash.
        /// </summary>
        /// <returns></returns>
        private string BuildBaseKey()
        {
            return this.ProductCodeValue + "-" + this.VersionValue + "-" + this.SerialValue;
        }
        /// <summary>
        /// Gets a numeric part of a dotted version string.
        /// </summary>
        /// <param name="version">The version string.</param>
        /// <param name="index">The index of the part.</param>
        /// <returns>The part, or 0 if it cannot be read.</returns>
        private int GetVersionPart(string version, int index)
        {
            int result;
            try
            {
                string[] parts = version.Split(new char[1] { '.' });
                // A missing or non-numeric part yields 0, so "5" has minor version 0.
                result = int.Parse(parts[index]);
            }
            catch
            {
                result = 0;
            }
            return result;
        }
        /// <summary>
        /// Returns the product hash.
        /// </summary>
        /// <returns></returns>
        protected string ComputeKeyHash()
        {
            // The serial, version and code all feed the hash, so changing any of them invalidates
            // the key.
            return this.ComputeCrcHex(Encoding.ASCII.GetBytes(this.BuildBaseKey()));
        }
        /// <summary>
        /// Computes a CRC32 based hash as a hexadecimal string.
        /// </summary>
        /// <param name="data">The bytes to compute the hash for.</param>
        /// <returns></returns>
        protected string ComputeCrcHex(byte[] data)
        {
            byte[] bytes = new byte[data.Length];
            // array refers to the caller's buffer, and each round overwrites it; callers must pass
            // a buffer they no longer need.
            byte[] array = data;
            ulong[] array2 = new ulong[256];
            ulong num = 2938327934uL;
            this.BuildCrcTable(array2);
            ulong num2 = 0uL;
            // Ten rounds, each hashing the previous round's output bytes.
            while (num2 < HashIterations)
            {
                this.ComputeCrc(num, array, bytes, array2);
                bytes.CopyTo(array, 0);
                num2 += (ulong)1;
            }
            string text = "";
            // Output is always 6 lowercase hex chars, low nibble first. For example, byte 0x3A
            // gives "a3". Data shorter than 3 bytes makes this loop throw.
            for (int i = 0; i < HashByteCount; i++)
            {
                text += this.ToHexChar((byte)(bytes[i] % 16));
                text += this.ToHexChar((byte)(bytes[i] / 16));
            }
            return text;
        }
        /// <summary>
        /// Generates the CRC32 table.
        /// </summary>
        /// <param name="crcTable">The CRC32 table.</param>
        private void BuildCrcTable(ulong[] crcTable)
        {
            ulong num2 = 0uL;
            while (num2 < 256)
            {
                ulong num = num2;
                for (ulong num3 = 0uL; num3 < 8; num3 += (ulong)1)
                {
                    // The usual shift-right table construction; changing the constant changes
                    // every hash and so every issued key.
                    if (num % 2 == 1)
                    {
                        num = (3988292384uL ^ num >> 1);
                    }
                    else
                    {
                        num >>= 1;
                    }
                }
                crcTable[num2] = num;
                num2 += (ulong)1;
            }
        }
        /// <summary>
        /// Calculates the CRC32 checksum.
        /// </summary>
        /// <param name="crc">The crc.</param>
        /// <param name="bytes">The bytes.</param>
        /// <param name="result">The result.</param>
        /// <param name="crcTable">The CRC table.</param>
        /// <returns></returns>
        private ulong ComputeCrc(ulong crc, byte[] bytes, byte[] result, ulong[] crcTable)
        {
            ulong num2 = crc ^ uint.MaxValue;
            for (uint num3 = 0u; num3 < bytes.Length; num3 += (uint)1)
            {
                num2 = (crcTable[(num2 ^ bytes[num3]) % 256] ^ num2 >> 8);
                // Writes running low bytes from the end of result backwards, so result must be at
                // least as long as bytes. The returned CRC value is not used by ComputeCrcHex.
                result[bytes.Length - num3 - 1] = (byte)(num2 % 256);
            }
            return num2 ^ uint.MaxValue;
        }
        /// <summary>
        /// Converts a value from 0 to 15 to a lowercase hexadecimal digit.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        private char ToHexChar(byte value)
        {
            if (value < 10)
            {
                // 48 is '0' and 97 is 'a'; inputs above 15 give characters beyond 'f'.
                return (char)(value + 48);
            }
            return (char)(value - 10 + 97);
        }

        #endregion
    }
}

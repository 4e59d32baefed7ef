/*
 * Holds a slice of a byte array together with the encoding used to read it as text, and optionally
 * the delimiter that ended the read.
 */
using System;
using System.Text;

namespace Briderix.Common
{
	public class Data
	{
		public	readonly	byte[]		Buffer;
		public	readonly	int		Offset;
		public	readonly	int		Count;
		public	readonly	Encoding		Encoding;
		public	readonly	String	Delimiter;

		public Data()
			:this(new byte[0], 0, 0)
		{
		}

		public Data(byte[] buffer, int offset, int count)
			:this(buffer, offset, count, Encoding.Default)
		{

		}

		public Data(byte[] buffer, int offset, int count, Encoding encoding)
			:this(buffer, offset, count, encoding, null)
		{
			
		}

		/// <summary>
		/// Only internal callers can set Delimiter; the public constructors leave it null and
		/// default to Encoding.Default.
		/// </summary>
		internal Data(byte[] bytes, int offset, int length, Encoding encoding, string delimiter)
		{
			this.Buffer		= bytes;
			this.Offset		= offset;
			this.Count		= length;
			this.Encoding	= encoding;
			this.Delimiter	= delimiter;
		}

		public override string ToString()
		{
			// Decodes just the Count bytes starting at Offset, so bytes outside the slice never
			// appear in the text.
			return 	Encoding.GetString(this.Buffer, this.Offset, this.Count);
		}
	}
}

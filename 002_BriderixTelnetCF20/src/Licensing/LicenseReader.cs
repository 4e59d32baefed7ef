/*
 * Reads a BinaryFormatter-encoded license resource by walking its record stream field by field,
 * without using the formatter. It accepts one exact layout: a two-element object array holding a
 * string and a Hashtable of strings. Each record's type byte is checked by Expect, and any
 * mismatch or read failure is rethrown as a LicenseException carrying the original error. The
 * result holds the string and a Hashtable whose keys are upper-cased.
 */
namespace Licensing
{
	using System;
	using System.IO;
	using System.Text;
	using Briderix.Common;

	internal class LicenseReader : System.IO.BinaryReader
	{
		internal LicenseReader(Stream stream) : base(stream,System.Text.Encoding.UTF8) {}

		internal object[] ReadLicense(object type)
		{
			try
			{
				object[] result = new object[2];
				ReadHeader();
				Expect(BinaryHeaderEnum.ArraySingleObject);
				// Each ReadInt32 right after a record tag reads and discards that record's object
				// id or reference id.
				ReadInt32();
				int typeDataLen = ReadInt32();
				if (typeDataLen != 2)
					throw new FormatException("License should not be of length "+typeDataLen);
				Expect(BinaryHeaderEnum.ObjectString);
				ReadInt32();
				result[0] = ReadString();
				Expect(BinaryHeaderEnum.MemberReference);
				ReadInt32();
				Expect(BinaryHeaderEnum.ObjectWithMapTyped);
				ReadInt32();
				string s = ReadString();
				if (s != "System.Collections.Hashtable")
					throw new FormatException("Unknown Hashtable reference: "+s);
				int kc = ReadInt32();
				// The class record lists kc member names and then one type byte per member; both
				// are skipped, so kc only sets how many to skip.
				for (int i=0; i < kc; i++)
					ReadString();
				for (int i=0; i < kc; i++)
					ReadByte();
				// These fixed fields are read without checking, so any other Hashtable layout
				// misaligns the stream and fails at a later Expect.
				ReadByte();
				ReadByte();
				ReadString();
				ReadString();
				ReadByte();

				// Now deserialize the License Data Table.
				System.Collections.Hashtable ht = new System.Collections.Hashtable();
				result[1] = ht;
				// Fixed Hashtable member values are read and discarded. The two ObjectNull records
				// must be present, and the two member references point to the key and value arrays
				// that follow.
				ReadSingle();
				ReadInt32();
				Expect(BinaryHeaderEnum.ObjectNull);
				Expect(BinaryHeaderEnum.ObjectNull);
				ReadInt32();
				Expect(BinaryHeaderEnum.MemberReference);
				ReadInt32();
				Expect(BinaryHeaderEnum.MemberReference);
				ReadInt32();
				Expect(BinaryHeaderEnum.ArraySingleObject);
				// Keys
				ReadInt32();
				int hv1SizeOfKeys = ReadInt32();
				string[] keys = new string[hv1SizeOfKeys];
				for(int i=0; i<hv1SizeOfKeys; i++)
				{
					Expect(BinaryHeaderEnum.ObjectString);
					ReadInt32();
					keys[i] = ReadString();
				}

				Expect(BinaryHeaderEnum.ArraySingleObject);
				// Values
				ReadInt32();
				int hv1SizeOfValues = ReadInt32();
				// Values are paired with keys by position, so both arrays must have the same
				// length; for example, 3 keys and 2 values fails here.
				if (hv1SizeOfKeys != hv1SizeOfValues)
					throw new FormatException("Hashtable Keys.Count and Values.Count don't match");
				for(int i=0; i<hv1SizeOfValues; i++)
				{
					Expect(BinaryHeaderEnum.ObjectString);
					ReadInt32();
					// Keys are upper-cased, so lookups must use upper case. Two keys differing
					// only in case make Hashtable.Add throw, which surfaces as a LicenseException.
					ht.Add(keys[i].ToUpper(), ReadString());
				}

				Expect(BinaryHeaderEnum.MessageEnd);

				return result;
			}
			catch (Exception e)
			{
				throw new LicenseException(type.GetType(), type, "Failed to deserialize license resource.", e);
			}
		}

		private void ReadHeader()
		{
			Expect(BinaryHeaderEnum.SerializedStreamHeader);
			ReadInt32();
			ReadInt32();
			int majorVersion = ReadInt32();
			// Only a major version of 1 or lower is accepted; the other header integers are read
			// and ignored.
			if (majorVersion > 1)		// We can handle version 1
				throw new FormatException("Serialization version "+majorVersion+" not supported.");
			ReadInt32();
		}

		private void Expect(BinaryHeaderEnum expected)
		{
			// Reads exactly one byte, so every call advances the stream even when it throws.
			BinaryHeaderEnum header = (BinaryHeaderEnum)ReadByte();
			if (header != expected)
				throw new FormatException("Unexpected serialization flag read while deserializing license: " + header.ToString());
		}

#region BinaryHeaderEnum
		[Serializable]
		private enum BinaryHeaderEnum : byte
		{
			SerializedStreamHeader = 0,
			Object = 1,
			ObjectWithMap = 2,
			ObjectWithMapAssemId = 3,
			ObjectWithMapTyped = 4,
			ObjectWithMapTypedAssemId = 5,
			ObjectString = 6,
			Array = 7,
			MemberPrimitiveTyped = 8,
			MemberReference = 9,
			ObjectNull = 10,
			MessageEnd = 11,
			Assembly = 12,
			ObjectNullMultiple256 = 13,
			ObjectNullMultiple = 14,
			ArraySinglePrimitive = 15,
			ArraySingleObject = 16,
			ArraySingleString = 17,
			CrossAppDomainMap = 18,
			CrossAppDomainString = 19,
			CrossAppDomainAssembly = 20,
			MethodCall = 21,
			MethodReturn = 22,
		}
#endregion
	}
}

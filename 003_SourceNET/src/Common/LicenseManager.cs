/*
 * Parses by hand a license resource stored in the .NET binary serialization format, accepting one
 * fixed layout: a two-element object array holding a string and a Hashtable of string keys and
 * values. Each record is checked by its type byte through Deserialize16, and the object ids after
 * each record are read and discarded. Any mismatch, bad count or read past the end becomes a
 * LicenseException naming the licensed object's type.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.Remoting.Messaging;
using System.Security.Permissions;
using System.Security;

namespace Briderix.Support
{
	internal class LicenseReader : BinaryReader
	{
		internal LicenseReader( Stream reader ) : base( reader, System.Text.Encoding.UTF8 )
		{
		}

		internal object[] DeserializeLicense( object licensedObject )
		{
			try
			{
				object[] licResources = new object[2];
				DeserializeHeader();
				Deserialize16( BinaryHeaderEnum.ArraySingleObject );
				ReadInt32();
				// After the header comes the outer array record, and its member count must be
				// exactly 2.
				int memberCount = ReadInt32();
				if ( memberCount != 2 ) throw new FormatException( "License should not be of length " + memberCount );
				Deserialize16( BinaryHeaderEnum.ObjectString );
				ReadInt32();
				licResources[0] = ReadString();
				Deserialize16( BinaryHeaderEnum.MemberReference );
				ReadInt32();
				Deserialize16( BinaryHeaderEnum.ObjectWithMapTyped );
				ReadInt32();
				// Only a Hashtable is accepted as the second element; its member names and
				// per-member type bytes are skipped without checking.
				string hashSetTypeName = ReadString();
				if ( hashSetTypeName != "System.Collections.Hashtable" ) throw new FormatException( "Unknown Hashtable reference: " + hashSetTypeName );
				int HashCount = ReadInt32();
				int j;
				for ( j = 0; j < HashCount; j++ ) ReadString();
				for ( j = 0; j < HashCount; j++ ) ReadByte();
				ReadByte();
				ReadByte();
				ReadString();
				ReadString();
				ReadByte();
				System.Collections.Hashtable licKeys = new Hashtable();
				licResources[1] = licKeys;
				// The Hashtable's scalar members and two null members are skipped. The two member
				// references that follow are taken to point at the key array and the value array
				// read next.
				ReadSingle();
				ReadInt32();
				Deserialize16( BinaryHeaderEnum.ObjectNull );
				Deserialize16( BinaryHeaderEnum.ObjectNull );
				ReadInt32();
				Deserialize16( BinaryHeaderEnum.MemberReference );
				ReadInt32();
				Deserialize16( BinaryHeaderEnum.MemberReference );
				ReadInt32();
				//--- time to read in all the keys
				Deserialize16( BinaryHeaderEnum.ArraySingleObject );
				ReadInt32();
				int keyCount = ReadInt32();
				string[] keys = new string[keyCount];
				int i;
				for ( i = 0; i < keyCount; i++ )
				{
					Deserialize16( BinaryHeaderEnum.ObjectString );
					ReadInt32();
					keys[i] = ReadString();
				}

				Deserialize16( BinaryHeaderEnum.ArraySingleObject );
				ReadInt32();
				int valueCount = ReadInt32();
				if ( keyCount != valueCount ) throw new FormatException( "Hashtable Keys.Count and Values.Count don't match" );
				for ( int k = 0; k < valueCount; k++ )
				{
					Deserialize16( BinaryHeaderEnum.ObjectString );
					ReadInt32();
					// Keys are stored upper-cased, so "abc" and "ABC" collide and Add throws; the
					// catch below turns that into a LicenseException.
					licKeys.Add( keys[k].ToUpper(), ReadString() );
				}

				Deserialize16( BinaryHeaderEnum.MessageEnd );
				return licResources;
			}
			catch ( Exception reason )
			{
				// Every failure, including FormatException and end-of-stream errors, is rethrown
				// with the original as the inner exception.
				throw new Briderix.Common.LicenseException( licensedObject.GetType(), licensedObject, "Failed to deserialize license resource.", reason );
			}
		}

		private void DeserializeHeader()
		{
			Deserialize16( BinaryHeaderEnum.SerializedStreamHeader );
			ReadInt32();
			ReadInt32();
			int nMajorVersion = ReadInt32();
			// The third int is read as the major version, and any value above 1 is rejected.
			if ( nMajorVersion > 1 ) throw new FormatException( "Serialization version " + nMajorVersion + " not supported." );
			ReadInt32();
		}

		/// <summary>
		/// Reads one byte and requires it to equal the expected record type, which keeps the parse
		/// in step with the stream.
		/// </summary>
		private void Deserialize16( BinaryHeaderEnum value )
		{
			BinaryHeaderEnum readValue = ( BinaryHeaderEnum )ReadByte();
			if ( readValue != value ) throw new FormatException( "Unexpected serialization flag read while deserializing license: " + readValue );
		}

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
			MethodReturn = 22
		}
	}
}

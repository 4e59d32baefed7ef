/*
 * Wraps a received byte range together with the encoding that turns it into text, then carries it
 * inside event arguments. Data defaults to an empty buffer and Encoding.Default through its
 * chained constructors. LogData adds a transfer direction. DataEventArgs and LogEventArgs both
 * pass ToString through to the decoded text of the data they wrap.
 */
namespace Briderix.Common
{
   using System;
   using System.Text;

    /// <summary>
    /// The Data object that is passed to the DataArrival event.
   /// </summary>
   public class Data
   {
      /// <summary>
      /// Gets the bytes received from the transmission.
      /// </summary>
      public readonly byte[] Buffer;
      public readonly int Offset;
      public readonly int Count;
      public readonly Encoding Encoding;
      public readonly string Delimiter;
      /// <summary>
      /// Zero offset and count over an empty array, so ToString decodes no characters.
      /// </summary>
      public Data() : this( new byte[0], 0, 0 ) { }
      public Data( byte[] buffer, int offset, int count )
         : this( buffer, offset, count, Encoding.Default )
      { }
      public Data( byte[] buffer, int offset, int count, Encoding encoding )
         : this( buffer, offset, count, encoding, null )
      { }
      /// <summary>
      /// Only this internal constructor can set Delimiter; every public constructor chains here
      /// with null.
      /// </summary>
      internal Data( byte[] buffer, int offset, int count, Encoding encoding, string delimiter ) {
         Buffer = buffer;
         Offset = offset;
         Count = count;
         Encoding = encoding;
         Delimiter = delimiter;
      }
      /// <summary>
      /// Decodes only Count bytes starting at Offset, using the stored encoding. A null Encoding or
      /// a range that runs past Buffer makes this throw.
      /// </summary>
      public override string ToString() {
         return Encoding.GetString( Buffer, Offset, Count );
      }
   }

   /// <summary>
   /// When "ComponentName.DataLog.AutoRead = true", the DataReceived event and the DataLogReceived event will occur.
   /// </summary>
   public class LogData : Data
   {
      public readonly DataDirection Direction;
      /// <summary>
      /// Delimiter is always null for log data.
      /// </summary>
      internal LogData( DataDirection direction, byte[] buffer, int offset, int count, Encoding encoding )
         : base( buffer, offset, count, encoding, null ) {
         Direction = direction;
      }
   }

   public class DataEventArgs : UserStateEventArgs
   {
      public readonly Data Data;
      public DataEventArgs( Data data, object state )
         : base( state ) {
         Data = data;
      }
      /// <summary>
      /// Throws NullReferenceException if the instance was built with a null Data.
      /// </summary>
      public override string ToString() {
         return Data.ToString();
      }
   }
   public class LogEventArgs : EventArgs
   {
      public readonly LogData Data;
      internal LogEventArgs( LogData data ) {
         Data = data;
      }
      public override string ToString() {
         return Data.ToString();
      }
   }
}

/*
 * A Stream in which each overridden member forwards to InnerStream unchanged: reads, writes,
 * flushes, seeking, length, position and close.
 */
namespace Licensing
{
   using System;
   using System.IO;

   internal class StreamWrapper : Stream
   {
      internal Stream InnerStream;

      //Abstract members
      public override bool CanRead { get { return InnerStream.CanRead; } }
      public override bool CanSeek { get { return InnerStream.CanSeek; } }
      public override bool CanWrite { get { return InnerStream.CanWrite; } }

      /// <summary>
      /// Closing the wrapper also closes the inner stream, so the wrapper effectively owns it.
      /// </summary>
      public override void Close( ) { InnerStream.Close( ); }
      public override long Seek( long offset, SeekOrigin origin ) { return InnerStream.Seek( offset, origin ); }
      public override void SetLength( long length ) { this.InnerStream.SetLength( length ); }

      //Virtual members
      public override long Position {
         get { return InnerStream.Position; }
         set { InnerStream.Position = value; }
      }
      public override long Length { get { return InnerStream.Length; } }

      /// <summary>
      /// Rejects a null inner stream at construction rather than failing on first use.
      /// </summary>
      public StreamWrapper( System.IO.Stream innerStream ) {
         if (innerStream == null)
            throw new NullReferenceException( );
         InnerStream = innerStream;
      }

      /// <summary>
      /// Leaves InnerStream null. It must be assigned before any member is used, otherwise each
      /// forwarded call throws NullReferenceException.
      /// </summary>
      public StreamWrapper( )
         : base( ) {
            
      }

      public override int Read( byte[] buffer, int offset, int count ) { return InnerStream.Read( buffer, offset, count ); }
      public override void Write( byte[] buffer, int offset, int count ) { InnerStream.Write( buffer, offset, count ); }
      public override void Flush( ) { InnerStream.Flush( ); }
   }
}

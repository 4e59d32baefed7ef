/*
 * Sequential-layout structs that pass security buffers and certificate chain policy data to native
 * code. SecBufferDesc owns an unmanaged block sized for a given number of SecBuffer entries.
 * SetBuffers marshals a managed array into that block, GetBuffers reads the entries back as
 * copies, and Dispose frees the block. SecBuffer.WriteTo copies the unmanaged bytes a buffer
 * points at into a MemoryStream.
 */
namespace Briderix.Common
{
#region SSL
   using System;
   using System.Runtime.InteropServices;

   [StructLayout(LayoutKind.Sequential)]
   internal struct SecBuffer
   {
      internal int cbBuffer;     // Specifies the size, in bytes, of the buffer.
      internal BufferType BufferType;  // Type of the buffer
      internal IntPtr pvBuffer; // Pointer to the buffer.

      /// <summary>
      /// pvBuffer must point to at least cbBuffer readable bytes. They are copied into a managed
      /// array first because MemoryStream cannot read from a pointer.
      /// </summary>
      internal void WriteTo( System.IO.MemoryStream stream ) {
         byte[] bytes = new byte[cbBuffer];
         Marshal.Copy( pvBuffer, bytes, 0, cbBuffer );
         stream.Write( bytes, 0, cbBuffer );
      }
   }

   // The SecBufferDesc structure describes an array of one or more SecBuffer structures. Many security functions take this structure as a parameter.
   [StructLayout(LayoutKind.Sequential)]
   internal struct SecBufferDesc : IDisposable
   {
      private uint ulVersion; // Version number
      private uint cBuffers;  // Number of buffers
      private IntPtr pvBuffers; // Pointer to array of buffers

      internal SecBufferDesc( int bufferSize ) {
         ulVersion = 0;
         cBuffers = (uint)bufferSize;
         // The memory is uninitialised until SetBuffers runs, and it stays allocated until Dispose
         // is called.
         pvBuffers = Marshal.AllocHGlobal( Marshal.SizeOf( typeof( SecBuffer ) ) * bufferSize );
      }

      internal void SetBuffers( SecBuffer[] secBuffers ) {
         // Entry i sits at pvBuffers plus i times the struct size. secBuffers needs at least
         // cBuffers items or the indexing throws. fDeleteOld is false because the target memory
         // holds no earlier structure to release.
         for (int i = 0; i < cBuffers; i++)
            Marshal.StructureToPtr( secBuffers[i], new IntPtr( pvBuffers.ToInt64( ) + ( Marshal.SizeOf( typeof( SecBuffer ) ) * i ) ), false );
      }

      /// <summary>
      /// Returns fresh copies; changing them does not touch the unmanaged memory until SetBuffers
      /// is called again.
      /// </summary>
      internal SecBuffer[] GetBuffers( ) {
         SecBuffer[] buffers = new SecBuffer[cBuffers];
         for (int i = 0; i < cBuffers; i++)
            buffers[i] = (SecBuffer)Marshal.PtrToStructure( new IntPtr( pvBuffers.ToInt64( ) + ( Marshal.SizeOf( typeof( SecBuffer ) ) * i ) ), typeof( SecBuffer ) );

         return buffers;
      }

      /// <summary>
      /// Zeroing the pointer makes a repeated Dispose on this same value a no-op. Because this is a
      /// struct, other copies still hold the old pointer.
      /// </summary>
      public void Dispose( ) {
         if (pvBuffers != IntPtr.Zero) {
            Marshal.FreeHGlobal( pvBuffers );
            pvBuffers = IntPtr.Zero;
         }
      }
   }

   [StructLayout(LayoutKind.Sequential)]
   internal struct CERT_CHAIN_POLICY_PARA
   {
      internal uint cbSize;
      internal uint dwFlags;
      internal byte[] pvExtraPolicyPara;

      /// <summary>
      /// The size argument is ignored; cbSize is taken from the marshalled size of the struct
      /// itself.
      /// </summary>
      internal CERT_CHAIN_POLICY_PARA( int size ) {
         cbSize = (uint)Marshal.SizeOf( typeof( CERT_CHAIN_POLICY_PARA ) );
         dwFlags = 0;
         pvExtraPolicyPara = null;
      }
   }

   [StructLayout(LayoutKind.Sequential)]
   internal struct CERT_CHAIN_POLICY_STATUS
   {
      internal uint cbSize;
      internal CertificateChainErrors dwError;
      internal int lChainIndex;
      internal int lElementIndex;
      internal byte[] pvExtraPolicyStatus;
      /// <summary>
      /// As in the policy parameter struct, size is ignored and cbSize comes from the marshalled
      /// struct size.
      /// </summary>
      private CERT_CHAIN_POLICY_STATUS( int size ) {
         cbSize = (uint)Marshal.SizeOf( typeof( CERT_CHAIN_POLICY_STATUS ) );
         dwError = 0;
         lChainIndex = 0;
         lElementIndex = 0;
         pvExtraPolicyStatus = null;
      }
   }
#endregion
}

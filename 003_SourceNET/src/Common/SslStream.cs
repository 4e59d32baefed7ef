/*
 * LoggingStream passes reads and writes through to the inner stream. When the owning TcpBase has
 * logging enabled, it also raises a log event carrying the bytes actually transferred in each
 * direction.
 */
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using Briderix.Common;

namespace Briderix.Support
{
	internal class LoggingStream : FilterStream
	{
		private readonly TcpBase _tcpBase;

		internal LoggingStream( TcpBase tcpBase, Stream innerStream ) : base( innerStream )
		{
			_tcpBase = tcpBase;
		}

		public override int Read( byte[] buffer, int offset, int count )
		{
			int bytesRead = _outStream.Read( buffer, offset, count );
			if ( _tcpBase.EnableLogEvent ) _tcpBase.RaiseLog( new LogData( DataDirection.In, buffer, offset, bytesRead, _tcpBase.Encoding ) );
			return bytesRead;
		}

		public override void  Write( byte[] buffer, int offset, int count )
		{
			_outStream.Write( buffer, offset, count );
			if ( _tcpBase.EnableLogEvent ) _tcpBase.RaiseLog( new LogData( DataDirection.Out, buffer, offset, count, _tcpBase.Encoding ) );
		}

		public override void Close()
		{
			// Closing closes the owning TcpBase, not only the inner stream.
			_tcpBase.Close();
		}
	}
}

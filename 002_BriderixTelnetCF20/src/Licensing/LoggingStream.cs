/*
 * Passes reads and writes to the inner stream and, when the owner's EnableLogEvent is on, raises a
 * log event with the bytes moved and their direction. Close closes the owner rather than just the
 * inner stream.
 */
namespace Licensing
{
	using System.IO;
	using Briderix.Common;

	internal class LoggingStream : StreamWrapper
	{
		private readonly TcpBase _Owner;

		internal LoggingStream(TcpBase owner, Stream stream) : base(stream)
		{
			this._Owner = owner;
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			int read = this.InnerStream.Read(buffer, offset, count);
			if (this._Owner.EnableLogEvent)
				this._Owner.RaiseLog(new LogData(DataDirection.In, buffer, offset, read, this._Owner.Encoding));
			return read;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			this.InnerStream.Write(buffer, offset, count);
			if (this._Owner.EnableLogEvent)
				this._Owner.RaiseLog(new LogData(DataDirection.Out, buffer, offset, count, this._Owner.Encoding));
		}

		public override void Close()
		{
			this._Owner.Close();
		}
	}
}

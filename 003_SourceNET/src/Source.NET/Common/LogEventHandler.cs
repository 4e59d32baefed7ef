/*
 * Event arguments wrapping one LogData; ToString returns its decoded text.
 */
using System;

namespace Briderix.Common
{
	public class LogEventArgs : EventArgs
	{
		public	readonly LogData	Data;

		internal LogEventArgs(LogData data)
		{
			this.Data = data;
		}

		public override string ToString()
		{
			return this.Data.ToString();
		}
	}
}

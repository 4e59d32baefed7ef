/*
 * A Data block tagged with the direction it travelled; its delimiter is always null.
 */
using System.Text;

namespace Briderix.Common
{
	public class LogData : Data
	{
		public	readonly DataDirection Direction;

		internal LogData(DataDirection direction, byte[] bytes, int offset, int length, Encoding encoding) : base(bytes, offset, length, encoding, null)
		{
			this.Direction	= direction;
		}
	}
}

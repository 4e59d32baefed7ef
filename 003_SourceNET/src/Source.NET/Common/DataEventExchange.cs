/*
 * Event arguments carrying a received Data block plus the caller's state object; ToString decodes
 * the data.
 */
namespace Briderix.Common
{
	public class DataEventArgs : UserStateEventArgs
	{
		public	readonly Data	Data;

		public DataEventArgs(Data data, object state) : base(state)
		{
			this.Data = data;
		}

		public override string ToString()
		{
			return this.Data.ToString();
		}
	}
}

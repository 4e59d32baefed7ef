/*
 * OptionEventArgs hands event handlers the Option whose state just changed.
 */
using System;

namespace Briderix.Telnet
{
	public class OptionEventArgs : EventArgs
	{
		private Option _option;

		internal OptionEventArgs(Option option) : base()
		{
			_option = option;
		}

		public Option Option
		{
			get { return _option; }
		}	
	}
}

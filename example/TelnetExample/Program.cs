using System;
using Briderix.Telnet;

namespace TelnetExample
{
	/// <summary>
	/// Logs in to a Telnet server, runs one command and prints what it wrote.
	/// </summary>
	internal static class Program
	{
		private static int Main(string[] args)
		{
			if (args.Length != 6)
			{
				Console.Error.WriteLine("usage: TelnetExample host port username password command prompt");
				return 2;
			}
			Telnet telnet = new Telnet();
			telnet.ServerPort = int.Parse(args[1]);
			telnet.Connect(args[0]);
			Console.Write(telnet.Login(args[2], args[3], args[5]));
			telnet.Write(args[4] + "\r\n");
			Console.Write(telnet.Read(args[5]));
			telnet.Close();
			return 0;
		}
	}
}

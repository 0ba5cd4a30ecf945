using System;

namespace EventServer
{
	/// <summary>
	/// Does the softphone's part: connects to the center computer, prints its events and errors
	/// until Enter is pressed, then stops listening and disconnects.
	/// </summary>
	internal class Program
	{
		/// <summary>
		/// Arguments: the center computer's host:port, and the agent id, which may be left out.
		/// </summary>
		private static void Main(string[] args)
		{
			string server = args[0];
			string agentID = args.Length > 1 ? args[1] : null;
			int rpcHandle = 0;
			int ret = EventAPI.USE_ConnectToAgent(server, ref rpcHandle);
			if (ret != 0)
			{
				Console.WriteLine("Cannot connect to " + server + ": code " + ret);
				return;
			}
			EventServer eventServer = new EventServer();
			eventServer.WLog = true;
			eventServer.OnMessageEx += (ref int type, ref int qualifier, ref string ani, ref string dnis, ref string msg) =>
				Console.WriteLine("Event " + type + "  qualifier " + qualifier + "  ANI " + ani + "  DNIS " + dnis + "  message " + msg);
			eventServer.OnError += (ref int code, ref string description) => Console.WriteLine("Error code " + code);
			// The stand-in does not use the event handle.
			eventServer.StartListen(server, rpcHandle, 1, agentID);
			Console.WriteLine("Listening to " + server + "; press Enter to stop.");
			Console.ReadLine();
			eventServer.StopListen();
			EventAPI.USE_DisconnectAgent(rpcHandle);
		}
	}
}

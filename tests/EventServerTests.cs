/*
 * Tests EventServer against a loopback TcpListener acting as the center computer. The constructor
 * connects through EventAPI, accepts that connection as center, and routes OnMessageEx and OnError
 * into blocking queues. Each test writes newline-ended, pipe-separated lines to center and waits
 * on the queues, so events are checked in arrival order from the listening thread.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace EventServer
{
	/// <summary>
	/// Plays the center computer with a TcpListener behind the stand-in AgentInterfaceDll.dll and
	/// drives EventServer as a softphone does.
	/// </summary>
	public class EventServerTests : IDisposable
	{
		/// <summary>
		/// Fields are type, qualifier, ANI, DNIS and message, the order the OnMessageEx handler
		/// joins them, so a raised event equals the line sent.
		/// </summary>
		private const string Ringing = "3|1|13800000000|8001|Ringing";
		/// <summary>
		/// Port 0 lets the system pick a free port, which the constructor reads back to build
		/// server.
		/// </summary>
		private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		private readonly Socket center;
		private readonly string server;
		private readonly int rpcHandle;
		private readonly EventServer eventServer = new EventServer();
		private readonly BlockingCollection<string> events = new BlockingCollection<string>();
		private readonly BlockingCollection<Tuple<int, string>> errors = new BlockingCollection<Tuple<int, string>>();

		public EventServerTests()
		{
			listener.Start();
			server = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
			Assert.Equal(0, EventAPI.USE_ConnectToAgent(server, ref rpcHandle));
			// Called after the connect, AcceptSocket returns the pending connection instead of
			// blocking.
			center = listener.AcceptSocket();
			eventServer.OnMessageEx += (ref int type, ref int qualifier, ref string ani, ref string dnis, ref string msg) =>
				events.Add(type + "|" + qualifier + "|" + ani + "|" + dnis + "|" + msg);
			eventServer.OnError += (ref int code, ref string description) => errors.Add(Tuple.Create(code, description));
		}

		public void Dispose()
		{
			eventServer.StopListen();
			center.Close();
			listener.Stop();
		}

		private void Send(string lines)
		{
			center.Send(Encoding.ASCII.GetBytes(lines));
		}

		private static T Next<T>(BlockingCollection<T> raised)
		{
			// A 5000 ms timeout fails the test on a missed event instead of hanging it.
			Assert.True(raised.TryTake(out T item, 5000), "nothing raised");
			return item;
		}

		private Thread ListenThread()
		{
			// Reads the private eventThread field; null means no listening thread was started.
			return (Thread)typeof(EventServer).GetField("eventThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(eventServer);
		}

		[Fact]
		public void StartListenRaisesEachEventInOrderUntilLogout()
		{
			eventServer.StartListen(server, rpcHandle, 1, "1001");
			Send(Ringing + "\n4|2|13900000000||Answered\n");
			Assert.Equal(Ringing, Next(events));
			Assert.Equal("4|2|13900000000||Answered", Next(events));
			// Closing the center's side ends the stream, so the listening thread must finish
			// within five seconds without raising OnError.
			center.Close();
			Assert.True(ListenThread().Join(5000));
			Assert.Empty(errors);
		}

		[Fact]
		public void StartListenWithoutArgumentsUsesTheProperties()
		{
			eventServer.ServerIP = server;
			eventServer.RpcHandler = rpcHandle;
			eventServer.EvtHandle = 1;
			eventServer.StartListen();
			Send(Ringing + "\n");
			Assert.Equal(Ringing, Next(events));
		}

		[Fact]
		public void ClosedConnectionRaisesOnError()
		{
			// Listening on an already disconnected handle must raise OnError with a nonzero code
			// and a null description.
			Assert.Equal(0, EventAPI.USE_DisconnectAgent(rpcHandle));
			eventServer.StartListen(server, rpcHandle, 1, "1001");
			Tuple<int, string> error = Next(errors);
			Assert.NotEqual(0, error.Item1);
			Assert.Null(error.Item2);
		}

		[Fact]
		public void StopListenStopsDeliveryUntilStartedAgain()
		{
			eventServer.StartListen(server, rpcHandle, 1, "1001");
			eventServer.StopListen();
			Send(Ringing + "\n");
			// Nothing may arrive while stopped; the unread line is delivered once StartListen
			// resumes with the earlier settings.
			Assert.False(events.TryTake(out _, 1000));
			eventServer.StartListen();
			Assert.Equal(Ringing, Next(events));
		}

		[Fact]
		public void WLogWritesTheDaysLog()
		{
			string fileName = AppDomain.CurrentDomain.SetupInformation.ApplicationBase +
				@"PlugIns\SoftPhone\Log\EventServer" + DateTime.Now.ToString("yyMMdd") + ".log";
			// Deleting today's log first keeps an earlier run's lines from passing the checks.
			File.Delete(fileName);
			eventServer.WLog = true;
			eventServer.StartListen(server, rpcHandle, 1, "1001");
			Send(Ringing + "\n");
			Next(events);
			eventServer.StopListen();
			string log = File.ReadAllText(fileName);
			Assert.Contains("; EventServer Start", log);
			Assert.Contains("; ANI: 13800000000   DNIS: 8001   EventQualifier: 1" + Environment.NewLine, log, StringComparison.Ordinal);
			Assert.Contains("; EventServer Stop", log);
		}

		[Fact]
		public void InvalidArgumentsAreRejected()
		{
			Assert.Throws<ArgumentNullException>(() => eventServer.StartListen(null, rpcHandle, 1, "1001"));
			Assert.Throws<ArgumentNullException>(() => eventServer.StartListen(" ", rpcHandle, 1, "1001"));
			Assert.Throws<ArgumentException>(() => eventServer.StartListen(server, rpcHandle, 0, "1001"));
			Assert.Throws<ArgumentNullException>(() => eventServer.ServerIP = "");
			Assert.Throws<ArgumentException>(() => eventServer.EvtHandle = 0);
			// An rpc handle of 0 throws nothing but starts no thread.
			eventServer.StartListen(server, 0, 1, "1001");
			Assert.Null(ListenThread());
		}
	}
}

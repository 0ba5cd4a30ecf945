/*
 * Declares native calls to connect to an agent server, poll it for one agent event and disconnect,
 * plus two return codes that the poller handles specially. AgentEvent is the record the poll
 * fills.
 */
using System.Runtime.InteropServices;

namespace EventServer
{
	internal class EventAPI
	{
		
        public const int ERR_AGENT_EVENT_EMPTY		 = 0x0200001A;
        public const int ERR_AGENT_ALREADY_LOGOUT    = 0x0200001C;

		[DllImport("AgentInterfaceDll.dll",CharSet=CharSet.Ansi)]
		public static extern  int USE_ConnectToAgent(string pszServer,ref  int rpcHandle); 
		[DllImport("AgentInterfaceDll.dll",CharSet=CharSet.Ansi)]
		public static extern int USE_DisconnectAgent(int rpcHandle); 
		[DllImport("AgentInterfaceDll.dll",CharSet=CharSet.Ansi)]
		public static extern int USE_GetAgentEvent(int rpcHandle,int hEventHandle,ref AgentEvent ptrEvent); 
	}
	public struct AgentEvent{
		public int eAgentEventType;
		public int eEventQualifier;
		/// <summary>
		/// Each buffer must be allocated at exactly its SizeConst length before marshaling.
		/// EventThreadProc does this once, at 16, 16 and 128 bytes.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray,SizeConst=16)] 
		public byte[] strANI;
		[MarshalAs(UnmanagedType.ByValArray,SizeConst=16)] 
		public byte[] strDNIS;
		[MarshalAs(UnmanagedType.ByValArray,SizeConst=128)] 
		public byte[] EventMsg;
	
	};
}

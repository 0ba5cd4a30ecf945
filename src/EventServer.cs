/*
 * Polls the native agent API on a background thread every 200 ms and turns each event into strings
 * for OnMessageEx. The already-logout code ends the loop, the empty-event code is ignored, and any
 * other failure goes to OnError. StartListen stores and checks the handles, opens the optional log
 * and starts the thread if it is not already running. StopListen sets the stop flag, waits up to
 * 10 seconds and closes the log. The listen thread reads log and logOpen under logLock while
 * StartListen and StopListen change them.
 */
using System;
using System.Threading;
using System.Text;

namespace EventServer
{
	/// <summary>
	/// 此类可以响应电话机的摘机、挂机等中心计算机事件
	/// </summary>
	public class EventServer
	{
        /// <summary>
		/// 表示将处理中心计算机事件的方法。 
		/// </summary>
		public event MessageEventHandler OnMessageEx;
	
	    /// <summary>
		/// 表示将处理中心计算机错误信息的方法
		/// </summary>
		public event ErrorEventHandler OnError; 

		private string serverIP;
		private int evtHandle;
		private int rHandle;
		/// <summary>
		/// One struct is reused for every poll. The listen thread allocates its buffers once and
		/// zeroes them before each call.
		/// </summary>
		private AgentEvent agentEvent;
		private Thread eventThread;
		// 监听线程结束标志
		private bool stopGetEvent;
		private string agentID;
		private Log log ;
		private bool wLog ;
		/// <summary>
		/// Becomes true when StartListen runs with WLog set and false again in StopListen. The log
		/// is written only while it is true.
		/// </summary>
		private bool logOpen;
		// Guards log and logOpen, which the listen thread reads while StartListen and StopListen change them
		private object logLock = new object();
		/// <summary>
		/// 默认的构造函数
		/// </summary>
		public EventServer()
		{
			agentEvent = new AgentEvent();
		}
		/// <summary>
		/// 监听线程的监听函数
		/// </summary>
		private void  EventThreadProc()
		{
			int ret ;
			agentEvent.strANI = new byte[16];
			agentEvent.strDNIS = new byte[16];
			agentEvent.EventMsg = new byte[128] ;
	
			while(!stopGetEvent)
			{
				ret  = -100;
				string sDescription = null;	

				// Clearing before each call keeps bytes from the previous event out of the decoded
				// strings if this call leaves any of them untouched.
				agentEvent.eAgentEventType = 0;
				agentEvent.eEventQualifier = 0;
				for ( int i = 0 ; i < 16 ; i ++ )
				{
					agentEvent.strANI[i] = 0;
					agentEvent.strDNIS[i] = 0;
				}
				for( int i = 0 ; i < 128 ; i ++ )
					agentEvent.EventMsg[i] = 0 ;


				ret =EventAPI.USE_GetAgentEvent(rHandle,evtHandle,ref agentEvent);


				if ( ret == 0)
				{
					// Decodes with the system default code page and trims trailing NULs, so "1234"
					// followed by 12 zero bytes becomes "1234".
					string ANI = Encoding.Default.GetString(agentEvent.strANI).TrimEnd('\0');
					string DNIS = Encoding.Default.GetString(agentEvent.strDNIS).TrimEnd('\0');
					string sEvtMsg = Encoding.Default.GetString(agentEvent.EventMsg).TrimEnd('\0');	
					lock (logLock)
						if (logOpen) log.WriteLog("ANI: " + ANI + "   DNIS: " + DNIS + "   EventQualifier: " + agentEvent.eEventQualifier.ToString());

					// ANI, DNIS and sEvtMsg are locals, so a handler's changes to them are lost.
					// Changes to the type and qualifier land in agentEvent and are zeroed on the
					// next poll.
					if (OnMessageEx !=null)
						OnMessageEx(ref agentEvent.eAgentEventType,ref agentEvent.eEventQualifier,ref ANI,ref DNIS,ref sEvtMsg);
			
				}
				else if(ret == EventAPI.ERR_AGENT_ALREADY_LOGOUT)
				{
					// The loop ends after the sleep below. The log stays open until StopListen is
					// called.
					stopGetEvent = true;
				}
				else if(ret != EventAPI.ERR_AGENT_EVENT_EMPTY)
				{
						
					if(OnError != null)
							 OnError(ref ret,ref sDescription);
				}
				// The pause also applies after errors, so a failing call is retried at most five
				// times a second.
				Thread.Sleep(200);
			}
		}

		/// <summary>
		/// 开始监听事件。
		/// </summary>
		/// <param name="ServerIP">中心计算机的IP地址或服务名。</param> 
		/// <param name="rpcHandler">EventAPI.USE_ConnectToAgent返回的API句柄。</param> 
		/// <param name="EvtHandle">EventAPI.USE_GetAgentEvent使用的事件句柄。</param> 
		public void StartListen(string ServerIP,int rpcHandler,int EvtHandle,string agentID)
		{
			// The checks throw one after another, so a zero EvtHandle throws after serverIP and
			// rHandle have already been replaced. A zero rpcHandler is not checked here; it only
			// stops the thread from starting, without any error.
			this.serverIP = this.CheckServerIP(ServerIP);
			this.rHandle = rpcHandler;
			this.evtHandle = this.CheckEvtHandle(EvtHandle);
			this.agentID = agentID;

			if (serverIP!=null && evtHandle!=0 && rHandle!=0)
			{
				stopGetEvent = false;
				if (wLog) 
					lock (logLock)
					{
						// An already open log is reused, so a repeated StartListen keeps writing
						// to the same file.
						if (!logOpen) log = new Log();
						logOpen = true;
						log.WriteLog("EventServer Start");
					}
				// If the earlier thread is still alive, for example after StopListen timed out,
				// resetting stopGetEvent above keeps it running instead of starting a second one.
				if (eventThread==null || !eventThread.IsAlive)
				{
					//创建新线程
					eventThread = new Thread(new ThreadStart(EventThreadProc));
					//开启线程
					eventThread.Start();
				}
			}
			}

		/// <summary>
		/// 开始监听事件。
		/// </summary>
		public void StartListen()
		{
			// Uses the values set through the properties and does nothing if any of them is
			// missing.
			if (serverIP!=null && evtHandle!=0 && rHandle!=0)
			{
				stopGetEvent = false;
				if (wLog) 
					lock (logLock)
					{
						if (!logOpen) log = new Log();
						logOpen = true;
						log.WriteLog("EventServer Start");
					}
				if (eventThread==null || !eventThread.IsAlive)
				{
					//创建新线程
					eventThread = new Thread(new ThreadStart(EventThreadProc));
					//开启线程
					eventThread.Start();
				}

			}

		}
		/// <summary>
		/// 停止监听事件。
		/// </summary>
		public void StopListen()
		{
			// The thread sees the flag only after its current native call and its 200 ms sleep
			// have finished.
			stopGetEvent = true;
			//等待线程结束，最长10秒
			if (eventThread != null)
				eventThread.Join(10000);
			// The log is closed even if Join timed out. The lock keeps the thread from writing
			// while it closes.
			lock (logLock)
				if (logOpen)
				{
					logOpen = false;
					log.WriteLog("EventServer Stop");
					log.StopLog();
				}
			return  ;
		}
		/// <summary>
		/// 中心计算机的IP地址或服务名。
		/// </summary>
		public string ServerIP
		{
			get
			{
				return serverIP;
			}
			set
			{
				serverIP = this.CheckServerIP(value);
			}
		}

		/// <summary>
		/// EventAPI.USE_ConnectToAgent返回的API句柄。
		/// </summary>
		public int RpcHandler
		{
			get
			{
				return rHandle; 
			}
			set
			{ 
			 // Not checked here, unlike EvtHandle and ServerIP.
			 rHandle = value; 
			}
		}

		/// <summary>
		/// EventAPI.USE_GetAgentEvent使用的事件句柄
		/// </summary>
		public int EvtHandle
		{
			get
			{
				return evtHandle;
			}
			set
			{
				evtHandle = CheckEvtHandle(value);
			}
			
		}

		public string AgentID
		{
			get
			{
				return agentID;
			}
			set
			{
				agentID = value;
			}
			 
		}
		/// <summary>
		/// 获得或设置写中控事件日志的标志，true写日志，false不写日志。默认不写
		/// </summary>
		public bool WLog
		{
			get
			{
				return wLog;
			}
			set
			{
				// Read only when StartListen runs, so a change takes effect on the next start.
				wLog = value;
			} 
		}
		 
		private string CheckServerIP(string ServerIP)
		{
			// A string of only whitespace counts as missing.
			if (ServerIP == null || ServerIP.Trim().Length == 0) 
				throw new ArgumentNullException("ServerIP","无效的服务名称。");
			return ServerIP;
		}

		private int CheckEvtHandle(int EvtHandle)
		{
			if (EvtHandle == 0)
				throw new ArgumentException("无效的事件句柄。","EvtHandle");
			return EvtHandle;
		}

 

	}
	/// <summary>
	/// 表示将处理事件的方法。 
	/// </summary>
	public delegate void MessageEventHandler(ref int EventType, ref int EventQualifier, ref string strANI,ref string strDNIS,ref string EventMsg);	

	
	/// <summary>
	/// 表示将处理事件错误信息的方法。 
	/// </summary>
	public delegate void ErrorEventHandler(ref int ErrorCode , ref string ErrDes);	
	
}

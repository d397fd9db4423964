/*
 * Tracks whether a licence server grants a licence and, when it does not, runs a timed demo
 * instead. Init creates a licence watch that checks the server once before returning and then
 * every second on a background thread. The watch calls back through function pointers into
 * ThreadNotify_LicenseGot or ThreadNotify_LicenseLost. If no grant has arrived by the time the
 * watch is created, a demo starts, and a second background thread polls ThreadNotify_CheckDemo.
 * The flags are read by the public getters across these threads, with the demo times guarded by
 * m_cDemoLock, and Dispose or the finalizer stops both threads.
 */
using System;

namespace BelteRen
{
	public partial class WebLicence : IDisposable
	{
		/// <summary>
		/// Only sets defaults, so no thread runs and no event fires until Init. The three delegates
		/// are built here and kept in fields so they stay reachable while the notify threads call
		/// them through function pointers.
		/// </summary>
		public unsafe WebLicence()
		{
			this.m_pcCM = null;
			this.m_pcDemoThread = null;
			this.m_nLicClients = 1;
			this.m_bWriteServer = false;
			this.m_bLight = false;
			this.m_bLicenseOK = false;
			this.m_cDemoLock = new System.Object();
			this.m_bDemo = false;
			this.m_bDemoExpired = false;
			this.m_DelegateLicenseLost = new ThreadNotifyDelegate(this.ThreadNotify_LicenseLost);
			this.m_DelegateLicenseGot = new ThreadNotifyDelegate(this.ThreadNotify_LicenseGot);
			this.m_DelegateCheckDemo = new ThreadNotifyDelegate(this.ThreadNotify_CheckDemo);
		}

		/// <summary>
		/// Starts the licence watch, which asks the licence server at once; without a licence the
		/// demo is activated and the demo thread started. Subscribe to the events before calling it.
		/// </summary>
		public unsafe void Init()
		{
			// Create runs the first server check before it returns, so a grant has already set
			// m_bLicenseOK, and raised LicenceGot on this thread, by the time the test below runs.
			this.m_pcCM = CD_CCodeMeter.Create(System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(this.m_DelegateLicenseLost), System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(this.m_DelegateLicenseGot));
			if (!this.m_bLicenseOK)
			{
				this.ActivateDemo();
				// Demo polling starts only when Init finds no licence, so a licensed start never
				// creates this thread.
				this.m_pcDemoThread = CD_CThread.Create(System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(this.m_DelegateCheckDemo));
			}
		}

		/// <summary>
		/// These are raised from the notify callbacks, usually on background threads, although
		/// LicenceGot can also fire on the thread calling Init.
		/// </summary>
		public virtual event LicenceEventHandler LicenceLost;
		public virtual event LicenceEventHandler LicenceGot;
		public virtual event LicenceEventHandler DemoExpired;

		private void DisposeNative()
		{
			this.ReleaseResources();
		}

		/// <summary>
		/// Succeeds only for an expired demo whose renewal wait is over. For example, a demo
		/// started at 12:00 expires at 12:30; at 12:35 the countdown gives 300 and this returns
		/// false, and from 12:40 it gives 0, so the demo restarts with new end times.
		/// </summary>
		public bool RenewDemoPeriod()
		{
			bool result = this.m_bDemo && this.m_bDemoExpired && this.GetSecondsToDemoRenewal() == 0;
			if (result)
			{
				this.ActivateDemo();
			}
			return result;
		}
		public int GetMaxClients()
		{
			return this.m_nLicClients;
		}
		public bool IsWriteAllowed()
		{
			return this.m_bWriteServer;
		}
		public bool IsLicensed()
		{
			return this.m_bLicenseOK;
		}
		public bool IsDemo()
		{
			return this.m_bDemo;
		}
		public bool IsDemoExpired()
		{
			return this.m_bDemoExpired;
		}
		/// <summary>
		/// Counts down from demo expiry to the renewal time, and returns 0 when no expired demo
		/// exists. The cast truncates, so 0.9 s remaining reads as 0.
		/// </summary>
		public int GetSecondsToDemoRenewal()
		{
			System.DateTime now;
			int diff = 0;
			now = System.DateTime.Now;
			System.Threading.Monitor.Enter(this.m_cDemoLock);
			try
			{
				if (this.m_bDemo && this.m_bDemoExpired && now < this.m_dtDemoRenewalEnd)
				{
					System.TimeSpan span = this.m_dtDemoRenewalEnd - now;
					diff = (int)span.TotalSeconds;
				}
			}
			finally
			{
				System.Threading.Monitor.Exit(this.m_cDemoLock);
			}
			return diff;
		}
		/// <summary>
		/// Returns 0 once the demo has expired, has passed its end or is not running. CheckDemo
		/// treats 0 as expiry, so expiry is flagged when less than one second remains.
		/// </summary>
		public int GetSecondsToDemoExpiry()
		{
			System.DateTime now;
			int diff = 0;
			now = System.DateTime.Now;
			System.Threading.Monitor.Enter(this.m_cDemoLock);
			try
			{
				if (this.m_bDemo && !this.m_bDemoExpired && now < this.m_dtDemoEnd)
				{
					System.TimeSpan span = this.m_dtDemoEnd - now;
					diff = (int)span.TotalSeconds;
				}
			}
			finally
			{
				System.Threading.Monitor.Exit(this.m_cDemoLock);
			}
			return diff;
		}

		protected virtual void raise_LicenceLost()
		{
			// Reading the event into a local first means a concurrent unsubscribe cannot leave a
			// null between the test and the call.
			LicenceEventHandler handler = this.LicenceLost;
			if (handler != null)
			{
				handler.Invoke();
			}
		}
		protected virtual void raise_LicenceGot()
		{
			LicenceEventHandler handler = this.LicenceGot;
			if (handler != null)
			{
				handler.Invoke();
			}
		}
		protected virtual void raise_DemoExpired()
		{
			LicenceEventHandler handler = this.DemoExpired;
			if (handler != null)
			{
				handler.Invoke();
			}
		}

		/// <summary>
		/// Fires only on a change away from licensed, so a refusal while already unlicensed, such
		/// as the first check in Init, raises nothing. The demo is not restarted here.
		/// </summary>
		private void ThreadNotify_LicenseLost()
		{
			if (this.m_bLicenseOK)
			{
				this.m_bLicenseOK = false;
				this.raise_LicenceLost();
			}
		}
		/// <summary>
		/// Fires only on a change to licensed, so a server granting every second raises the event
		/// once.
		/// </summary>
		private void ThreadNotify_LicenseGot()
		{
			if (!this.m_bLicenseOK)
			{
				this.ActivateLicenced();
				this.raise_LicenceGot();
			}
		}
		/// <summary>
		/// Runs every second on the demo thread; the m_bDemoExpired test makes DemoExpired fire
		/// once per demo period.
		/// </summary>
		private void ThreadNotify_CheckDemo()
		{
			if (this.m_bDemo && !this.m_bDemoExpired && this.GetSecondsToDemoExpiry() == 0)
			{
				this.m_bDemoExpired = true;
				this.raise_DemoExpired();
			}
		}

		/// <summary>
		/// The demo ends 1800 s (30 min) from now and can be renewed at 2400 s (40 min), which is
		/// 600 s after expiry. Activating the demo also allows writes.
		/// </summary>
		private void ActivateDemo()
		{
			System.DateTime now;
			System.DateTime exp1;
			System.DateTime exp2;
			now = System.DateTime.Now;
			System.Threading.Monitor.Enter(this.m_cDemoLock);
			try
			{
				exp1 = now.AddSeconds(1800f);
				this.m_dtDemoEnd = exp1;
				exp2 = now.AddSeconds(2400f);
				this.m_dtDemoRenewalEnd = exp2;
				this.m_bDemoExpired = false;
				this.m_bDemo = true;
				this.m_bWriteServer = true;
			}
			finally
			{
				System.Threading.Monitor.Exit(this.m_cDemoLock);
			}
		}
		/// <summary>
		/// Leaves m_bDemoExpired and m_bWriteServer unchanged.
		/// </summary>
		private void ActivateLicenced()
		{
			this.m_bLicenseOK = true;
			this.m_bDemo = false;
		}
		private void FireLicenceLost()
		{
			this.raise_LicenceLost();
		}
		private void FireLicenceGot()
		{
			this.raise_LicenceGot();
		}
		private void FireDemoExpired()
		{
			this.raise_DemoExpired();
		}

		/// <summary>
		/// Both branches end in ReleaseResources; the disposing branch reaches it through
		/// DisposeNative.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				this.DisposeNative();
				return;
			}
			this.ReleaseResources();
		}

		/// <summary>
		/// Stops and frees the demo thread and the licence watch; after it no event is raised.
		/// </summary>
		private unsafe void ReleaseResources()
		{
			// The demo thread stops before the licence watch. Each pointer is nulled after
			// deletion, so a later Dispose or finalizer call does nothing.
			if (this.m_pcDemoThread != null)
			{
				CD_CThread.Delete(this.m_pcDemoThread);
				this.m_pcDemoThread = null;
			}
			if (this.m_pcCM != null)
			{
				CD_CCodeMeter.Delete(this.m_pcCM);
				this.m_pcCM = null;
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
			// Resources are already released at this point, so the finalizer is no longer needed.
			GC.SuppressFinalize(this);
		}

		~WebLicence()
		{
			this.Dispose(false);
		}

		/// <summary>
		/// A non-null pointer means the notify thread for that block is running.
		/// </summary>
		private unsafe CD_CCodeMeter* m_pcCM;
		private unsafe CD_CThread* m_pcDemoThread;
		private int m_nLicClients;
		private bool m_bWriteServer;
		private bool m_bLight;
		private bool m_bLicenseOK;
		/// <summary>
		/// Guards the demo times and flags in ActivateDemo and in both countdown getters.
		/// </summary>
		private System.Object m_cDemoLock;
		private bool m_bDemo;
		private bool m_bDemoExpired;
		private System.DateTime m_dtDemoEnd;
		private System.DateTime m_dtDemoRenewalEnd;
		private delegate void ThreadNotifyDelegate();
		/// <summary>
		/// Keeping these delegates in fields prevents their collection while the threads call the
		/// function pointers taken from them.
		/// </summary>
		private ThreadNotifyDelegate m_DelegateLicenseLost;
		private ThreadNotifyDelegate m_DelegateLicenseGot;
		private ThreadNotifyDelegate m_DelegateCheckDemo;
	}
}

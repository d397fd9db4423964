using System.Runtime.InteropServices;

/// <summary>
/// Opaque native block whose size is fixed at 208 bytes; the single field only sets alignment.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 208)]
internal struct CD_CCodeMeter
{
	private long data;

	/// <summary>
	/// The licence watch: asks the licence server once before it returns, then every second, and
	/// calls pfnGot when the licence is granted and pfnLost when it is refused.
	/// </summary>
	internal static unsafe CD_CCodeMeter* Create(System.IntPtr pfnLost, System.IntPtr pfnGot)
	{
		CD_CCodeMeter* pcCM = (CD_CCodeMeter*)NativeMemory.AllocZeroed((nuint)sizeof(CD_CCodeMeter));
		System.Action fnCheck = () => CD_NotifyThread.Call(LicenceServer.RequestLicence() ? pfnGot : pfnLost);
		fnCheck();
		CD_NotifyThread.Start((System.IntPtr)pcCM, fnCheck);
		return pcCM;
	}

	internal static unsafe void Delete(CD_CCodeMeter* pcCM)
	{
		CD_NotifyThread.Stop((System.IntPtr)pcCM);
		NativeMemory.Free(pcCM);
	}
}

/// <summary>
/// Opaque native block sized at 64 bytes; code here never reads its contents.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 64)]
internal struct CD_CThread
{
	private long data;

	/// <summary>
	/// A thread that calls pfnNotify every second until the block is deleted.
	/// </summary>
	internal static unsafe CD_CThread* Create(System.IntPtr pfnNotify)
	{
		CD_CThread* pcThread = (CD_CThread*)NativeMemory.AllocZeroed((nuint)sizeof(CD_CThread));
		CD_NotifyThread.Start((System.IntPtr)pcThread, () => CD_NotifyThread.Call(pfnNotify));
		return pcThread;
	}

	internal static unsafe void Delete(CD_CThread* pcThread)
	{
		CD_NotifyThread.Stop((System.IntPtr)pcThread);
		NativeMemory.Free(pcThread);
	}
}

/// <summary>
/// The thread behind a native block, kept by the block's address: it calls its notify every second
/// until stopped.
/// </summary>
internal sealed class CD_NotifyThread
{
	private CD_NotifyThread(System.Action fnNotify)
	{
		this.m_fnNotify = fnNotify;
		this.m_cStop = new System.Threading.ManualResetEvent(false);
		this.m_cThread = new System.Threading.Thread(this.Run);
		this.m_cThread.IsBackground = true;
	}

	internal static void Start(System.IntPtr pBlock, System.Action fnNotify)
	{
		CD_NotifyThread cThread = new CD_NotifyThread(fnNotify);
		CD_NotifyThread.s_cThreads[pBlock] = cThread;
		cThread.m_cThread.Start();
	}

	/// <summary>
	/// Stops the block's thread and waits for a notify in progress, unless called from that notify.
	/// </summary>
	internal static void Stop(System.IntPtr pBlock)
	{
		CD_NotifyThread cThread;
		CD_NotifyThread.s_cThreads.TryRemove(pBlock, out cThread);
		cThread.m_cStop.Set();
		if (cThread.m_cThread != System.Threading.Thread.CurrentThread)
		{
			cThread.m_cThread.Join();
		}
	}

	/// <summary>
	/// Calls a notify handed on as a function pointer; its delegate must be kept alive by its owner.
	/// </summary>
	internal static unsafe void Call(System.IntPtr pfnNotify)
	{
		((delegate* unmanaged<void>)pfnNotify)();
	}

	private void Run()
	{
		while (!this.m_cStop.WaitOne(1000))
		{
			this.m_fnNotify();
		}
	}

	private static System.Collections.Concurrent.ConcurrentDictionary<System.IntPtr, CD_NotifyThread> s_cThreads = new System.Collections.Concurrent.ConcurrentDictionary<System.IntPtr, CD_NotifyThread>();
	private System.Action m_fnNotify;
	private System.Threading.ManualResetEvent m_cStop;
	private System.Threading.Thread m_cThread;
}

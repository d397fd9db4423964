// Stand-in for the licence server, a host that can't be had here: it answers every request of the
// licence watch (CD_CCodeMeter) with a refusal, always.

/// <summary>
/// Asked by the licence watch at its creation and then every second.
/// </summary>
internal static class LicenceServer
{
	/// <summary>
	/// Always refuses: no licence is ever granted.
	/// </summary>
	internal static bool RequestLicence()
	{
		return false;
	}
}

namespace BelteRen
{
	/// <summary>
	/// Handler of the licence events of WebLicence; they carry no arguments.
	/// </summary>
	public delegate void LicenceEventHandler();
}

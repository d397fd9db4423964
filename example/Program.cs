using BelteRen;

namespace Example
{
	/// <summary>
	/// Uses WebLicence as a caller would: subscribes the events, starts it, prints its state, and on
	/// each Enter tries to renew the demo; the end of input disposes it.
	/// </summary>
	internal static class Program
	{
		private static void Main()
		{
			WebLicence licence = new WebLicence();
			licence.LicenceLost += () => System.Console.WriteLine("LicenceLost");
			licence.LicenceGot += () => System.Console.WriteLine("LicenceGot");
			licence.DemoExpired += () => System.Console.WriteLine("DemoExpired");
			licence.Init();
			Program.PrintState(licence);
			while (System.Console.ReadLine() != null)
			{
				System.Console.WriteLine("RenewDemoPeriod: " + licence.RenewDemoPeriod());
				Program.PrintState(licence);
			}
			licence.Dispose();
		}

		private static void PrintState(WebLicence licence)
		{
			System.Console.WriteLine("IsLicensed: " + licence.IsLicensed());
			System.Console.WriteLine("IsDemo: " + licence.IsDemo());
			System.Console.WriteLine("IsDemoExpired: " + licence.IsDemoExpired());
			System.Console.WriteLine("IsWriteAllowed: " + licence.IsWriteAllowed());
			System.Console.WriteLine("GetMaxClients: " + licence.GetMaxClients());
			System.Console.WriteLine("GetSecondsToDemoExpiry: " + licence.GetSecondsToDemoExpiry());
			System.Console.WriteLine("GetSecondsToDemoRenewal: " + licence.GetSecondsToDemoRenewal());
		}
	}
}

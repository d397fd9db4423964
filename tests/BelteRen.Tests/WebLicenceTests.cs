/*
 * Drives WebLicence from a fresh instance through Init, the expiry and renewal of the demo period,
 * and Dispose. The licence server here refuses every request. The tests do not wait out real
 * periods; they push private end-time fields into the past through reflection so the next
 * background check sees them as passed.
 */
using BelteRen;
using Xunit;

namespace BelteRen.Tests
{
	public class WebLicenceTests
	{
		// Tests only move the demo's end times earlier, never later.
		private static void MoveIntoPast(WebLicence licence, string field)
		{
			// Sets the field to one second ago, so the next periodic check finds it passed without
			// a real wait.
			typeof(WebLicence).GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(licence, System.DateTime.Now.AddSeconds(-1));
		}

		[Fact]
		public void NewLicenceIsOffAndTheRefusingServerKeepsItOff()
		{
			using (WebLicence licence = new WebLicence())
			{
				Assert.False(licence.IsLicensed());
				Assert.False(licence.IsDemo());
				Assert.False(licence.IsDemoExpired());
				Assert.False(licence.IsWriteAllowed());
				Assert.Equal(1, licence.GetMaxClients());
				int got = 0;
				int lost = 0;
				licence.LicenceGot += () => got++;
				licence.LicenceLost += () => lost++;
				licence.Init();
				// Gives a once-a-second poll time to run at least once; with the refusing server,
				// neither event may fire.
				System.Threading.Thread.Sleep(1500);
				Assert.False(licence.IsLicensed());
				Assert.Equal(0, got);
				Assert.Equal(0, lost);
			}
		}

		[Fact]
		public void DemoRunsExpiresOnceAndRenewsOnlyAfterTheRenewalEnd()
		{
			using (WebLicence licence = new WebLicence())
			{
				int expired = 0;
				licence.DemoExpired += () => System.Threading.Interlocked.Increment(ref expired);
				licence.Init();
				Assert.True(licence.IsDemo());
				Assert.False(licence.IsDemoExpired());
				Assert.True(licence.IsWriteAllowed());
				// A fresh demo lasts 1800 seconds, and the range leaves ten seconds of slack.
				Assert.InRange(licence.GetSecondsToDemoExpiry(), 1790, 1800);
				Assert.Equal(0, licence.GetSecondsToDemoRenewal());
				Assert.False(licence.RenewDemoPeriod());

				WebLicenceTests.MoveIntoPast(licence, "m_dtDemoEnd");
				// Waits up to five seconds for the expiry event, then waits 2.5 seconds more so
				// that a repeated firing would show.
				Assert.True(System.Threading.SpinWait.SpinUntil(() => expired == 1, 5000));
				System.Threading.Thread.Sleep(2500);
				Assert.Equal(1, expired);
				Assert.True(licence.IsDemoExpired());
				Assert.Equal(0, licence.GetSecondsToDemoExpiry());
				// After expiry a renewal wait applies, and renewal fails until that end time is
				// also moved into the past.
				Assert.InRange(licence.GetSecondsToDemoRenewal(), 1, 2400);
				Assert.False(licence.RenewDemoPeriod());

				WebLicenceTests.MoveIntoPast(licence, "m_dtDemoRenewalEnd");
				Assert.True(licence.RenewDemoPeriod());
				Assert.False(licence.IsDemoExpired());
				Assert.InRange(licence.GetSecondsToDemoExpiry(), 1790, 1800);
			}
		}

		[Fact]
		public void DisposeStopsTheThreadsAndIsHarmlessTwiceOrBeforeInit()
		{
			new WebLicence().Dispose();
			WebLicence licence = new WebLicence();
			int expired = 0;
			licence.DemoExpired += () => expired++;
			licence.Init();
			licence.Dispose();
			// After Dispose, an expired end time and a 2.5-second wait must raise no event and
			// leave IsDemoExpired false.
			WebLicenceTests.MoveIntoPast(licence, "m_dtDemoEnd");
			System.Threading.Thread.Sleep(2500);
			Assert.Equal(0, expired);
			Assert.False(licence.IsDemoExpired());
			licence.Dispose();
		}
	}
}

using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace TorvaRen.Tests
{
	// Runs DataModelJ2534 as J2534Manager creates and calls it, on Mono's emulated registry. Mono stores key names
	// in lower case, so a registered "5054A" driver is never found there: no test needs one.
	public class DataModelJ2534Tests : IDisposable
	{
		private readonly string applications = Path.GetTempFileName();

		public void Dispose()
		{
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\PDX", false);
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\PassThruSupport.04.04", false);
			File.Delete(applications);
		}

		[Fact]
		public void OpeningListsThePduApisShownAsTabs()
		{
			File.WriteAllText(applications, "<Applications>"
				+ "<Application><Display><displayRule>tab</displayRule><softwareId>PDU-A</softwareId></Display></Application>"
				+ "<Application><Display><displayRule>hidden</displayRule><softwareId>PDU-B</softwareId></Display></Application>"
				+ "<Application><Display><displayRule>tab</displayRule><softwareId>PDU-C</softwareId></Display></Application>"
				+ "</Applications>");
			using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\PDX"))
			{
				key.SetValue("Apps", applications);
			}

			var model = new DataModelJ2534();

			Assert.Equal(new[] { "PDU-A", "PDU-C" }, model.PDUAPIDlls);
			Assert.True(model.Installed_PDU);
			Assert.False(model.Installed_J2534);
			Assert.Equal("Install j2534 Driver", model.InstButtonText);
		}

		[Fact]
		public void SaveSettingsRefusesAnEmptyHardwareTypeOrSerial()
		{
			var model = new DataModelJ2534 { SelectedHardwareType = "5054A", Serial5054 = "" };
			Assert.False(model.SaveDriverSettings());

			model = new DataModelJ2534 { SelectedHardwareType = null, Serial5054 = "12345" };
			Assert.False(model.SaveDriverSettings());
		}

		[Fact]
		public void UninstallWithNoDriverRegisteredRemovesNothing()
		{
			Assert.Equal("no Driver installed to remove", new DataModelJ2534().RemoveDrver());
		}
	}
}

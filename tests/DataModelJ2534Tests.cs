/*
 * Tests DataModelJ2534 against the registry and an applications XML file. Each test writes keys
 * under HKLM and the temporary file, then constructs the model. It checks the properties the model
 * holds right after construction and the results of SaveDriverSettings and RemoveDrver. Dispose
 * clears every key tree and the file, so no test sees another's keys.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace TorvaRen.Tests
{
	// Runs DataModelJ2534 as J2534Manager creates and calls it, on Mono's emulated registry. Mono stores key names
	// in lower case and has no WOW6432Node redirection: a registered driver's key is made under both paths.
	public class DataModelJ2534Tests : IDisposable
	{
		/// <summary>
		/// GetTempFileName creates an empty file. Its path serves as the Apps XML file and as a
		/// FunctionLibrary value.
		/// </summary>
		private readonly string applications = Path.GetTempFileName();

		public void Dispose()
		{
			// With false, a tree that the test never created is skipped instead of throwing.
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\PDX", false);
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\PassThruSupport.04.04", false);
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\WOW6432Node\PassThruSupport.04.04", false);
			File.Delete(applications);
		}

		[Fact]
		public void OpeningListsThePduApisShownAsTabs()
		{
			// Only entries whose displayRule is tab are expected, in file order: PDU-A and PDU-C,
			// while the hidden PDU-B is left out.
			File.WriteAllText(applications, "<Applications>"
				+ "<Application><Display><displayRule>tab</displayRule><softwareId>PDU-A</softwareId></Display></Application>"
				+ "<Application><Display><displayRule>hidden</displayRule><softwareId>PDU-B</softwareId></Display></Application>"
				+ "<Application><Display><displayRule>tab</displayRule><softwareId>PDU-C</softwareId></Display></Application>"
				+ "</Applications>");
			using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\PDX"))
			{
				// The Apps value holds the path of the XML file written above.
				key.SetValue("Apps", applications);
			}

			var model = new DataModelJ2534();

			Assert.Equal(new[] { "PDU-A", "PDU-C" }, model.PDUAPIDlls);
			Assert.True(model.Installed_PDU);
			Assert.False(model.Installed_J2534);
			Assert.Equal("Install j2534 Driver", model.InstButtonText);
		}

		[Fact]
		public void OpeningFindsADriverSavedAsType5054AndSavingReplacesItsKey()
		{
			File.WriteAllText(applications, "<Applications/>");
			using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\PDX"))
			{
				key.SetValue("Apps", applications);
			}
			// The key name follows OSS-type-serial, and the values written below match that name.
			Registry.LocalMachine.CreateSubKey(@"SOFTWARE\PassThruSupport.04.04\OSS-5054-12345").Close();
			using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WOW6432Node\PassThruSupport.04.04\OSS-5054-12345"))
			{
				key.SetValue("SoftwareVersion", "12345");
				key.SetValue("FunctionLibrary", applications);
				key.SetValue("PSEUSBCableNumber", "5054");
				key.SetValue("ConfigApplication", "PDU-A");
			}

			var model = new DataModelJ2534();
			Assert.True(model.Installed_J2534);
			Assert.Equal("5054", model.SelectedHardwareType);
			Assert.Equal("12345", model.Serial5054);

			// Changing the serial and saving must delete OSS-5054-12345 and write OSS-5054-67890,
			// carrying FunctionLibrary over to the new key.
			model.Serial5054 = "67890";
			Assert.True(model.SaveDriverSettings());
			Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\PassThruSupport.04.04\OSS-5054-12345"));
			using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\PassThruSupport.04.04\OSS-5054-67890"))
			{
				Assert.Equal(applications, key.GetValue("FunctionLibrary"));
			}
		}

		[Fact]
		public void SavingAgainOrRemovingWithNoPdxKeyWorksOnTheSavedKey()
		{
			// There is no PDX key here. Saving the same settings twice must succeed, and removal
			// must delete the key named from the type and serial.
			var model = new DataModelJ2534 { SelectedHardwareType = "5054A", Serial5054 = "12345" };
			model.SaveDriverSettings();
			model.SaveDriverSettings();

			Assert.Equal("J2534 Driver Removed", model.RemoveDrver());
			Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\PassThruSupport.04.04\OSS-5054A-12345"));
		}

		[Fact]
		public void SaveSettingsRefusesAnEmptyHardwareTypeOrSerial()
		{
			// An empty serial, and below a null hardware type, each make SaveDriverSettings return
			// false.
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

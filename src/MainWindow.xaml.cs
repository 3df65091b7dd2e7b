/*
 * Drives a WPF window that checks the local installation, locates a transfer folder, moves report
 * files between folders, and sends log and certificate files to an HTTP server. The constructor
 * starts the installation check on its own thread and counts locally stored files. When the model
 * reports the server as available, it also refreshes the model and asks the server for an update.
 * The send button and the installation check run on new threads, so all screen output goes through
 * logToScreen, which hands the work to the UI dispatcher. Static flags carry state between calls:
 * checkRunning marks a check in progress, and serverAvailable remembers the last server answer.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace TorvaRen
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow
	{
		/// <summary>
		/// Set by setTransferPathFromRegistry from the registry or from a disk search; it stays
		/// null when neither finds a folder.
		/// </summary>
		private static string transferDir;
		/// <summary>
		/// Read once when the type is initialised and appended to the POST body in ServerReady; an
		/// unset variable interpolates as an empty string.
		/// </summary>
		private static string Acode = Environment.GetEnvironmentVariable("ACODE");
		private static bool serverAvailable = false;
		private static bool targetDirFound = false;
		/// <summary>
		/// True while checkInstallationThread runs; Button_Click_1 refuses to install while it is
		/// set.
		/// </summary>
		private static bool checkRunning = false;
		private DataModel Model;
		
		public MainWindow()
		{
			InitializeComponent();
			Model = new DataModel();
			DataContext = Model;
			// checkInstallation returns at once, so the storage count and the server test below
			// can run before the thread has set TargetDir or written its log lines.
			checkInstallation();
			checkFilesInStorage();
			if (Model.ServerAvailable == true) { Model.TestInstallation(); checkForUpdate();}
		}

		/// <summary>
		/// Depth-first search for a folder called name whose path plus subdir exists. subdir must
		/// start with a backslash because it is concatenated directly. Returns the first match in
		/// GetDirectories order, or null. An exception inside a subtree makes that recursive call
		/// return null, so the caller skips it and goes on to the next sibling.
		/// </summary>
		private static string FindInDirectory(DirectoryInfo dir, string name, bool recursive, string subdir)
		{
			try
			{
				foreach (DirectoryInfo subDirectory in dir.GetDirectories())
				{
					// A folder with the right name but without subdir is not returned, but it is
					// still searched below through the recursion.
					if (subDirectory.Name == name)
					{
						// subdirectory found here, now check its first subdirectory:
						if (Directory.Exists(subDirectory.FullName + subdir))
						{
							return subDirectory.FullName; // found it
						}
					}
					if (recursive)
					{
						// Recursive call
						var path = FindInDirectory(subDirectory, name, recursive, subdir); //... means search subtree
						if (!string.IsNullOrEmpty(path)) // if found in subtree return path
						{
							return path; 
						}
					}
				}
				// directory with subdirectory not found in this directory or any subdirectory
				return null;
			}
			catch (Exception) { return null; }
		}

		/// <summary>
		/// Relative paths resolve against the working directory, so the storage folders live
		/// wherever the process was started; CreateDirectory does nothing for folders that already
		/// exist.
		/// </summary>
		private void checkFilesInStorage()
		{
			// Look at storage drive for files
			Directory.CreateDirectory("Ody1-logs");
			Directory.CreateDirectory("Prejmi");
			Directory.CreateDirectory("Ugotovi");
			Directory.CreateDirectory("JSON_Reports");
			Directory.CreateDirectory("CHASSIS_CHECK");
			DirectoryInfo BodyShopDir = new DirectoryInfo("JSON_Reports");
			int jsonFiles = BodyShopDir.GetFiles("BodyShop*").Count();
			DirectoryInfo ChassisCheckDir = new DirectoryInfo("CHASSIS_CHECK");
			int chassisCheckFiles = ChassisCheckDir.GetFiles("ChassisCheck*").Count();
			logToScreen($"Datotek na sprejem vrat: {jsonFiles}");
			logToScreen($"Datotek na sprejem vrat: {chassisCheckFiles}");
			// Only JSON_Reports and CHASSIS_CHECK are counted; one matching file in either is
			// enough to set the flag.
			Model.FilesInStorage = (jsonFiles + chassisCheckFiles) > 0;
		}

		/// <summary>
		/// The "IpAddress" value holds a folder path. The lookup order is the registry value if it
		/// names an existing folder, then a search of the fixed cloud folder on C:, then a search
		/// of the whole C: drive. A found path is written back so the next start skips the search.
		/// </summary>
		private void setTransferPathFromRegistry()
		{
			// Transfer path from registry and check it's correctness
			var settingsKey = Registry.CurrentUser.OpenSubKey(@"Software\DU_BradaVan_MitevexCloud", true);
			// OpenSubKey returns null when the key is absent, so the key is created; later
			// SetValue needs a writable key.
			if (settingsKey == null) { settingsKey = Registry.CurrentUser.CreateSubKey(@"Software\DU_BradaVan_MitevexCloud"); }
			
			transferDir = (string)settingsKey.GetValue("IpAddress");

			if (string.IsNullOrEmpty(transferDir) || !Directory.Exists(transferDir))   // key not found in Registry
			{
				transferDir = FindInDirectory(new DirectoryInfo("C:\\MitevexCloud"), "TransferZUlr", true, "\\JSON_Reports");
				if (transferDir == null)
				{
					logToScreen("C:\\MitevexCloud dir not found, searching C:");
					// A full-drive search can take a long time; it runs on the installation
					// thread, not the UI thread.
					transferDir = FindInDirectory(new DirectoryInfo("C:\\"), "TransferZUlr", true, "\\JSON_Reports");
					if (transferDir == null)
					{
						logToScreen("Unable to find TransferZUlr directory");
						// Nothing is written back and targetDirFound keeps its previous value.
						return;
					}
					else
					{
						logToScreen("TransferZUlr directory found on C:\\");
						targetDirFound = true;
					}
				}
				else
				{
					logToScreen("TransferZUlr directory found on C:\\MitevexCloud");
					targetDirFound = true;
				}
				settingsKey.SetValue("IpAddress", transferDir);  // save new directory to Registry
			}
			else
				{
				logToScreen($"ipAddress to directory: {transferDir}");
				targetDirFound = true;
			}
		}

		private void logToScreen(string message)
		{
			Action addlog = delegate {
				textBox.Focus();
				textBox.AppendText(message + "\n");
				textBox.ScrollToEnd();
			};
			// Invoke blocks the calling worker thread until the text has been appended on the UI
			// thread.
			Application.Current.Dispatcher.Invoke(addlog);
		}

		[SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "del")]
		private void ConsolidateLogs()
		{

			// Makes four passes: BodyShop and ChassisCheck files in TargetDir, then the same in
			// TargetDir\Logs. Each file is moved into its storage folder unless a file with that
			// name is already there. In that case the source is deleted, so the stored copy always
			// wins.
			var sourceDir = new DirectoryInfo(Model.TargetDir);
			var bodyShopFiles = sourceDir.GetFiles("BodyShop*");
			foreach (FileInfo file in bodyShopFiles)
			{
				if (!File.Exists("JSON_Reports/" + file.Name))
				{
					logToScreen("kopiram " + file.Name);
					File.Move(file.FullName, "JSON_Reports/" + file.Name);
				}
				else
				{
					logToScreen("brišem " + file.Name);
					File.Delete(file.FullName);
				}

			}

			var chassisCheckFiles = sourceDir.GetFiles("ChassisCheck*");
			foreach (FileInfo file in chassisCheckFiles)
			{
				if (!File.Exists("CHASSIS_CHECK/" + file.Name))
				{
					logToScreen("kopiram " + file.Name);
					logToScreen(File.GetCreationTime(file.FullName).ToString());
					logToScreen(DateTime.Today.ToString());
					// The age is measured from today's midnight. For example, a file created
					// yesterday at 18:00 has an age of 0.25 days. Only files older than the
					// ConstantTable threshold are moved; younger ones stay in place. This filter
					// applies only to this first ChassisCheck pass.
					var age = DateTime.Today - File.GetCreationTime(file.FullName);
					if (age.TotalDays > ConstantTable.GetDoubleConstant(0))
					{
						logToScreen("premikam " + file.Name);
						File.Move(file.FullName, "CHASSIS_CHECK/" + file.Name);
					}
				}
				else
				{
					logToScreen("brišem " + file.Name);
					File.Delete(file.FullName);
				}
			}

			// CreateDirectory returns the folder even when it already exists, so the Logs passes
			// work either way and simply find nothing in a new folder.
			var logsDir = Directory.CreateDirectory(Model.TargetDir + "\\Logs");
			var logBodyShopFiles = logsDir.GetFiles("BodyShop*");
			foreach (FileInfo file in logBodyShopFiles)
			{
				if (!File.Exists("JSON_Reports/" + file.Name))
				{
					logToScreen("kopiram " + file.Name);
					File.Move(file.FullName, "JSON_Reports/" + file.Name);
				}
				else
				{
					logToScreen("brišem " + file.Name);
					File.Delete(file.FullName);
				}
			}

			var logChassisCheckFiles = logsDir.GetFiles("ChassisCheck*");
			foreach (FileInfo file in logChassisCheckFiles)
			{
				if (!File.Exists("CHASSIS_CHECK/" + file.Name))
				{
					logToScreen("kopiram " + file.Name);
					File.Move(file.FullName, "CHASSIS_CHECK/" + file.Name);
				}
				else
				{
					logToScreen("brišem " + file.Name);
					File.Delete(file.FullName);
				}
			}
			// Both flags are set however many files were actually moved.
			Model.FilesOnPC = false;
			Model.FilesInStorage = true;
			logToScreen("\nKonec konsolidacije");
		}

		private void checkInstallation()
		{
			// Check installation status
			var thread = new Thread(checkInstallationThread);
			thread.Start();
		}

		/// <summary>
		/// Points TargetDir at the profile's cloud folder and resolves the transfer path. It then
		/// tests the installation, logging any exception, and reports versions and task state.
		/// Finally it counts BodyShop and ChassisCheck files in TargetDir plus its Arhiv subfolder
		/// to set FilesOnPC. If TargetDir is missing, both folders are created and FilesOnPC is
		/// left unchanged.
		/// </summary>
		private void checkInstallationThread()
		{
			checkRunning = true;
			Model.TargetDir = Environment.GetEnvironmentVariable("USERPROFILE") + "\\MitevexCloud";
			logToScreen("Preverjam namestitev ...");
			setTransferPathFromRegistry();
			try
			{
				Model.TestInstallation();
			}
			catch (Exception ex)
			{
				logToScreen(ex.Message);
			}
			if (Model.Installed)
			{
				logToScreen("Nameščena verzija: " + Model.InstalledVersion);
				logToScreen("Razpoložljiva verzija: " + Model.AvailableVersion);
				if (Model.InstallationNeeded)
				{
					logToScreen("Potrebna je posodobitev");
				}
				if (Model.Running)
				{
					logToScreen("Program teče");
				}
				logToScreen("Stanje opravila: " + Model.TaskState);
			}
			else
			{
				logToScreen("Program ni nameščen");
			}
			if (Directory.Exists(Model.TargetDir))
			{
				var targetDir = new DirectoryInfo(Model.TargetDir);
				int bodyShopFiles = targetDir.GetFiles("BodyShop*").Count();
				int chassisCheckFiles = targetDir.GetFiles("ChassisCheck*").Count();
				if (!Directory.Exists(Model.TargetDir + "\\Arhiv"))
				{
					Directory.CreateDirectory(Model.TargetDir + "\\Arhiv");
				}
				targetDir = new DirectoryInfo(Model.TargetDir + "\\Arhiv");
				bodyShopFiles += targetDir.GetFiles("BodyShop*").Count();
				chassisCheckFiles += targetDir.GetFiles("ChassisCheck*").Count();
				logToScreen($"Datotek BodyShop na računalniku: {bodyShopFiles}");
				logToScreen($"Datotek ChassisCheck na računalniku: {chassisCheckFiles}");
				Model.FilesOnPC = (bodyShopFiles + chassisCheckFiles) > 0;
			}
			else
			{
				Directory.CreateDirectory(Model.TargetDir);
				Directory.CreateDirectory(Model.TargetDir + "\\Arhiv");
				logToScreen("Ustvarjena ciljna mapa");
			}
			checkRunning = false;
		}

		/// <summary>
		/// Success requires the HTTP status description to equal the fixed text exactly; the
		/// response body is read and discarded. A line is logged only when availability changes,
		/// and any exception yields false.
		/// </summary>
		public bool ServerReady() /// Preveri ali lahko začne z delom in vrne success če lahko
        {
			try
			{

				var client = WebRequest.CreateHttp("http://www.cloudportal.example/printezt/testidr.php");
				client.Method = "POST";
				var postData = $"mac=SLO0000AAZ0Stari{Acode}";
				var data = System.Text.Encoding.UTF8.GetBytes(postData);
				client.ContentType = "application/x-www-form-urlencoded";
				// ContentLength is the UTF-8 byte count and must be set before GetRequestStream is
				// called.
				client.ContentLength = data.Length;
				var stream = client.GetRequestStream();
				stream.Write(data, 0, data.Length);
				stream.Close();
				var response = client.GetResponse();
				var answer = ((HttpWebResponse)response).StatusDescription;
				var ResponseStream = response.GetResponseStream();
				var reader = new StreamReader(ResponseStream);
				reader.ReadToEnd();
				reader.Close();
				ResponseStream.Close();
				response.Close();
				if (answer == "Uspesna avtorizacija 1.teta")
				{
					if (serverAvailable == false)
					{
						serverAvailable = true;
						logToScreen("S| ***   Madeži dosegljivi   ");
					}
					return true;
				}
				else {
					if (serverAvailable == true)
					{
						serverAvailable = false;
						logToScreen("S|   Madeži NEdosegljivi ***");
					}
				}

				return false;
			}
			catch (Exception ex)
			{
				serverAvailable = false;
				logToScreen("E| "
					+ ex.Message);
			}
			return serverAvailable;
		}

		/// <summary>
		/// Posts three form parts: the module as "mac", the file name as "sporocilo" and the file
		/// content as "upload". The calls block on Result. It returns the response body on a 2xx
		/// status and an empty string otherwise, and callers treat any non-empty reply as success.
		/// A missing file throws from OpenRead.
		/// </summary>
		public string UploadMultipart(string module, string _Name, string _Path)
		{
			using (var client = new HttpClient())
			using (var formData = new MultipartFormDataContent())
			using (var fileStream = File.OpenRead(_Path + "\\" + _Name))
			{
				HttpContent fileStreamContent = new StreamContent(fileStream);
				formData.Add(new StringContent(module), "mac");
				formData.Add(new StringContent(_Name), "sporocilo");
				formData.Add(fileStreamContent, "upload");
				var url = "http://www.cloudportal.example/printezt/ody1.php";	
				var response = client.PostAsync(url, formData).Result;
				if (response.IsSuccessStatusCode)
				{
					return response.Content.ReadAsStringAsync().Result;
				}
				else
				{
					logToScreen($"Error response while uploading data: {response}");
					return "";
				}
			}
		}

		private void checkLog_Click(object sender, RoutedEventArgs e)
		{
			// Account for case that TargetDir was changed since program start
			checkInstallation();
			checkFilesInStorage();
		}

		private void uninstallClick(object sender, RoutedEventArgs e)
		{
			Model.removeSheduledTask();
			Model.removeExecutable();
			checkInstallation();
		}

		/// <summary>
		/// Refused while a check thread is running. Confirming the dialog stops the task, installs
		/// and recreates the task. Any other result removes the task and the executable, so
		/// cancelling also uninstalls. The state is rechecked afterwards.
		/// </summary>
		private void Button_Click_1(object sender, RoutedEventArgs e)
		{
			if (checkRunning == true)
			{
				MessageBox.Show("Namestitev prepovedana, posodobitev na voljo");
				return;
			}

			var dlg = new Window1 { Owner = this };
			var result = dlg.ShowDialog();
			if (result == true)
			{
				Model.stopSheduledTask();
				Model.installExecutable();
				Model.createSheduledTask();
			}
			else
			{ 
				Model.removeSheduledTask();
				Model.removeExecutable();
			}
			checkInstallation();
		}

		private void moveLogClick(object sender, RoutedEventArgs e)
		{
			// Moves (consolidates) logs from other computer to Documents folder
			ConsolidateLogs();
		}

		private void checkThisClick(object sender, RoutedEventArgs e)
		{
			// The button stays disabled until the worker finishes. It is re-enabled through the
			// Dispatcher because the worker thread cannot touch the control, and the catch ensures
			// this still happens after an error.
			button4.IsEnabled = false;
			var myThread = new Thread(() =>
			{
				try
				{
					transferThread();
				}
				catch (Exception ex)
				{
					logToScreen("Error - Ody1_send: " + ex.Message);
				}
				Dispatcher.Invoke(() => button4.IsEnabled = true);
			});
			myThread.Start();
		}

		private void transferThread()
		{
			if (ServerReady())
			{
				var logDir = new DirectoryInfo("C:\\Odis1\\SKD\\SKDSpredaja\\Logs");
				// Windows file matching ignores case, so this pattern also matches BodyShop files.
				var logFiles = logDir.GetFiles("Bodyshop*");
				foreach (FileInfo file in logFiles)
				{
					var uploadAnswer = "";
					if (FileVersionInfo.GetVersionInfo("C:\\Odis1\\SKD\\SKDSpredaja\\SKDSpredaja.exe").FileVersion.Equals("1.0.0.0"))
					{
						uploadAnswer = UploadMultipart("logi", file.Name, "C:\\Odis1\\SKD\\SKDSpredaja\\Logs");
					}
					else
					{
						uploadAnswer = UploadMultipart("logistari", file.Name, "C:\\Odis1\\SKD\\SKDSpredaja\\Logs");
					}
					// A non-empty reply is used as a file name under the server's base path. The
					// local log is deleted and that file is downloaded into the program folder.
					if (!string.IsNullOrEmpty(uploadAnswer))
					{
						File.Delete("C:\\Odis1\\SKD\\SKDSpredaja\\Logs\\" + file.Name);
						logToScreen("Log file deleted: " + file.Name);
						logToScreen("Response: " + uploadAnswer);
						downloadAndSave("http://www.cloudportal.example/printezt/" + uploadAnswer, "C:\\Odis1\\SKD\\SKDSpredaja");
					}
				}

				var certificateDir = new DirectoryInfo("C:\\Odis1\\SKD\\SKDIzdaja\\ProdukcijskeIp");
				var certificates = certificateDir.GetFiles("*.txt");
				foreach (FileInfo file in certificates)
				{
					// On a non-empty reply the certificate is moved into the sent folder, which
					// must already exist for File.Move to succeed.
					if (!string.IsNullOrEmpty(UploadMultipart("potrdilo", file.Name, "C:\\Odis1\\SKD\\SKDIzdaja\\ProdukcijskeIp")))
						File.Move(file.FullName, "C:\\Odis1\\SKD\\SKDIzdaja\\sent\\" + file.Name);
				}

				// This is logged and FilesInStorage is cleared even when some uploads returned an
				// empty reply.
				logToScreen("***  Ody1 - sporočila uspešno poslana  ***");
				Model.FilesInStorage = false;
			}
			else
			{
				logToScreen("*** ERROR, Ody1 server ne deluje  ***");
			}
		}


		private static void downloadAndSave(string url, string path)
		{
			// The file name comes from the URL's last segment, and any existing local file with
			// that name is deleted first.
			var fileName = Path.GetFileName(url);
			if (File.Exists(path + "\\" + fileName))
			{
				File.Delete(path + "\\" + fileName);
			}
			var wclient = new WebClient();
			// DownloadFileAsync returns before the file is written, so the caller continues
			// without knowing whether the download succeeded.
			wclient.DownloadFileAsync(new Uri(url), path + "\\" + fileName);
		}

		private void updateButton_Click(object sender, RoutedEventArgs e)
		{
			if (ServerReady())
			{

				Model.TestInstallation();        // Refresh model
				checkForUpdate();
			}
		}

		/// <summary>
		/// Posts the model's AvailableVersion. A reply of exactly the "not needed" text ends the
		/// check; any other successful body is treated as a download URL and saved into the current
		/// directory. Errors, including network exceptions, are only logged.
		/// </summary>
		private void checkForUpdate()
		{
			try
			{
				using (var client = new HttpClient())
				using (var formData = new MultipartFormDataContent())
				{
					formData.Add(new StringContent("logAvailable"), "request");
					formData.Add(new StringContent(Model.AvailableVersion), "version");  // Available
					var response = client.PostAsync("http://www.cloudportal.example/printezt/ody1.php", formData).Result;
					if (response.IsSuccessStatusCode)
					{
						var responseString = response.Content.ReadAsStringAsync().Result;
						if (responseString == "Ody1 update not needed")
						{
							logToScreen("No update needed");
						}
						else
						{
							logToScreen("Starting update download");
							downloadAndSave(responseString, System.IO.Directory.GetCurrentDirectory());
							logToScreen("Server query OK");
						}
					}
					else
					{
						logToScreen($"Error: {response}");
					}
				}
			}
			catch (Exception ex)
			{
				logToScreen("Error - Ody1_update: " + ex.Message);
			}
		}

		private void Button_Click_2(object sender, RoutedEventArgs e)
		{
			try
			{
				// Opens modally; exceptions from creating or showing the window are logged with
				// the full stack trace.
				new J2534Manager { Owner = this }.ShowDialog();
			}
			catch (Exception ex)
			{
				logToScreen("Error - J2534: " + ex.ToString());
			}
		}
	}
}

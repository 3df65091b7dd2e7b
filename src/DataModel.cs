/*
 * Checks and changes the installation of Ody1.exe. TestInstallation fills the read-only state
 * properties from the installed file in TargetDir, the copy in the current working directory, the
 * running processes and a schtasks query. The other public methods copy or delete the installed
 * file, or create, end or delete the logon task, all through schtasks. TargetDir must be set
 * before any call, since both file paths are built from it, and TestInstallation must run again
 * after a change for the state to reflect it.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace TorvaRen
{
	/// <summary>
	/// The program Ody1: the available copy in the working folder, the installed copy in TargetDir
	/// and the scheduled task that starts it at logon
	/// </summary>
	public class DataModel
	{
		/// <summary>
		/// Serves both as the scheduled task name and as the process name that Running looks for.
		/// </summary>
		private const string TaskName = "Ody1";
		private const string FileName = "Ody1.exe";

		public string TargetDir { get; set; }
		public bool ServerAvailable { get; set; }
		public bool FilesOnPC { get; set; }
		public bool FilesInStorage { get; set; }

		public bool Installed { get; private set; }
		public string InstalledVersion { get; private set; }
		public string AvailableVersion { get; private set; }
		public bool InstallationNeeded { get; private set; }
		public bool Running { get; private set; }
		public string TaskState { get; private set; }

		private string InstalledFile { get { return Path.Combine(TargetDir, FileName); } }
		/// <summary>
		/// Resolved at each use, so a later change of working directory changes which copy is
		/// installed.
		/// </summary>
		private string AvailableFile { get { return Path.Combine(Directory.GetCurrentDirectory(), FileName); } }

		public void TestInstallation()
		{
			Installed = File.Exists(InstalledFile);
			InstalledVersion = getFileVersion(InstalledFile);
			AvailableVersion = getFileVersion(AvailableFile);
			InstallationNeeded = AvailableVersion != "" && AvailableVersion != InstalledVersion;
			Running = Process.GetProcessesByName(TaskName).Length > 0;
			var task = runSchtasks($"/query /tn {TaskName} /fo csv /nh").Trim();
			// With /fo csv /nh the status is the last quoted field, so a line ending in ,"Ready"
			// gives Ready; no output gives "".
			TaskState = task == "" ? "" : task.Split(',').Last().Trim(' ', '"');
		}

		public void installExecutable()
		{
			// Overwrites an existing installed file.
			File.Copy(AvailableFile, InstalledFile, true);
		}

		public void removeExecutable()
		{
			if (File.Exists(InstalledFile))
			{
				File.Delete(InstalledFile);
			}
		}

		public void createSheduledTask()
		{
			runSchtasks($"/create /tn {TaskName} /tr \"{InstalledFile}\" /sc onlogon /f");
		}

		public void stopSheduledTask()
		{
			runSchtasks($"/end /tn {TaskName}");
		}

		public void removeSheduledTask()
		{
			runSchtasks($"/delete /tn {TaskName} /f");
		}

		private static string getFileVersion(string file)
		{
			// A file without a version resource can give a null FileVersion, which is mapped to ""
			// so the comparison above still works.
			return File.Exists(file) ? FileVersionInfo.GetVersionInfo(file).FileVersion ?? "" : "";
		}

		private static string runSchtasks(string arguments)
		{
			// A non-zero exit (no such task) prints nothing on the standard output
			var info = new ProcessStartInfo("schtasks", arguments)
			{
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true
			};
			using (var process = Process.Start(info))
			{
				// The output is read before WaitForExit so that a full pipe cannot leave both
				// processes waiting.
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output;
			}
		}
	}
}

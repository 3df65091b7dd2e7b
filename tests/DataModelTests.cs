/*
 * Tests DataModel's install and uninstall steps inside a unique temporary tree. The constructor
 * copies the test assembly as Ody1.exe into the work folder and makes that folder the current
 * directory. It points TargetDir at an empty folder and SCHTASKS_DIR at a folder for the stub.
 * Dispose switches back to the previous directory before deleting the tree that contains the work
 * folder.
 */
using System;
using System.IO;
using Xunit;

namespace TorvaRen.Tests
{
	// Runs DataModel as MainWindow's Namesti and Odstrani buttons do, in a working folder holding an Ody1.exe
	// (a copy of TorvaRen.exe) and an empty TargetDir; the Task Scheduler is stubs/schtasks, on PATH.
	public class DataModelTests : IDisposable
	{
		private readonly string root = Path.Combine(Path.GetTempPath(), "TorvaRen.Tests." + Guid.NewGuid().ToString("N"));
		private readonly string previousDirectory = Directory.GetCurrentDirectory();
		private readonly DataModel model = new DataModel();

		public DataModelTests()
		{
			var work = Directory.CreateDirectory(Path.Combine(root, "work")).FullName;
			// Copying the assembly gives AvailableFile a real file version, so AvailableVersion is
			// not "".
			File.Copy(typeof(DataModel).Assembly.Location, Path.Combine(work, "Ody1.exe"));
			model.TargetDir = Directory.CreateDirectory(Path.Combine(root, "target")).FullName;
			Environment.SetEnvironmentVariable("SCHTASKS_DIR", Path.Combine(root, "tasks"));
			Directory.SetCurrentDirectory(work);
		}

		public void Dispose()
		{
			Directory.SetCurrentDirectory(previousDirectory);
			Directory.Delete(root, true);
		}

		[Fact]
		public void InstallCopiesOdy1AndCreatesItsTask()
		{
			model.TestInstallation();
			// With TargetDir empty, nothing is installed and the available copy is needed.
			Assert.False(model.Installed);
			Assert.True(model.InstallationNeeded);

			// Follows the install order: end the task, copy the file, then create the task.
			model.stopSheduledTask();
			model.installExecutable();
			model.createSheduledTask();
			model.TestInstallation();

			Assert.True(model.Installed);
			Assert.NotEqual("", model.AvailableVersion);
			Assert.Equal(model.AvailableVersion, model.InstalledVersion);
			Assert.False(model.InstallationNeeded);
			Assert.Equal("Ready", model.TaskState);
		}

		[Fact]
		public void UninstallRemovesOdy1AndItsTask()
		{
			model.installExecutable();
			model.createSheduledTask();

			model.removeSheduledTask();
			model.removeExecutable();
			model.TestInstallation();

			Assert.False(model.Installed);
			// Once the task is deleted, the query prints nothing, so TaskState is "".
			Assert.Equal("", model.TaskState);
		}
	}
}

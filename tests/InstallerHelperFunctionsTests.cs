using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace CustomActions.Tests
{
	// The stand-in machine of stubs/machine.sh, laid out once in a fresh folder. Its exports go into
	// this process's environment, for the helper that the tests start and for the registry calls of
	// the tests (Mono reads MONO_REGISTRY_PATH once, at the first of them).
	public class Machine : IDisposable
	{
		/// <summary>
		/// The "N" format gives 32 hex digits with no hyphens, so each fixture gets its own folder.
		/// </summary>
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "machine-" + Guid.NewGuid().ToString("N"));

		public Machine()
		{
			// Climbs four folders up from the test binaries to reach the repository's stubs
			// folder.
			string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/machine.sh");
			ProcessStartInfo startInfo = new ProcessStartInfo("bash", "\"" + script + "\" " + Dir) { UseShellExecute = false, RedirectStandardOutput = true };
			using (Process p = Process.Start(startInfo))
			{
				// All output is read before WaitForExit, so a full pipe cannot stall the script.
				// Because a dot does not match a newline, each match stays on one line and takes
				// the value up to that line's last quote.
				foreach (Match m in Regex.Matches(p.StandardOutput.ReadToEnd(), "export (\\w+)='(.*)'"))
					Environment.SetEnvironmentVariable(m.Groups[1].Value, m.Groups[2].Value);
				p.WaitForExit();
				// A nonzero exit throws from the constructor, which fails every test of the class.
				Assert.Equal(0, p.ExitCode);
			}
		}

		public void Dispose()
		{
			Directory.Delete(Dir, true);
		}
	}

	public class InstallerHelperFunctionsTests : IClassFixture<Machine>
	{
		const string HelperKey = @"Software\Agilent\IO Libraries\CurrentVersion";
		readonly string tempFile, iolibs, sys, installUtilLog, iprocsvrLog, events;

		// Each test starts on an installed machine, with no temp file, stand-in log or event entry.
		public InstallerHelperFunctionsTests(Machine machine)
		{
			tempFile = Path.Combine(machine.Dir, "tmp", "IOLibsVisaPresent.tmp");
			iolibs = Path.Combine(machine.Dir, "iolibs");
			sys = Path.Combine(iolibs, "AgGpib32Svc.sys");
			installUtilLog = Path.Combine(iolibs, "standin.log");
			iprocsvrLog = Path.Combine(iolibs, "Bin", "standin.log");
			events = Path.Combine(machine.Dir, "eventlog", "Application");
			// Restores the key, since some tests change the value or delete the whole key.
			SetHelperKey(1, true);
			// Recreates the sys file, which one service case deletes.
			File.WriteAllText(sys, "");
			foreach (string file in Directory.GetFiles(events).Concat(new[] { tempFile, installUtilLog, iprocsvrLog }))
				File.Delete(file);
		}

		/// <summary>
		/// A null value, or false for baseDir, removes that value, and a value that is already
		/// absent is not an error.
		/// </summary>
		void SetHelperKey(object visaPresent, bool baseDir)
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(HelperKey))
			{
				if (baseDir) key.SetValue("BaseDir", iolibs);
				else key.DeleteValue("BaseDir", false);
				if (visaPresent != null) key.SetValue("IOLibrariesVisaPresent", visaPresent);
				else key.DeleteValue("IOLibrariesVisaPresent", false);
			}
		}

		string Events()
		{
			// Gives an empty string when no event was written.
			return string.Concat(Directory.GetFiles(events).Select(File.ReadAllText));
		}

		// Starts the built helper as the installer does, on the stand-in machine, and gives its exit code.
		int Run(params string[] args)
		{
			string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallerHelperFunctions.exe");
			using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args)) { UseShellExecute = false }))
			{
				// Fails the test if the helper has not exited within 60 s.
				Assert.True(p.WaitForExit(60000));
				return p.ExitCode;
			}
		}

		[Theory]
		[InlineData(5, true, "5")]
		[InlineData(null, true, "0")]
		[InlineData(null, false, null)]
		public void ExportWritesTheValueToTheTempFile(object visaPresent, bool baseDir, string line)
		{
			SetHelperKey(visaPresent, baseDir);
			Assert.Equal(0, Run("/exportVisaPresent"));
			// With neither value set, the file must still exist but hold no lines, since
			// ReadAllLines throws on a missing file.
			Assert.Equal(line == null ? new string[0] : new[] { line }, File.ReadAllLines(tempFile));
		}

		[Theory]
		[InlineData("7", 7)]
		[InlineData("", 0)]
		public void ImportStoresTheFileAsAnIntegerAndDeletesIt(string text, int stored)
		{
			File.WriteAllText(tempFile, text);
			Assert.Equal(0, Run("/importVisaPresent"));
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(HelperKey))
				Assert.Equal(stored, key.GetValue("IOLibrariesVisaPresent"));
			Assert.False(File.Exists(tempFile));
		}

		[Theory]
		[InlineData("installAgGpib32DotNetService", true, "")]
		[InlineData("uninstallAgGpib32DotNetService", true, "/u ")]
		[InlineData("installAgGpib32DotNetService", false, null)]
		public void ServiceSwitchRunsInstallUtilInBaseDirWhenTheSysFileExists(string name, bool withSys, string prefix)
		{
			if (!withSys) File.Delete(sys);
			Assert.Equal(0, Run("/" + name));
			// For uninstall the logged line is "installutil.exe /u " followed by the sys path.
			if (withSys) Assert.Equal(new[] { "installutil.exe " + prefix + sys }, File.ReadAllLines(installUtilLog));
			else Assert.False(File.Exists(installUtilLog));
			Assert.Contains(name + " executed", Events());
		}

		[Fact]
		public void LaunchStartsIprocsvrInBinWithQuietSwitch()
		{
			Assert.Equal(0, Run("/launchiprocsvr"));
			// The log can appear after the helper exits, so this polls for up to 100 × 100 ms = 10
			// s.
			for (int i = 0; i < 100 && !File.Exists(iprocsvrLog); i++)
				Thread.Sleep(100);
			Assert.Equal(new[] { "iprocsvr.exe -q" }, File.ReadAllLines(iprocsvrLog));
		}

		[Theory]
		[InlineData()]
		[InlineData("/unknownSwitch")]
		public void MainDoesNothingWithoutAKnownSwitch(params string[] args)
		{
			Assert.Equal(0, Run(args));
			Assert.False(File.Exists(tempFile));
			Assert.Equal("", Events());
		}

		// A failure exits with -1 (255 under Mono), logs the exception and leaves the temp file.
		[Theory]
		[InlineData("/importVisaPresent", "abc", "FormatException")]
		[InlineData("/exportVisaPresent", null, "NullReferenceException")]
		public void MainReportsAFailure(string name, string text, string exception)
		{
			if (text != null) File.WriteAllText(tempFile, text);
			else Registry.LocalMachine.DeleteSubKeyTree(HelperKey);
			Assert.Equal(255, Run(name));
			Assert.Contains("The process failed: System." + exception, Events());
			Assert.True(File.Exists(tempFile));
		}
	}
}

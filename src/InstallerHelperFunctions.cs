/*
 * Runs one installer helper task chosen by the first command-line switch: it saves or restores a
 * registry value through a temp file, registers or unregisters a service with installutil, or
 * starts a background program. The tasks read their folders from the registry. The export switch
 * must run before the import switch, because both use the same temp file and the import deletes
 * it. Any exception is written to the Application event log and turns into an exit code of -1.
 */
using System;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;

namespace CustomActions
{
	internal class InstallerHelperFunctions
	{
		[STAThread]
		static void Main(string[] args)
		{
			// Stays 0 when there are no arguments, for an unknown switch and on success; only the
			// catch block changes it.
			int exitCode = 0;
			try
			{
				if (args.Length == 0) 
				{
					return;
				}
				// Only args[0] is checked, so an unknown switch falls through the switch and still
				// exits with 0.
				switch (args[0])
				{
					case "/exportVisaPresent":
					{
						InstallerHelperFunctions ihf = new InstallerHelperFunctions();
						ihf.ExportVisaPresentRegValueToFile();
					}
						break;
					case "/importVisaPresent":
					{
						InstallerHelperFunctions ihf = new InstallerHelperFunctions();
						ihf.ImportVisaPresentRegValueFromFile();
					}
						break;
					case "/installAgGpib32DotNetService":
					{
						InstallerHelperFunctions ihf = new InstallerHelperFunctions();
						ihf.AgGpib32DotNetService("");
						EventLog.WriteEntry("IO Libraries Installer", "installAgGpib32DotNetService executed", EventLogEntryType.Information );
					}
						break;
					case "/uninstallAgGpib32DotNetService":
					{
						InstallerHelperFunctions ihf = new InstallerHelperFunctions();
						ihf.AgGpib32DotNetService("/u ");
						EventLog.WriteEntry("IO Libraries Installer", "uninstallAgGpib32DotNetService executed", EventLogEntryType.Information );
					}
						break;
					case "/launchiprocsvr":
					{
						InstallerHelperFunctions ihf = new InstallerHelperFunctions();
						ihf.LaunchIprocsvr();
					}
						break;
				}
			}
			catch(Exception e)
			{
				exitCode = -1;
				EventLog.WriteEntry("IO Libraries Installer", "The process failed: " + e.ToString(), EventLogEntryType.Error);
			}
			// Setting Environment.ExitCode instead of returning a value passes the result to the
			// caller when Main ends.
			Environment.ExitCode = exitCode;
		}

		//Util functions here...
		public double ExportVisaPresentRegValueToFile()
		{
			string path = System.IO.Path.GetTempPath();
			// The import method builds the same path, which is how the two switches pass the value
			// between runs.
			string fileName = System.IO.Path.Combine(path, "IOLibsVisaPresent.tmp");
			RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"Software\Agilent\IO Libraries\CurrentVersion");
			using (regKey)
			{
				using (StreamWriter sw = new StreamWriter(fileName)) 
				{
					// If the key has no values, the file is still created but left empty.
					if(regKey.ValueCount != 0)
					{
						// If the value is absent, the default 0 is written, so the file holds "0".
						string prevValue = regKey.GetValue("IOLibrariesVisaPresent", 0).ToString();
						sw.WriteLine(prevValue);
					}
				}
			}
			return 0;
		}

		public double ImportVisaPresentRegValueFromFile()
		{
			string path = System.IO.Path.GetTempPath();
			string fileName = System.IO.Path.Combine(path, "IOLibsVisaPresent.tmp");
			RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"Software\Agilent\IO Libraries\CurrentVersion", true);
			using (regKey)
			{
				using (StreamReader sr = new StreamReader(fileName)) 
				{
					if(regKey.ValueCount != 0)
					{
						string value = sr.ReadLine();
						// The file's first line is parsed as a number, and SetValue with an int
						// stores it as a DWORD.
						int storedValue = Convert.ToInt16(value);
						regKey.SetValue("IOLibrariesVisaPresent", storedValue);
					}
				}
			}
			// The file is deleted only after the key and reader are closed, so each export is read
			// once.
			File.Delete(fileName);

			return 0;
		}

		public void AgGpib32DotNetService(string arg)
		{
			string iolibsDir = GetIOLibsDirectory();
			string installUtilDir = GetInstallUtilDirectory();
			string installUtil = System.IO.Path.Combine(installUtilDir, "installutil.exe");
			string aggpibServicePath = System.IO.Path.Combine(iolibsDir, "AgGpib32Svc.sys");
			if(File.Exists(aggpibServicePath))
			{
				ProcessStartInfo startInfo = new ProcessStartInfo(installUtil);
				Process p = new Process();
				startInfo.WorkingDirectory = iolibsDir;
				startInfo.RedirectStandardOutput = true;
				startInfo.RedirectStandardError = true;
				startInfo.UseShellExecute = false;
				startInfo.CreateNoWindow = true;
				// For uninstall the arguments become /u "<dir>\AgGpib32Svc.sys". For install there
				// is no prefix. The quotes keep paths with spaces as one argument.
				startInfo.Arguments = arg + "\"" + aggpibServicePath + "\"";
				p.StartInfo = startInfo;
				p.Start();
				// Drains the redirected output so that installutil never blocks on a full pipe.
				p.BeginOutputReadLine();
				p.BeginErrorReadLine();
				// Returns after at most 10 seconds whether or not installutil has finished, and
				// its exit code is not read.
				p.WaitForExit(10000);
			}
		}

		public void LaunchIprocsvr()
		{
			string iolibsBinDir = System.IO.Path.Combine(GetIOLibsDirectory(), "Bin");
			string iprocsvr = System.IO.Path.Combine(iolibsBinDir, "iprocsvr.exe");
			if (File.Exists(iprocsvr))
			{
				ProcessStartInfo startInfo = new ProcessStartInfo(iprocsvr);
				Process p = new Process();
				startInfo.WorkingDirectory = iolibsBinDir;
				// The process is started without redirection or waiting, so it runs on after this
				// helper exits.
				startInfo.Arguments = " -q";
				p.StartInfo = startInfo;
				p.Start();
			}
		}

		private string GetInstallUtilDirectory()
		{
			string keyname = @"Software\Microsoft\.NETFramework";
			// If the key has no values, "" is returned, and Path.Combine("", "installutil.exe")
			// yields a bare relative name.
			string installutildir = "";
			RegistryKey regKey = Registry.LocalMachine.OpenSubKey(keyname);
			using (regKey)
			{
				if(regKey.ValueCount != 0)
				{
					string installRoot = regKey.GetValue("InstallRoot", 0).ToString();
					installutildir = System.IO.Path.Combine(installRoot, @"v1.1.4322");
				}
			}
			return installutildir;
		}

		private string GetIOLibsDirectory()
		{
			string keyname = @"Software\Agilent\IO Libraries\CurrentVersion";
			// If the key has no values this stays "", and the callers combine file names onto an
			// empty folder.
			string iolibsDirectory = "";
			RegistryKey regKey = Registry.LocalMachine.OpenSubKey(keyname);
			using (regKey)
			{
				if(regKey.ValueCount != 0)
				{
					iolibsDirectory = regKey.GetValue("BaseDir", 0).ToString();
				}
			}
			return iolibsDirectory;
		}
	}
}

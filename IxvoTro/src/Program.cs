/*
 * Runs an installer given on the command line and then reopens the application through a custom
 * URL scheme, logging each step to a log file under local application data. The arguments are
 * split into the installer path and the launch arguments. The installer runs and is awaited before
 * the launch, and the shared log writer is closed before each return.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace IxvoTro
{
    class Program
    {
        static void Main(string[] args)
		{
			// Setup the logger
			var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PritaVio", "TelbetroWebAgent", "Logs");
			Directory.CreateDirectory(folder);
			// Appending keeps entries from earlier runs, so the header lines mark where each run
			// starts.
			var logger = File.AppendText(Path.Combine(folder, "IxvoTro.log"));
			var version = Assembly.GetEntryAssembly().GetName().Version;
			logger.WriteLine(string.Format("------------------------------------ IxvoTro({0}) ------------------------------------", version));
			logger.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));

			// Check the command-line parameters
			var cmd_args = Environment.GetCommandLineArgs();
			// The executable's own path normally fills the first element, so this rarely triggers;
			// a run without an installer argument stops at the file check below instead.
			if (cmd_args.Length == 0)
			{
				logger.WriteLine("Missing command-line arguments!");
				logger.Close();
				return;
			}

			// Find the setup executable path
			string setup_path = null;
			var launch_args = new List<string>();
			logger.WriteLine("Command-line arguments:");
			foreach (var a in cmd_args)
			{
				logger.WriteLine(a);
				if (a.EndsWith(AppDomain.CurrentDomain.FriendlyName))
					continue; // skip ourself
				// If several arguments match, the last one wins, and all others keep their order
				// for the launch.
				if (a.EndsWith("SecureEndpointManager.exe"))
					setup_path = a;
				else
					launch_args.Add(a);
			}
			// File.Exists returns false for null, so a missing installer argument also ends here.
			if (!File.Exists(setup_path))
			{
				logger.WriteLine("Missing setup file!");
				logger.Close();
				return;
			}

			// Perform the setup
			try
			{
				logger.WriteLine("Installing update...");

				var setup_folder = Path.GetTempPath(); // just, any folder
				var setup_filename = Path.GetFileNameWithoutExtension(setup_path);
				// This is a bare name, so the installer resolves it against the temp working
				// directory. For example, "C:\x\SecureEndpointManager.exe" logs to
				// "SecureEndpointManager.log" in the temp folder.
				var setup_logfile = setup_filename + ".log";
				var process = new Process {
					StartInfo = {
						FileName = setup_path,                   				// Setup file
						WorkingDirectory = setup_folder, 						// Just, any folder
						Arguments = "/passive -l " + setup_logfile, 		// Do-not-prompt-me and save installer log
						UseShellExecute = true
					}
				}; 
				process.Start();
				process.WaitForExit();

				// This line is written whenever the installer exits, whatever its exit code.
				logger.WriteLine("Update succeeded, check " + Path.Combine(setup_folder, setup_logfile) + " for any update related issues.");
			}
			catch (Exception ex)
			{
				// A failed update does not stop the relaunch below.
				logger.WriteLine("Update failed; Reason <" + ex.Message + ">");
			}

			// Check the launch parameters
			if (launch_args.Count == 0)
			{
				logger.WriteLine("Missing launch arguments!");
				logger.Close();
				return;
			}

			// Launch the new version
			try
			{
				logger.WriteLine("Launching Secure Endpoint Manager...");
				// Only the first remaining argument is used, appended after the scheme prefix.
				Process.Start("PritaVioWebAgent://" + launch_args[0]);
			}
			catch (Exception ex)
			{
				logger.WriteLine("Launch failed; Reason <" + ex.Message + ">");
				return;
			}
			finally
			{
				logger.Close();
			}
		}
    }
}

using System;
using System.Diagnostics;
using System.Windows.Forms;
using Clases;
using System.IO;

namespace runhide
{
    static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			Clogs datalogs = new Clogs(Environment.ExpandEnvironmentVariables("%SystemDrive%\\") + "logs\\" + "GLOBAL_DWP_SCR_W1x_ALL_PHY_MEJ_RUN_PS_WITHOUT_WINDOWS.log");

			try
			{
				// SysNative makes a 32-bit process on 64-bit Windows start the 64-bit PowerShell
				// host rather than the redirected 32-bit one.
				String powerShellPath = Environment.ExpandEnvironmentVariables("%windir%\\SysNative\\WindowsPowerShell\\v1.0\\powershell.exe");
				// Index 0 is this executable, so the script path is the first real argument; with
				// no argument this throws and the outer catch logs it.
				String scriptFilePath = Environment.GetCommandLineArgs()[1];
				if (File.Exists(scriptFilePath))
				{
					try
					{
						string scriptFileName = Path.GetFileName(scriptFilePath);
						// The quotes keep a script path containing spaces together as the single
						// value of -file.
						string powerShellArgs = @"-ExecutionPolicy Bypass -file """ + scriptFilePath + @"""";

						datalogs.WriteLog("Run: " + scriptFileName, Clogs.LogType.Informational, "");
						Process p = Process.Start(new ProcessStartInfo(powerShellPath)
						{
							WindowStyle = ProcessWindowStyle.Hidden,
							Arguments = powerShellArgs
						});
						// Waiting is needed so the script's exit code exists before it is logged.
						p.WaitForExit();
						datalogs.WriteLog("Return code: " + p.ExitCode.ToString() + " Script: " + scriptFileName, Clogs.LogType.Informational, "");
						Application.Exit();
					}

					catch (Exception ex)
					{
						datalogs.WriteLog("err: " + ex.Message, Clogs.LogType.Error, "");
						Application.Exit();
					}
				}

			}
			catch (Exception e)
			{
				datalogs.WriteLog("err: " + e.Message, Clogs.LogType.Error, "");
				Application.Exit();
			}

		}

	}

}

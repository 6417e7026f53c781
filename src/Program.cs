/*
 * Runs a fixed chain of external command-line tools over the one file given as the first argument,
 * doing each step only when its executable sits in this program's directory. Main checks for the
 * four tools at startup and stores the results in static flags. It then runs demuxing, wav-to-ac3
 * encoding, logo finding and logo-based editing, in that order. The steps pass data only through
 * files named after the input with a changed extension, so a step is skipped when the file it
 * needs is absent. Each step starts one process, waits for it to end and then clears the shared
 * process field.
 */
using System.Text;


namespace renbetec
{
    class Program
    {
		/// <summary>
		/// Holds the tool process that is running now; every helper sets it, waits, disposes it and
		/// resets it to null, so at most one tool runs at a time.
		/// </summary>
		private static System.Diagnostics.Process mi_Process = null;
		/// <summary>
		/// Base directory of this executable; tool paths are built by appending the file name
		/// straight onto it.
		/// </summary>
		private static string HOME;
		private static string WORK;
		/// <summary>
		/// Set in Main from the file-existence checks; each flag gates one processing step.
		/// </summary>
		private static bool HAVE_BonTsDemux = false;
		private static bool HAVE_aften = false;
		private static bool HAVE_logofindES = false;
		private static bool HAVE_logoskipES = false;

		static int Main(string[] args) 
		{
			// 引数に何もなければ引数の説明を表示して終了する
			if(args.Length == 0)
			{
				System.Console.WriteLine("usage: renbetec.exe *.ts");
				// Waits for a key so the usage text stays on screen before exiting with code 1.
				System.Console.ReadKey();
				return 1;
			}

			HOME = System.AppDomain.CurrentDomain.BaseDirectory;

			if(System.IO.File.Exists(string.Format("{0}{1}", HOME, "BonTsDemuxCLI.exe")))
			{
				System.Console.WriteLine("HAVE BonTsDemuxCLI.exe");
				HAVE_BonTsDemux = true;
			}
			else
			{
				System.Console.WriteLine("NO BonTsDemuxCLI.exe");
				HAVE_BonTsDemux = false;
			}
			if(System.IO.File.Exists(string.Format("{0}{1}", HOME, "aften.exe")))
			{
				System.Console.WriteLine("HAVE aften.exe");
				HAVE_aften = true;
			}
			else
			{
				System.Console.WriteLine("NO aften.exe");
				HAVE_aften = false;
			}
			if (System.IO.File.Exists(string.Format("{0}{1}", HOME, "logofindES.exe")))
			{
				System.Console.WriteLine("HAVE logofindES.exe");
				HAVE_logofindES = true;
			}
			else
			{
				System.Console.WriteLine("NO logofindES.exe");
				HAVE_logofindES = false;
			}
			if (System.IO.File.Exists(string.Format("{0}{1}", HOME, "logoskipES.exe")))
			{
				System.Console.WriteLine("HAVE logoskipES.exe");
				HAVE_logoskipES = true;
			}
			else
			{
				System.Console.WriteLine("NO logoskipES.exe");
				HAVE_logoskipES = false;
			}
			
			System.Console.WriteLine("-------------------------------\n");

			// Only args[0] is processed; any further arguments are ignored.
			System.Console.WriteLine("Precessing {0}\n", args[0]);
			//Demuxing
			{
				if(HAVE_BonTsDemux)
				{
					System.Console.WriteLine("De muxing");
					do_demux(args[0]);
				}
			}

			//audio wav to ac3
			if(HAVE_aften)
			{
				// For an input of a.ts this looks for a.wav in the same folder.
				if(System.IO.File.Exists(System.IO.Path.ChangeExtension(args[0], "wav")))
				{
					System.Console.WriteLine("Converting to ac3");
					do_aften(System.IO.Path.ChangeExtension(args[0], "wav"));
				}
			}

			if(HAVE_logofindES)
			{
				if(System.IO.File.Exists(System.IO.Path.ChangeExtension(args[0], "m2v")))
				{
					System.Console.WriteLine("Finding logo");
					do_logofind(System.IO.Path.ChangeExtension(args[0], "m2v"));
				}
			}

			// Runs after logo finding so that the logo text file it needs can already exist.
			if (HAVE_logoskipES)
			{
				if(System.IO.File.Exists(System.IO.Path.ChangeExtension(args[0], "m2v")))
				{
					System.Console.WriteLine("Editing with logo scan");
					do_logoskip(System.IO.Path.ChangeExtension(args[0], "m2v"));
				}
			}

			//完了報告
			System.Console.WriteLine("\nこの怠け者めが！");
			System.Threading.Thread.Sleep(3 * 1000);
			return 0;
		}

		private static int do_demux(string target)
		{
			StringBuilder tool_path = new StringBuilder(string.Format("{0}{1}", HOME, "BonTsDemuxCLI.exe"));
			// The path is quoted so that a name containing spaces reaches the tool as one
			// argument.
			StringBuilder arguments = new StringBuilder(string.Format("\"{0}\"", target));
			
			System.Diagnostics.ProcessStartInfo psi =
				new System.Diagnostics.ProcessStartInfo(tool_path.ToString(), arguments.ToString());
			mi_Process = System.Diagnostics.Process.Start(psi);

			mi_Process.WaitForExit();
			mi_Process.Dispose();
			mi_Process = null;
			// Always returns 0; Main ignores the return values of all helpers.
			return 0;
		}

		private static int do_aften(string target_wav)
		{
			StringBuilder tool_path = new StringBuilder(string.Format("{0}{1}", HOME, "aften.exe"));
			StringBuilder arguments = new StringBuilder();

			// For a.wav the output is a.ac3 beside it.
			string target_ac3 = System.IO.Path.ChangeExtension(target_wav, "ac3");

			if(System.IO.File.Exists(target_wav))
			{
				arguments.Append("-b 256  ");
				arguments.Append(string.Format("\"{0}\" \"{1}\"", target_wav, target_ac3));

				System.Diagnostics.ProcessStartInfo psi =
					new System.Diagnostics.ProcessStartInfo(tool_path.ToString(), arguments.ToString());
				mi_Process = System.Diagnostics.Process.Start(psi);

				mi_Process.WaitForExit();
				// The exit code is read before Dispose, because the process object can no longer
				// report it afterwards.
				bool encoded = mi_Process.ExitCode == 0;
				mi_Process.Dispose();
				mi_Process = null;

				//変換終わったらwavを消す
				if(encoded)
					System.IO.File.Delete(target_wav);

			}



			return 0;

		}

		private static int do_logofind(string target_m2v)
		{
			StringBuilder tool_path = new StringBuilder(string.Format("{0}{1}", HOME, "logofindES.exe"));
			StringBuilder arguments = new StringBuilder(string.Format("\"{0}\"", target_m2v));

			System.Diagnostics.ProcessStartInfo psi =
				new System.Diagnostics.ProcessStartInfo(tool_path.ToString(), arguments.ToString());
			mi_Process = System.Diagnostics.Process.Start(psi);

			mi_Process.WaitForExit();
			mi_Process.Dispose();
			mi_Process = null;


			return 0;

		}

		private static int do_logoskip(string target_m2v)
		{
			// For a.m2v this gives a.logo.txt.
			string target_logotxt = System.IO.Path.ChangeExtension(target_m2v, "logo.txt");

			// If either file is missing no tool is started, and the method still returns 0.
			if(System.IO.File.Exists(target_m2v) && System.IO.File.Exists(target_logotxt))
			{
				StringBuilder tool_path = new StringBuilder(string.Format("{0}{1}", HOME, "logoskipES.exe"));
				StringBuilder arguments = new StringBuilder(string.Format("\"{0}\"", target_logotxt));
				arguments.Append(string.Format(" \"{0}\"", target_m2v));

				System.Diagnostics.ProcessStartInfo psi =
					new System.Diagnostics.ProcessStartInfo(tool_path.ToString(), arguments.ToString());
				mi_Process = System.Diagnostics.Process.Start(psi);

				mi_Process.WaitForExit();
				mi_Process.Dispose();
				mi_Process = null;
			}


			return 0;
		}

	}

}

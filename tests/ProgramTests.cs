/*
 * xUnit tests that run the built renbetec.dll as a separate process from a fresh temporary folder,
 * with only the chosen stub tools copied beside it, and always pass rec.ts in that folder as the
 * argument. Each test sets up sibling files such as rec.wav or rec.m2v, often generated with
 * ffmpeg by Make. It then checks the printed text, the exit code and which files exist afterwards.
 */
using Xunit;

namespace renbetec.Tests
{
	public class ProgramTests
	{
		private static readonly string BUILT = System.AppContext.BaseDirectory;
		/// <summary>
		/// Four levels up from the build output folder, so it depends on the usual
		/// bin/configuration/framework layout.
		/// </summary>
		private static readonly string STUBS = System.IO.Path.Combine(BUILT, "../../../../stubs");

		/// <summary>
		/// Runs a command with the given text on its input; returns its exit code and what it printed.
		/// </summary>
		private static (int Code, string Output) Exec(string input, string file, params string[] args)
		{
			System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(file, args);
			psi.RedirectStandardInput = true;
			psi.RedirectStandardOutput = true;
			using System.Diagnostics.Process p = System.Diagnostics.Process.Start(psi);
			p.StandardInput.Write(input);
			// Closing input signals end of input, so a child that reads until input ends can
			// finish.
			p.StandardInput.Close();
			// Output is read fully before WaitForExit, so a child that fills the pipe cannot block
			// forever; standard error is not captured.
			string output = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			return (p.ExitCode, output);
		}

		/// <summary>
		/// Makes a two-second file of test picture and tone with ffmpeg, in the format its extension names.
		/// </summary>
		private static void Make(string path)
		{
			// -nostdin keeps ffmpeg from reading the empty input; both sources last two seconds,
			// and the video runs at 25 frames per second.
			Exec("", "ffmpeg", "-nostdin", "-loglevel", "error", "-f", "lavfi", "-i", "testsrc=d=2:s=160x120:r=25",
				"-f", "lavfi", "-i", "sine=d=2", path);
		}

		/// <summary>
		/// A fresh case folder; the program and the given stubs are copied into its app/ folder.
		/// </summary>
		private static string Install(params string[] tools)
		{
			// A new uniquely named folder per test, never deleted, so tests cannot see each
			// other's files.
			string work = System.IO.Directory.CreateTempSubdirectory("renbetec").FullName;
			string app = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(work, "app")).FullName;
			foreach (string f in new[] { "renbetec.dll", "renbetec.runtimeconfig.json" })
				System.IO.File.Copy(System.IO.Path.Combine(BUILT, f), System.IO.Path.Combine(app, f));
			foreach (string t in tools)
				System.IO.File.Copy(System.IO.Path.Combine(STUBS, t), System.IO.Path.Combine(app, t));
			return work;
		}

		private static (int Code, string Output) Run(string work)
		{
			return Exec("", "dotnet", System.IO.Path.Combine(work, "app", "renbetec.dll"), System.IO.Path.Combine(work, "rec.ts"));
		}

		[Fact]
		public void NoArgumentPrintsUsageAndReturnsOne()
		{
			string work = Install();
			// ReadKey needs a terminal: script gives it one, and the x on its input is the key.
			var (code, output) = Exec("x", "script", "-qec", "dotnet " + System.IO.Path.Combine(work, "app", "renbetec.dll"), "/dev/null");
			Assert.Contains("usage: renbetec.exe *.ts", output);
			// Usage must appear before any tool check runs.
			Assert.DoesNotContain("BonTsDemuxCLI", output);
			Assert.Equal(1, code);
		}

		[Fact]
		public void NoToolReportsEachAndLeavesNothing()
		{
			string work = Install();
			System.IO.File.WriteAllText(System.IO.Path.Combine(work, "rec.ts"), "");
			var (code, output) = Run(work);
			foreach (string t in new[] { "BonTsDemuxCLI.exe", "aften.exe", "logofindES.exe", "logoskipES.exe" })
				Assert.Contains("NO " + t, output);
			Assert.Contains("この怠け者めが！", output);
			Assert.Equal(0, code);
			// Only the empty rec.ts remains, so no output file is created when all four tools are
			// missing.
			Assert.Equal(new[] { "rec.ts" }, System.Array.ConvertAll(System.IO.Directory.GetFiles(work), System.IO.Path.GetFileName));
		}

		[Fact]
		public void DemuxWritesM2vAndWavBesideTs()
		{
			string work = Install("BonTsDemuxCLI.exe");
			Make(System.IO.Path.Combine(work, "rec.ts"));
			Run(work);
			Assert.True(System.IO.File.Exists(System.IO.Path.Combine(work, "rec.m2v")));
			Assert.True(System.IO.File.Exists(System.IO.Path.Combine(work, "rec.wav")));
		}

		[Fact]
		public void AftenEncodesWavToAc3AndDeletesWav()
		{
			string work = Install("aften.exe");
			// No rec.ts or rec.wav exists yet, so conversion must not start and the exit code is
			// still 0.
			var (code, output) = Run(work);
			Assert.DoesNotContain("Converting to ac3", output);
			Assert.Equal(0, code);

			string wav = System.IO.Path.Combine(work, "rec.wav");
			Make(wav);
			Run(work);
			byte[] ac3 = System.IO.File.ReadAllBytes(System.IO.Path.Combine(work, "rec.ac3"));
			Assert.Equal(new byte[] { 0x0B, 0x77 }, ac3[..2]);
			Assert.False(System.IO.File.Exists(wav));
		}

		[Fact]
		public void LogofindWritesLogoTxtWithFrameCount()
		{
			string work = Install("logofindES.exe");
			Make(System.IO.Path.Combine(work, "rec.m2v"));
			Run(work);
			// 2 seconds at 25 frames per second gives 50 frames.
			Assert.Equal("50", System.IO.File.ReadAllText(System.IO.Path.Combine(work, "rec.logo.txt")).Trim());
		}

		[Fact]
		public void LogoskipStartsOnlyWithLogoTxt()
		{
			string work = Install("logoskipES.exe");
			string m2v = System.IO.Path.Combine(work, "rec.m2v");
			Make(m2v);
			var (_, output) = Run(work);
			Assert.Contains("Editing with logo scan", output);
			// Without rec.logo.txt the step is announced but must produce no logoskipES: line.
			Assert.DoesNotContain("logoskipES:", output);

			System.IO.File.WriteAllText(System.IO.Path.Combine(work, "rec.logo.txt"), "50");
			(_, output) = Run(work);
			Assert.Contains("logoskipES: " + m2v + " keeps frames", output);
		}
	}
}

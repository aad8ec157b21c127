/*
 * Provides the Windows side of process handling. It detects a running process named DrariRa,
 * quotes argument arrays into one command line, enforces argument limits and starts either the
 * game or a release's launcher. A game start is prefixed with -force-d3d11 and watched for an
 * early failing exit.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;

namespace DrariRa.Launcher {
	public sealed class WindowsRuntime : IRuntime {
		public bool GameRunning() {
			foreach (var process in Process.GetProcessesByName("DrariRa")) {
				using (process) {
					try {
						// A process whose state cannot be read counts as running.
						if (!process.HasExited) {
							return true;
						}
					} catch {
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Every argument is wrapped in quotes. Backslashes are doubled only before a quote or the
		/// closing quote, and a quote becomes \". For example, C:\dir\ turns into "C:\dir\\" and
		/// a\"b turns into "a\\\"b".
		/// </summary>
		public static string Arguments(string[] args) {
			var builder = new StringBuilder();
			foreach (var value in args) {
				if (builder.Length > 0) {
					builder.Append(' ');
				}
				builder.Append('"');
				int slashCount = 0;
				foreach (char c in value) {
					if (c == '\\') {
						slashCount++;
						continue;
					}
					if (c == '"') {
						builder.Append('\\', checked(slashCount * 2 + 1)).Append('"');
						slashCount = 0;
						continue;
					}
					builder.Append('\\', slashCount).Append(c);
					slashCount = 0;
				}
				builder.Append('\\', checked(slashCount * 2)).Append('"');
			}
			return builder.ToString();
		}

		public static void ValidateArguments(string[] args) {
			Policy.Require(args != null && args.Length <= 64, "Too many game arguments.");
			foreach (var arg in args) {
				Policy.Require(arg != null && arg.Length <= 4096 && arg.IndexOf('\0') < 0, "Game argument invalid.");
				Policy.Utf8.GetBytes(arg);
			}
			// The limit applies to the quoted command line, not the raw text, with at most 24000
			// characters.
			Policy.Require(Arguments(args).Length <= 24000, "Game arguments exceed launcher limit.");
		}

		public void Game(string root, string[] args) {
			ValidateArguments(args);
			var list = new System.Collections.Generic.List<string> { "-force-d3d11" };
			list.AddRange(args);
			Start(Policy.Under(root, "DrariRa.exe"), root, Arguments(list.ToArray()), true);
		}

		public void Bootstrapper(string root, string token) {
			Start(Policy.Under(root, "DrariRaLauncher.exe"), root, Arguments(new[] { "--handoff", token }), false);
		}

		static void Start(string exe, string root, string args, bool watchEarlyExit) {
			var info = new ProcessStartInfo { FileName = exe, WorkingDirectory = root, Arguments = args, UseShellExecute = false };
			using (var p = Process.Start(info)) {
				Policy.Require(p != null, "Could not start DrariRa.");
				// A game that exits within 3 seconds with a non-zero code counts as a failed
				// start. One still running at that point counts as started.
				if (watchEarlyExit && p.WaitForExit(3000)) {
					Policy.Require(p.ExitCode == 0, "DrariRa stopped during startup.");
				}
			}
		}
	}
}

using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Allaria.Tests
{
	/// <summary>
	/// Runs the program as a user does, and writes the files that a test needs.
	/// </summary>
	internal static class Run
	{
		internal static string Resources
		{
			get
			{
				string dir = AppDomain.CurrentDomain.BaseDirectory;
				while (!Directory.Exists(Path.Combine(dir, "resources")))
					dir = Path.GetDirectoryName(dir);
				return Path.Combine(dir, "resources");
			}
		}

		// the program's standard output; its standard error goes to err
		internal static string Program(out string err, out int rc, params string[] args)
		{
			StringWriter output = new StringWriter(), error = new StringWriter();
			TextWriter oldout = Console.Out, olderr = Console.Error;
			Console.SetOut(output);
			Console.SetError(error);
			try
			{
				string[] all = new string[args.Length + 2];
				args.CopyTo(all, 0);
				all[args.Length] = "-res";
				all[args.Length + 1] = Resources;
				rc = Allaria.Program.Main(Array.IndexOf(args, "-res") == -1 ? all : args);
			}
			finally
			{
				Console.SetOut(oldout);
				Console.SetError(olderr);
			}
			err = error.ToString();
			return output.ToString().Replace("\r", "");
		}

		internal static string Program(params string[] args)
		{
			string err;
			int rc;
			string res = Program(out err, out rc, args);
			Assert.Equal("", err);
			Assert.Equal(0, rc);
			return res;
		}

		// a file of the test's own, under a fresh folder
		internal static string File(string name, string content)
		{
			string dir = Path.Combine(Path.GetTempPath(), "allaria-tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			string path = Path.Combine(dir, name);
			System.IO.File.WriteAllText(path, content);
			return path;
		}

		// tests/data, the tests' own files
		internal static string Data(string name)
		{
			return Path.Combine(Path.GetDirectoryName(Resources), "tests", "data", name);
		}
	}
}

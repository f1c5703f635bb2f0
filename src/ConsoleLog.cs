using System;

namespace Allaria
{
	/// <summary>
	/// Error messages of the engine go to standard error.
	/// </summary>
	internal static class ConsoleLog
	{
		internal static void WriteLog(string message)
		{
			Console.Error.WriteLine(message);
		}
	}
}

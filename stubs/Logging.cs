// Stand-in for the maker's Rendario.Logging library, which cannot be had: writes each logged
// exception as one line to standard error.
using System;

namespace Rendario.Logging
{
	public static class Log
	{
		public static void WriteException(string message, string category, string source, Exception ex)
		{
			Console.Error.WriteLine("{0} [{1}] {2}: {3}: {4}", source, category, message, ex.GetType().Name, ex.Message);
		}
	}
}

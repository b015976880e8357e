using System;
using System.Diagnostics;

namespace Telerik.Utilities
{
	public static class Log
	{
		/// <summary>Writes a failure that is not thrown on as one error line.</summary>
		public static void Exception(object sender, string message, Exception x)
		{
			Trace.TraceError("{0}: {1} ({2})", sender, message, x.GetType().FullName);
		}
	}
}

using System.Text.RegularExpressions;

namespace Telerik.DataAccess.Providers
{
	public static class NolicsProvidersHelper
	{
		/// <summary>Finds each single quote of a value written into SQL text.</summary>
		public static readonly Regex singleQuotesRegex = new Regex("'");

		/// <summary>Doubles the single quote found, as Oracle's string literals want it.</summary>
		public static string ReplaceSingleQuotes(Match match)
		{
			return "''";
		}
	}
}

/*
 * Subclasses OracleProvider, only forwarding the connection name to its constructor.
 */
using Nolics.ORMapper.DataProviders;

namespace Telerik.DataAccess.Providers
{
	public class ExtendedOracleProvider : OracleProvider
	{
		public ExtendedOracleProvider(string connectionName) :
			base(connectionName)
		{
		}
	}
}

// Stand-in for the Oracle server: no server or client library can be had here, so a Connection
// keeps each command it is handed, in order, with its parameters, and runs none of them.
using System.Collections.Generic;
using System.Data;

namespace Nolics
{
    public class Connection
    {
        /// <summary>The commands handed to the connection, in order.</summary>
        public List<IDbCommand> Statements { get; } = new List<IDbCommand>();

        /// <summary>Keeps a query and answers it with no rows.</summary>
        public IDataReader ExecuteReader(IDbCommand command)
        {
            Statements.Add(command);
            return new DataTable().CreateDataReader();
        }

        /// <summary>Keeps any other statement and answers that it touched no rows.</summary>
        public int ExecuteNonQuery(IDbCommand command)
        {
            Statements.Add(command);
            return 0;
        }
    }
}

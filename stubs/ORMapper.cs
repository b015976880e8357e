// Working replacement for the ORM that loads the providers: class and query information read from
// FieldValue attributes, and the Oracle statement builder, which writes each query's SQL with bound
// parameters and hands it to the Connection. Only what the providers call is here.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OracleClient;
using System.Reflection;
using System.Text;
using Nolics.ORMapper.Base;

namespace Nolics.ORMapper
{
    public enum QueryCondition { Equal, NotEqual, Less, LessOrEqual, Greater, GreaterOrEqual, Like }

    /// <summary>Marks a property as a column, named by the attribute where given, else by the property.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class FieldValueAttribute : Attribute
    {
        private readonly string name;

        public FieldValueAttribute() { }

        public FieldValueAttribute(string name) { this.name = name; }

        internal string PropertyName { get; set; }

        public string EffectiveFieldName => name ?? PropertyName;
    }

    public class QueryConditionAttribute : Attribute
    {
        public QueryConditionAttribute(QueryCondition condition) { Condition = condition; }

        public QueryCondition Condition { get; }

        /// <summary>The set of conditions this one belongs to.</summary>
        public int ConditionSet { get; set; }

        /// <summary>The name of the property compared.</summary>
        public string ConditionField { get; set; }

        public OdbClassManager.OdbClassInfo TargetClass(OdbClassManager.OdbClassInfo classInfo) => classInfo;

        public FieldValueAttribute ConditionFieldInfo(OdbClassManager.OdbClassInfo classInfo) =>
            classInfo.Fields.Find(f => f.PropertyName == ConditionField);
    }

    public static class OdbClassManager
    {
        public class OdbClassInfo
        {
            public OdbClassInfo(Type actualClass)
            {
                ActualClass = actualClass;
                foreach (PropertyInfo property in actualClass.GetProperties())
                {
                    FieldValueAttribute field = property.GetCustomAttribute<FieldValueAttribute>();
                    if (field == null) continue;
                    field.PropertyName = property.Name;
                    Fields.Add(field);
                }
            }

            public Type ActualClass { get; }

            public List<FieldValueAttribute> Fields { get; } = new List<FieldValueAttribute>();

            /// <summary>The class that holds the column: this one, as these classes inherit no columns.</summary>
            public OdbClassInfo DeclaringClass(FieldValueAttribute field) => this;
        }

        public class OdbQueryInfo
        {
            public OdbQueryInfo(Type queryClass, Type dataClass)
            {
                QueryClass = queryClass;
                ClassInfo = new OdbClassInfo(dataClass);
            }

            public Type QueryClass { get; }

            public OdbClassInfo ClassInfo { get; }

            /// <summary>A declared query: its conditions, row limit and order come from here, not from the query data.</summary>
            public bool IsProcedureQuery { get; set; }

            public int MaxRows { get; set; }

            public List<QueryConditionInfo> Conditions { get; set; }

            public string OrderBy { get; set; }
        }

        public class QueryConditionInfo
        {
            public QueryConditionAttribute Condition { get; set; }

            /// <summary>The query parameter's field; null for a dynamic condition.</summary>
            public FieldValueAttribute Field { get; set; }
        }
    }

    /// <summary>Lays out a dynamic query's data as the ORM does: four columns a condition, then "$orderBy".</summary>
    public class DynamicQueryData
    {
        private readonly DataTable table = new DataTable();
        private readonly List<object> values = new List<object>();

        public DynamicQueryData Where(string property, QueryCondition condition, object value, bool or = false)
        {
            int n = values.Count / 4 + 1;
            table.Columns.Add("$cond_type" + n, typeof(string));
            table.Columns.Add("$cond_or" + n, typeof(bool));
            table.Columns.Add("$cond_property" + n, typeof(string));
            table.Columns.Add("p" + n, typeof(object));
            values.AddRange(new object[] { condition.ToString(), or, property, value });
            return this;
        }

        public DataRow Row(string orderBy = "")
        {
            table.Columns.Add("$orderBy", typeof(string));
            values.Add(orderBy);
            return table.Rows.Add(values.ToArray());
        }
    }
}

namespace Nolics.ORMapper.Base
{
    public enum SQLCommandTypes { Select }

    public enum SelectDirection { None }

    public class SelectTableList : List<OdbClassManager.OdbClassInfo> { }

    public class StmtContext
    {
        public StmtContext(OdbClassManager.OdbQueryInfo queryInfo)
        {
            QueryInfo = queryInfo;
            ClassInfo = queryInfo.ClassInfo;
        }

        public OdbClassManager.OdbQueryInfo QueryInfo { get; }

        public OdbClassManager.OdbClassInfo ClassInfo { get; }
    }

    public class SQLCommandEventArgs : EventArgs
    {
        public SQLCommandEventArgs(SQLCommandTypes type, IDbCommand command, OdbClassManager.OdbQueryInfo queryInfo)
        {
            Command = command;
        }

        public IDbCommand Command { get; }

        public Exception QueryException { get; set; }
    }

    public abstract class SQLBlockBuilder
    {
        /// <summary>Runs a query of info's class with the given query data.</summary>
        public IDataReader Query(OdbClassManager.OdbQueryInfo info, DataRow queryData, int maxRows, string groupName) =>
            EmitQuery(new StmtContext(info), queryData, maxRows, groupName);

        protected abstract IDataReader EmitQuery(StmtContext context, DataRow queryData, int maxRows, string groupName);
    }
}

namespace Nolics.ORMapper.DataProviders
{
    public class OracleProvider
    {
        private readonly Connection connection = new Connection();

        public OracleProvider(string connectionName) { Name = connectionName; }

        /// <summary>The name the provider is configured under.</summary>
        public string Name { get; }

        public Connection GetConnection() => connection;

        public virtual SQLBlockBuilder GetSQLBuilder() => new OracleStmtBuilder(this, GetConnection());

        public virtual void ExecSchemaChange(string change) => GetConnection().ExecuteNonQuery(new OracleCommand(change));

        /// <summary>Called after each command a builder runs; throws the command's failure, if any.</summary>
        public virtual void OnAfterExecuteCommand(SQLCommandEventArgs args)
        {
            if (args.QueryException != null) throw args.QueryException;
        }
    }

    public class OracleStmtBuilder : SQLBlockBuilder
    {
        private static readonly Dictionary<QueryCondition, string> operators = new Dictionary<QueryCondition, string>
        {
            { QueryCondition.Equal, "=" }, { QueryCondition.NotEqual, "<>" },
            { QueryCondition.Less, "<" }, { QueryCondition.LessOrEqual, "<=" },
            { QueryCondition.Greater, ">" }, { QueryCondition.GreaterOrEqual, ">=" },
            { QueryCondition.Like, "LIKE" },
        };

        private readonly OracleProvider provider;
        private readonly Connection connection;
        private StringBuilder text;

        /// <summary>The names of the selected fields; this builder keeps none.</summary>
        protected string[] fNames;

        public OracleStmtBuilder(OracleProvider provider, Connection con)
        {
            this.provider = provider;
            connection = con;
        }

        protected IDbCommand CurrentCommand { get; private set; }

        protected void NewStatement()
        {
            CurrentCommand = new OracleCommand();
            text = new StringBuilder();
        }

        protected void EmitText(string s) => text.Append(s);

        protected IDataReader EndStatement(SQLCommandEventArgs ea, DataRow queryData)
        {
            CurrentCommand.CommandText = text.ToString();
            IDataReader reader = null;
            try
            {
                reader = connection.ExecuteReader(CurrentCommand);
            }
            catch (Exception x) when (ea != null)
            {
                ea.QueryException = x;
            }
            if (ea != null) provider.OnAfterExecuteCommand(ea);
            return reader;
        }

        /// <summary>The query of a class with no provider-specific query: AND inside a condition set, OR between sets.</summary>
        protected override IDataReader EmitQuery(StmtContext context, DataRow queryData, int maxRows, string groupName)
        {
            NewStatement();
            OdbClassManager.OdbQueryInfo info = context.QueryInfo;
            List<OdbClassManager.QueryConditionInfo> conditions = new List<OdbClassManager.QueryConditionInfo>();
            if (info.IsProcedureQuery)
            {
                if (maxRows == 0) maxRows = info.MaxRows;
                if (info.Conditions != null) conditions.AddRange(info.Conditions);
            }
            else
            {
                int group = 0;
                for (int n = 1; queryData.Table.Columns.Contains("$cond_type" + n); n++)
                {
                    QueryConditionAttribute condition = new QueryConditionAttribute(
                        (QueryCondition)Enum.Parse(typeof(QueryCondition), (string)queryData["$cond_type" + n], true));
                    if ((bool)queryData["$cond_or" + n]) group++;
                    condition.ConditionSet = group;
                    condition.ConditionField = (string)queryData["$cond_property" + n];
                    conditions.Add(new OdbClassManager.QueryConditionInfo { Condition = condition });
                }
            }
            EmitBeginQuery(context, queryData, maxRows, groupName);
            EmitSelect(context, conditions, maxRows, groupName);
            bool whereClause = EmitWhereLimit(maxRows);
            for (int i = 0; i < conditions.Count; i++)
            {
                if (i == 0) EmitText(whereClause ? " AND ( (" : " WHERE ( (");
                else if (conditions[i].Condition.ConditionSet != conditions[i - 1].Condition.ConditionSet) EmitText(" ) OR ( ");
                else EmitText(" AND ");
                EmitCondition(conditions[i].Condition, conditions[i].Field, info, queryData, i + 1);
            }
            if (conditions.Count > 0) EmitText(" ) ) ");
            EmitCustomWhere(context, whereClause, queryData);
            string orderBy = info.IsProcedureQuery ? info.OrderBy : (string)queryData["$orderBy"];
            if (!string.IsNullOrEmpty(orderBy))
            {
                EmitText(" ORDER BY ");
                EmitText(orderBy);
            }
            EmitEndQuery(context, queryData, maxRows, groupName);
            return EndStatement(queryData != null ? new SQLCommandEventArgs(SQLCommandTypes.Select, CurrentCommand, info) : null, queryData);
        }

        protected void EmitSelect(StmtContext context, List<OdbClassManager.QueryConditionInfo> conditions, int maxRows, string group)
        {
            EmitText("SELECT ");
            EmitSelectMax(context, maxRows);
            SelectTableList tableList = new SelectTableList();
            EmitSelectTable(context.QueryInfo, context.ClassInfo, context.ClassInfo, tableList, null, SelectDirection.None);
            EmitRelatedTables(context.QueryInfo, context.ClassInfo, tableList, group);
            EmitText("\n    FROM ");
            EmitSelectFrom(context, tableList);
        }

        /// <summary>Writes each column of classInfo and lists its table.</summary>
        protected void EmitSelectTable(OdbClassManager.OdbQueryInfo queryInfo, OdbClassManager.OdbClassInfo classInfo,
            OdbClassManager.OdbClassInfo selectClass, SelectTableList tableList, object relation, SelectDirection direction)
        {
            for (int i = 0; i < classInfo.Fields.Count; i++)
            {
                if (i > 0) EmitText(", ");
                EmitTableName(classInfo);
                EmitText(".\"" + classInfo.Fields[i].EffectiveFieldName.ToUpper() + "\"");
            }
            tableList.Add(classInfo);
        }

        protected void EmitSelectFrom(StmtContext context, SelectTableList tableList)
        {
            for (int i = 0; i < tableList.Count; i++)
            {
                if (i > 0) EmitText(", ");
                EmitTableName(tableList[i]);
            }
        }

        protected virtual void EmitTableName(OdbClassManager.OdbClassInfo dbClassInfo) =>
            EmitText("\"" + dbClassInfo.ActualClass.Name.ToUpper() + "\"");

        /// <summary>Writes "table"."COLUMN" operator :pN, binding pN to the query parameter's field, else to column pN.</summary>
        protected void EmitCondition(QueryConditionAttribute cond, FieldValueAttribute field, OdbClassManager.OdbQueryInfo info, DataRow queryData, int n)
        {
            FieldValueAttribute column = cond.ConditionFieldInfo(info.ClassInfo);
            EmitTableName(cond.TargetClass(info.ClassInfo).DeclaringClass(column));
            string name = "p" + n;
            EmitText(".\"" + column.EffectiveFieldName.ToUpper() + "\" " + operators[cond.Condition] + " :" + name);
            CurrentCommand.Parameters.Add(new OracleParameter(name, field != null ? queryData[field.EffectiveFieldName] : queryData[name]));
        }

        // Oracle counts ROWNUM before ORDER BY sorts, so the row limit goes around the whole query, not in its WHERE clause.
        protected bool EmitWhereLimit(int maxRows) => false;

        protected void EmitSelectMax(StmtContext context, int maxRows) { }

        protected void EmitBeginQuery(StmtContext context, DataRow queryData, int maxRows, string groupName)
        {
            if (maxRows > 0) EmitText("SELECT * FROM (");
        }

        protected void EmitEndQuery(StmtContext context, DataRow queryData, int maxRows, string groupName)
        {
            if (maxRows > 0) EmitText(") WHERE ROWNUM <= " + maxRows);
        }

        // These classes have no relations, and these queries no custom WHERE text.
        protected void EmitRelatedTables(OdbClassManager.OdbQueryInfo queryInfo, OdbClassManager.OdbClassInfo classInfo, SelectTableList tableList, string group) { }

        protected void EmitCustomWhere(StmtContext context, bool whereClause, DataRow queryData) { }
    }
}

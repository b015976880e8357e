/*
 * Wraps the Oracle data provider so that commands failing with Oracle error code 1460 are retried
 * with their large binary and text parameters moved into temporary LOBs. It also adds a statement
 * builder that writes its own SELECT text for query classes implementing the dynamic-field,
 * dynamic-IN-field or reverse-priority interfaces. GCOracleProvider hands out a GCOracleBuilder
 * and holds the Fields dictionary that the builder reads. The two dynamic query paths rebuild
 * their conditions from the query row, call SetSorting, and emit a select that self-joins the
 * MetaData table under aliases T1, T2 and so on. Builder fields such as keyCount, sortIndex and
 * the alias flags carry state from SetSorting through EmitGCSelect and EmitJoin into the WHERE
 * loop, so these steps must run in that order for each statement.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Data;
using System.Data.OracleClient;
using Nolics;
using Nolics.ORMapper;
using Nolics.ORMapper.Base;
using Nolics.ORMapper.DataProviders;
using Telerik.Cms.Engine.Data;
using Telerik.Cms.Engine;
using Telerik.Cms.Engine.Data.Providers;
using Telerik.DataAccess.Providers;
using Telerik.Utilities;

namespace Telerik.DataAccess
{
	/// <summary>
	/// Adds two things to the extended Oracle provider: schema-change failures are logged instead
	/// of thrown, and commands rejected with error code 1460 are retried with their oversized
	/// parameters sent as LOBs.
	/// </summary>
	public class DefaultOracleProvider : ExtendedOracleProvider
	{
		//Constructors
		public DefaultOracleProvider(string connectionName) : 
			base(connectionName)
		{
		}
		
		/// <summary>
		/// Custom method for executing schema changes.
		/// </summary>
		/// <param name="change">The change query to execute.</param>
		public override void ExecSchemaChange(string change)
		{
			// Only an OracleException is caught here, logged and swallowed, so the caller goes on
			// with its next schema change. Exceptions of any other type still propagate.
			try
			{
				base.ExecSchemaChange(change);
			}
			catch (OracleException x)
			{
				// The logged message carries both the statement text and Oracle's own message, so
				// the failing change can be identified from the log alone.
				string message = String.Format(
					"Oracle failed to execute '{0}' with '{1}'",
					change,
					x.Message
				); 
				Log.Exception(this, message, x);
			}
		}
        /// <summary>
        /// Occurs after executing an SQL command.
        /// </summary>
        /// <param name="args">The event arguments.</param>
        /// <exception cref="Exception">If the method is not overridden it throws the associated exception, if any.</exception>
        public override void OnAfterExecuteCommand(SQLCommandEventArgs args) {
            // The retry is attempted only when the query failed with an OracleException whose Code
            // is 1460. Every other outcome goes straight to the base handler at the end of the
            // method.
            if (args.QueryException != null && args.QueryException is OracleException && ((OracleException)args.QueryException).Code == 1460)
            {
                // Holds the positions in cmd.Parameters of the parameters whose OracleType is
                // changed below. Because they are positions, they also index the backupParams
                // array built later.
                List<int> parameterIndexes = new List<int>();
                int counter = 0;
                // The cast assumes the provider always runs OracleCommand instances, because the
                // retry needs Oracle-specific parameter types and LOB support.
                OracleCommand cmd = (OracleCommand)args.Command;
                foreach (OracleParameter p in cmd.Parameters)
                {
                    // Binary parameters bound as Raw are retyped to Blob, and their positions are
                    // recorded for the LOB upload.
                    if (p.DbType == DbType.Binary && p.OracleType == OracleType.Raw)
                    {
                        parameterIndexes.Add(counter);
                        p.OracleType = OracleType.Blob;
                    }
                    else
                        if (p.DbType == DbType.String && p.OracleType == OracleType.NVarChar && !p.Value.Equals(DBNull.Value) && ((string)p.Value).Length > 2000)
                        {
                            // String parameters bound as NVarChar are retyped to Clob only when
                            // they are not DBNull and are longer than 2000 characters. For
                            // example, a 2500-character value is switched and a 1500-character
                            // value is kept as it is.
                            parameterIndexes.Add(counter);
                            p.OracleType = OracleType.Clob;
                        }
                    // counter advances for every parameter, whether or not it was retyped, so each
                    // recorded index is the parameter's true position in the collection.
                    counter++;
                }

                // When no parameter qualified, nothing is retried and the original exception
                // passes unchanged to the base handler.
                if (parameterIndexes.Count > 0)
                {
                    // The parameters are copied out because the collection is cleared for every
                    // temporary-LOB command below. The array keeps the same parameter objects,
                    // including their new OracleType, so the original parameter list can be put
                    // back afterwards.
                    OracleParameter[] backupParams = new OracleParameter[cmd.Parameters.Count];
                    cmd.Parameters.CopyTo(backupParams, 0);
                    string backupText = cmd.CommandText;
                    // The temporary-LOB statements are anonymous PL/SQL blocks, so they must run
                    // as Text. The type is set to StoredProcedure again before the final retry.
                    cmd.CommandType = CommandType.Text;

                    foreach (int index in parameterIndexes)
                    {
                        byte[] bContent;
                        string type;

                        // actualParam is the object held in the backup array, so assigning its
                        // Value later changes the parameter that is re-added for the retry.
                        OracleParameter actualParam = backupParams[index];
                        if (actualParam.OracleType == OracleType.Clob)
                        {
                            // Clob text is converted to UTF-16 bytes with Encoding.Unicode, and
                            // the temporary LOB is declared as nclob.
                            bContent = Encoding.Unicode.GetBytes((string)actualParam.Value);
                            type = "nclob";
                        }
                        else
                        {
                            // Blob parameters already hold a byte array, which is written to the
                            // LOB unchanged.
                            bContent = (byte[])actualParam.Value;
                            type = "blob";
                        }

                        cmd.Parameters.Clear();
                        // The block declares a LOB variable named after the parameter index,
                        // creates a temporary LOB in it with dbms_lob.createtemporary, and returns
                        // it through :tempblob. For index 2 of type blob, the text starts with
                        // "declare xx2 blob;".
                        cmd.CommandText = String.Format(@"declare xx{0} {1}; begin dbms_lob.createtemporary(xx{0}, false, 0); :tempblob := xx{0}; end;", index, type);
                        // The output parameter uses the parameter's new OracleType, Clob or Blob,
                        // so the returned value arrives as an OracleLob.
                        cmd.Parameters.Add(new OracleParameter("tempblob", actualParam.OracleType)).Direction = ParameterDirection.Output;

                        cmd.ExecuteNonQuery();

                        // The content is written between BeginBatch and EndBatch in ReadWrite
                        // mode. The LOB object then replaces the original string or byte array as
                        // the parameter's value.
                        OracleLob lobstream = (OracleLob)cmd.Parameters[0].Value;
                        lobstream.BeginBatch(OracleLobOpenMode.ReadWrite);
                        lobstream.Write(bContent, 0, bContent.Length);
                        lobstream.EndBatch();
                        actualParam.Value = lobstream;
                    }

                    // Once every LOB is filled, the saved parameters and command text are restored
                    // and the original command is executed once more.
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddRange(backupParams);
                    cmd.CommandText = backupText;
                    cmd.CommandType = CommandType.StoredProcedure;
                    try
                    {
                        // If the retry succeeds, QueryException is cleared so the base handler
                        // sees no error. If it fails, the new OracleException replaces the
                        // original one.
                        cmd.ExecuteNonQuery();
                        args.QueryException = null;
                    }
                    catch (OracleException x)
                    {
                        args.QueryException = x;
                    }
                }
            }
            // Runs on every path, so the base handler always sees the final QueryException,
            // whether it was cleared, replaced or left unchanged.
            base.OnAfterExecuteCommand(args);
        }
	}

    /// <summary>
    /// Implements the three query-path interfaces and returns the custom builder. Its Fields
    /// dictionary decides which conditions the IN path writes as literal IN lists.
    /// </summary>
    public class GCOracleProvider : DefaultOracleProvider, IDynamicINFields, IDynamicFields,IReverseConditionPriority {
        /// <summary>
        /// Stays null until the setter assigns it. While it is null, the IN path sends every
        /// condition through the normal EmitCondition.
        /// </summary>
        private Dictionary<string, Type> fields = null;
        public GCOracleProvider(string connectionName) : base(connectionName) { }

        /// <summary>
        /// Builds sql statement.
        /// </summary>
        /// <returns>The SQL builder to use for querying the database.</returns>
        public override SQLBlockBuilder GetSQLBuilder() {
            // A new builder is created on every call, bound to this provider and to a connection
            // from the base class. As a result, its sort and alias state starts fresh for each
            // builder.
            return new GCOracleBuilder(this, base.GetConnection());
        }

        #region IDynamicINFields Members

        /// <summary>
        /// The keys are condition field names, matched against the full name before any dotted
        /// prefix is removed. The Type values are not read by the builder code shown.
        /// </summary>
        public Dictionary<string, Type> Fields {
            get {
                return fields;
            }
            set {
                fields = value;
            }
        }
        #endregion
    }

    /// <summary>
    /// Builds Oracle SELECT text for query classes that use dynamic fields. Key conditions on the
    /// MetaData table become self-joins aliased T1, T2 and so on, and sorting on a meta key is done
    /// through an extra aliased join.
    /// </summary>
    public class GCOracleBuilder : OracleStmtBuilder {
        #region Helper Variables

        /// <summary>
        /// True when the sort key is also filtered by a Key condition, or when there are no Key
        /// conditions at all. In that case EmitGCSelect adds no separate join for sorting.
        /// </summary>
        private bool isFilterSort = false;
        /// <summary>
        /// While set, EmitTableName writes only the alias "T" plus keyCount for the MetaData table
        /// instead of its table name.
        /// </summary>
        private bool emitAsAlias = false;
        /// <summary>
        /// While set, EmitTableName writes the MetaData table name followed by its alias once, then
        /// switches to alias-only mode.
        /// </summary>
        private bool emitWithAlias = false;
        /// <summary>
        /// Number of Key conditions SetSorting counted before it found the sort key, or all of them
        /// when it found no match.
        /// </summary>
        private int keyFields = 0;
        /// <summary>
        /// Number used in the current MetaData alias. It starts at 1 for the table in FROM and is
        /// increased by EmitJoin and by each later Key condition in the WHERE loops.
        /// </summary>
        private int keyCount = 1;
        /// <summary>
        /// Alias number whose columns the ORDER BY and the KEYVALUE filter use. It stays -1 until
        /// SetSorting or EmitGCSelect assigns it.
        /// </summary>
        private int sortIndex = -1;
        private string sortCol = null;
        private string sortField = null;
        private string sortDir = null;

        /// <summary>
        /// Keeps the current query row so that EmitGCSelect, which has no row parameter, can read
        /// Key values with the same indexing as the WHERE loop.
        /// </summary>
        private DataRow _tempQueryData;

        private GCOracleProvider provider;

        /// <summary>
        /// These interface types are tested against the query class in EmitQuery to pick the emit
        /// path.
        /// </summary>
        private Type dynFldType = typeof(IDynamicFields);
        private Type dynINFldType = typeof(IDynamicINFields);
        private Type revPriorityType = typeof(IReverseConditionPriority);
        #endregion

        public GCOracleBuilder(GCOracleProvider provider, Connection con)
            : base(provider, con) {
            this.provider = provider;
        }

        #region EmitQuery

        /// <summary>
        /// The checks run in a fixed order: IN fields first, then dynamic fields, then reverse
        /// priority. A query class implementing several of these interfaces takes the first path
        /// that matches, and any other class uses the base builder.
        /// </summary>
        protected override IDataReader EmitQuery(StmtContext context, DataRow queryData, int maxRows, string groupName) {
            //The meta classes doesn't support the full use of NHQuery functionality. Overriding some functions is necessary

            if(dynINFldType.IsAssignableFrom( context.QueryInfo.QueryClass)) {
                return EmitGCSqlINStatementQuery(context, queryData, maxRows, groupName);
            }
            if(dynFldType.IsAssignableFrom(context.QueryInfo.QueryClass)) {
                return EmitGCQuery(context, queryData, maxRows, groupName);
            }
            if(revPriorityType.IsAssignableFrom(context.QueryInfo.QueryClass)) {
                return EmitReversePriorityQuery(context, queryData, maxRows, groupName);
            }
            return base.EmitQuery(context, queryData, maxRows, groupName);
        }

        private IDataReader EmitGCSqlINStatementQuery(StmtContext context, DataRow queryData, int maxRows, string groupName) {
            // group starts at -1 and increases by one at each condition whose "$cond_or" flag is
            // true. Conditions before the first OR therefore stay in set -1, meaning plain AND.
            // For example, flags false, true, false, true give the sets -1, 0, 0, 1.
            int group = -1;
            List<OdbClassManager.QueryConditionInfo> conditions = new List<OdbClassManager.QueryConditionInfo>();
            // Conditions are read from columns numbered from 1 until "$cond_typeN" is missing. For
            // example, columns up to $cond_type3 yield three conditions. The condition type is
            // parsed without regard to case.
            for (int counter = 1; queryData.Table.Columns.Contains(String.Format("$cond_type{0}", counter)); counter++) {
                OdbClassManager.QueryConditionInfo info = new OdbClassManager.QueryConditionInfo();
                conditions.Add(info);
                info.Condition = new QueryConditionAttribute(
                    (QueryCondition)Enum.Parse(typeof(QueryCondition), (string)queryData[String.Format("$cond_type{0}", counter)], true)
                );
                if (counter > 0 && (bool)queryData[String.Format("$cond_or{0}", counter)])
                    group++;

                info.Condition.ConditionSet = group;
                info.Condition.ConditionField = (string)queryData[String.Format("$cond_property{0}", counter)];
            }

            // Sorting has to be resolved before the select, because EmitGCSelect reads
            // isFilterSort and sets sortIndex for the sort join.
            SetSorting(conditions, queryData);

            NewStatement();
            _tempQueryData = queryData;
            EmitBeginQuery(context, queryData, maxRows, groupName);
            // EmitGCSelect raises keyCount while it writes the joins. Resetting it to 1 afterwards
            // lets the WHERE loop assign aliases again from T1, in the same order as the joins.
            EmitGCSelect(context, conditions, maxRows, groupName);
            keyCount = 1;
            bool first = true;
            bool whereClause = false;
            emitAsAlias = true;
            // Records whether the WHERE clause was opened with two parentheses (true) or three
            // (false), which decides how many are closed at the end.
            bool lastCondOpen = true;
            string keyTemp = string.Empty;

            for (int i = 0; i < conditions.Count; i++) {
                OdbClassManager.QueryConditionInfo c = conditions[i];
                OdbClassManager.QueryConditionInfo nextCond;
                OdbClassManager.QueryConditionInfo prevCond;

                if (i > 0) prevCond = conditions[i - 1];
                else prevCond = null;

                if (i + 1 < conditions.Count) nextCond = conditions[i + 1];
                else nextCond = null;

                // A Key condition is skipped when its value repeats the previous Key value and
                // both neighbouring conditions are OR-grouped. The same rule in EmitGCSelect skips
                // its join, so aliases stay aligned. The value is read at position i*4+3, for
                // example position 3 for i=0 and 11 for i=2.
                if (c.Condition.ConditionField == "Key") {
                    if (keyTemp == ((string)queryData[i * 4 + 3]) &&
                        prevCond != null && prevCond.Condition.ConditionSet >= 0 &&
                        nextCond != null && nextCond.Condition.ConditionSet >= 0) continue;
                    keyTemp = (string)queryData[i * 4 + 3];
                    // Every Key condition after the first moves to the next alias, so its MetaData
                    // columns are qualified as T2, T3 and so on.
                    if (first) first = false; else keyCount++;

                    
                }
                // For example, two ungrouped conditions produce " WHERE ( (" c1 " AND " c2, and
                // the final step appends " ) ) ".
                if (c.Condition.ConditionSet == -1) {
                    //Not Grouped (AND)
                    if (whereClause) {
                        //Already where clause, so add the condition
                        //Not groupped:
                        //AND ... AND ...
                        //Groupped:
                        //AND ... ) AND ...
                        if (prevCond != null && prevCond.Condition.ConditionSet == 0 &&
                            nextCond != null && nextCond.Condition.ConditionSet == -1) {
                            // When a set-0 group is followed by an ungrouped condition, the
                            // group's parenthesis is closed before the AND, and the close count
                            // returns to two.
                            EmitText(") AND ");
                            lastCondOpen = true;
                        } else
                            EmitText(" AND ");
                    } else {
                        //First where clause
                        if (nextCond != null && nextCond.Condition.ConditionSet == 0) {
                            // When the next condition starts an OR group, a third parenthesis is
                            // opened, and lastCondOpen is cleared so that three are closed at the
                            // end.
                            EmitText(" WHERE ( ( (");
                            lastCondOpen = false;
                        }
                        else
                            EmitText(" WHERE ( (");
                        whereClause = true;
                    }
                }
                else if (c.Condition.ConditionSet >= 0) {
                    // group still holds the previous condition's set. Coming from ungrouped
                    // conditions, the group is opened with " AND (". Otherwise its members are
                    // joined with " OR ".
                    if (whereClause && group == -1) {
                        EmitText(" AND (");
                        lastCondOpen = false;
                    } else if (whereClause)
                        EmitText(" OR ");
                    else EmitText(" AND ");
                }
                string fieldName = c.Condition.ConditionField;
                Dictionary<string, Type> fl = provider.Fields;
                if (fl != null && fl.ContainsKey(fieldName)) {
                    // Only the last segment of a dotted name is used as the column name. For
                    // example, "Meta.Color" becomes "Color".
                    if (fieldName.IndexOf('.') > -1) {
                        string[] names = fieldName.Split('.');
                        fieldName = names[names.Length - 1];
                    }
                    object condValue;
                    // The value is read from the field's effective column when the condition has a
                    // Field. Otherwise it comes from the positional column "pN", where N is i+1.
                    if (c.Field != null)
                    {
                        condValue = queryData[c.Field.EffectiveFieldName];
                    }
                    else
                    {
                        condValue = queryData["p" + (i + 1)];
                    }
                    // Guid values, and strings that contain no inner quote once their outer quotes
                    // are trimmed, go through the normal EmitCondition. For example, "'red'" does,
                    // while "'a','b'" becomes a literal IN list.
                    if (condValue is Guid)EmitCondition(c.Condition, c.Field, context.QueryInfo, queryData, i + 1);
                    else if (condValue is string && condValue.ToString().Trim('\'').IndexOf('\'') < 0) EmitCondition(c.Condition, c.Field, context.QueryInfo, queryData, i + 1);
                    else {
                        string valueItem=condValue.ToString();
                        // Quotes inside the value are rewritten through the shared helper's regex
                        // and evaluator. The outer quotes are then trimmed, and the value is
                        // wrapped as an N'...' national-character literal.
                        valueItem = NolicsProvidersHelper.singleQuotesRegex.Replace(valueItem, new MatchEvaluator(NolicsProvidersHelper.ReplaceSingleQuotes));
                        valueItem = valueItem.Trim('\'');
                        valueItem = string.Format("'{0}'",valueItem);
                        valueItem = "N"+valueItem;
                        // A comma-separated value replaces the single literal. Each part is
                        // trimmed, passed through the same quote handling and wrapped as N'part',
                        // and the trailing comma is then removed. For example, "a,b" becomes
                        // N'a',N'b'.
                        if (condValue.ToString().IndexOf(',')>-1) {
                            valueItem = string.Empty;
                            string [] valueArr = (condValue.ToString()).Split(',');
                            foreach (string v in valueArr) {
                                string part = NolicsProvidersHelper.singleQuotesRegex.Replace(v.Trim(), new MatchEvaluator(NolicsProvidersHelper.ReplaceSingleQuotes));
                                part = part.Trim('\'');
                                valueItem += "N'"+part+"',";
                            }
                            valueItem = valueItem.Remove(valueItem.LastIndexOf(','));
                        }
                        // The column is qualified by the class that declares the field. For
                        // MetaData in alias mode, this writes the current alias T plus keyCount.
                        OdbClassManager.OdbClassInfo targetClass = c.Condition.TargetClass(context.QueryInfo.ClassInfo);
                        FieldValueAttribute condFieldInfo = c.Condition.ConditionFieldInfo(context.QueryInfo.ClassInfo);

                        EmitTableName(targetClass.DeclaringClass(condFieldInfo));
                        EmitText(".\"" + fieldName.ToUpper() + "\" IN (" + valueItem + ") ");
                    }
                }
                else EmitCondition(c.Condition, c.Field, context.QueryInfo, queryData, i + 1);

                // The current set is remembered so the next condition can tell whether it opens a
                // group or continues one. A skipped Key condition leaves it unchanged.
                group = c.Condition.ConditionSet;
            }
            // When a separate sort join was added, or at most one Key condition was counted, the
            // sort alias is limited to rows whose KEYVALUE equals the sort key name. A WHERE
            // clause is opened here if the conditions did not open one.
            if (!String.IsNullOrEmpty(sortField)) {
                if (!isFilterSort || keyFields <= 1) {
                    EmitText(whereClause ? " AND T" : " WHERE ( (T");
                    whereClause = true;
                    EmitText(sortIndex.ToString());
                    EmitText(".\"KEYVALUE\" = '");
                    EmitText(sortField);
                    EmitText("'");
                }
            }
            // The number of closing parentheses matches how the WHERE clause was opened, two or
            // three.
            if (whereClause) { if (lastCondOpen) EmitText(" ) ) "); else EmitText(" ) ) ) "); }
            fNames = null;
            // For example, sortIndex 2, sortCol DATETIMEVALUE and sortDir DESC give ORDER BY
            // T2."DATETIMEVALUE" DESC.
            if (!String.IsNullOrEmpty(sortCol)) {
                EmitText("ORDER BY T");
                EmitText(sortIndex.ToString());
                EmitText(".\"");
                EmitText(sortCol);
                EmitText("\" ");
                if (!String.IsNullOrEmpty(sortDir)) EmitText(sortDir);
            }
            EmitEndQuery(context, queryData, maxRows, groupName);
            SQLCommandEventArgs ea = null;
            // Command event arguments are created only when there is a query row. Otherwise
            // EndStatement receives null.
            if (queryData != null)
                ea = new SQLCommandEventArgs(SQLCommandTypes.Select, CurrentCommand, context.QueryInfo);
            return EndStatement(ea, queryData);
        }

        /// <summary>
        /// Follows the same steps as the IN path, with two differences. Only the "CntPrntID" field
        /// gets special handling, and when no meta-key sort applies, the raw "$orderBy" text is
        /// used instead.
        /// </summary>
        private IDataReader EmitGCQuery(StmtContext context, DataRow queryData, int maxRows, string groupName) {
            int group = -1;
            List<OdbClassManager.QueryConditionInfo> conditions = new List<OdbClassManager.QueryConditionInfo>();
            for (int counter = 1; queryData.Table.Columns.Contains(String.Format("$cond_type{0}", counter)); counter++) {
                OdbClassManager.QueryConditionInfo info = new OdbClassManager.QueryConditionInfo();
                conditions.Add(info);
                info.Condition = new QueryConditionAttribute(
                    (QueryCondition)Enum.Parse(typeof(QueryCondition), (string)queryData[String.Format("$cond_type{0}", counter)], true)
                );
                if (counter > 0 && (bool)queryData[String.Format("$cond_or{0}", counter)])
                    group++;

                info.Condition.ConditionSet = group;
                info.Condition.ConditionField = (string)queryData[String.Format("$cond_property{0}", counter)];
            }

            SetSorting(conditions, queryData);

            NewStatement();
            _tempQueryData = queryData;
            EmitBeginQuery(context, queryData, maxRows, groupName);
            EmitGCSelect(context, conditions, maxRows, groupName);
            keyCount = 1;
            bool first = true;
            bool whereClause = false;
            emitAsAlias = true;
            bool lastCondOpen = true;
            string keyTemp = string.Empty;

            for (int i = 0; i < conditions.Count; i++) {
                OdbClassManager.QueryConditionInfo c = conditions[i];
                OdbClassManager.QueryConditionInfo nextCond;
                OdbClassManager.QueryConditionInfo prevCond;

                if (i > 0) prevCond = conditions[i - 1];
                else prevCond = null;


                if (i + 1 < conditions.Count) nextCond = conditions[i + 1];
                else nextCond = null;

                // This uses the same Key skip and alias-advance rule as the IN path, so the
                // aliases written here match the joins emitted by EmitGCSelect.
                if (c.Condition.ConditionField == "Key") {
                    if (keyTemp == ((string)queryData[i * 4 + 3]) &&
                        prevCond != null && prevCond.Condition.ConditionSet >= 0 &&
                        nextCond != null && nextCond.Condition.ConditionSet >= 0) continue;
                    keyTemp = (string)queryData[i * 4 + 3];
                    if (first) first = false; else keyCount++;

                }
                if (c.Condition.ConditionSet == -1) {
                    //Not Grouped (AND)
                    if (whereClause) {
                        //Already where clause, so add the condition
                        //Not groupped:
                        //AND ... AND ...
                        //Groupped:
                        //AND ... ) AND ...
                        if (prevCond != null && prevCond.Condition.ConditionSet == 0 &&
                            nextCond != null && nextCond.Condition.ConditionSet == -1) {
                            EmitText(") AND ");
                            lastCondOpen = true;
                        } else
                            EmitText(" AND ");
                    } else {
                        //First where clause
                        if (nextCond != null && nextCond.Condition.ConditionSet == 0) {
                            EmitText(" WHERE ( ( (");
                            lastCondOpen = false;
                        }
                        else
                            EmitText(" WHERE ( (");
                        whereClause = true;
                    }
                }
                else if (c.Condition.ConditionSet >= 0) {
                    if (whereClause && group == -1) {
                        EmitText(" AND (");
                        lastCondOpen = false;
                    } else if (whereClause)
                        EmitText(" OR ");
                    else EmitText(" AND ");
                }
                // A non-Guid parent ID value is written as an IN list. All characters other than
                // hex digits, hyphens, quotes, commas, whitespace and braces are removed first.
                // For example, "'1F-2A';x" becomes "'1F-2A'".
                if (c.Condition.ConditionField == "CntPrntID") {
                    object condValue;
                    if (c.Field != null)
                    {
                        condValue = queryData[c.Field.EffectiveFieldName];
                    }
                    else
                    {
                        condValue = queryData["p" + (i + 1)];
                    }
                    if (condValue is Guid) EmitCondition(c.Condition, c.Field, context.QueryInfo, queryData, i + 1);
                    else {
                        OdbClassManager.OdbClassInfo targetClass = c.Condition.TargetClass(context.QueryInfo.ClassInfo);
                        FieldValueAttribute condFieldInfo = c.Condition.ConditionFieldInfo(context.QueryInfo.ClassInfo);
                        EmitTableName(targetClass.DeclaringClass(condFieldInfo));
                        string idList = Regex.Replace(Convert.ToString(condValue), @"[^0-9A-Fa-f\-',\s{}]", string.Empty);
                        EmitText(".\"CNTPRNTID\"" + " IN (" + idList + ") ");
                    }
                } else EmitCondition(c.Condition, c.Field, context.QueryInfo, queryData, i + 1);

                group = c.Condition.ConditionSet;
            }
            if (!String.IsNullOrEmpty(sortField)) {
                if (!isFilterSort || keyFields <= 1) {
                    EmitText(whereClause ? " AND T" : " WHERE ( (T");
                    whereClause = true;
                    EmitText(sortIndex.ToString());
                    EmitText(".\"KEYVALUE\" = '");
                    EmitText(sortField);
                    EmitText("'");
                }
            }
            if (whereClause) { if (lastCondOpen) EmitText(" ) ) "); else EmitText(" ) ) ) "); }
            fNames = null;

            // Both the column and the direction are upper-cased here. When there is no sort
            // column, the "$orderBy" text is appended exactly as it is, so the row must contain
            // that column.
            if (!String.IsNullOrEmpty(sortCol)) {
                EmitText("ORDER BY T");
                EmitText(sortIndex.ToString());
                EmitText(".");
                EmitText("\"");
                EmitText(sortCol.ToUpper());
                EmitText("\" ");
                if (!String.IsNullOrEmpty(sortDir)) EmitText(sortDir.ToUpper());
            } else {
                string oby = (string)queryData["$orderBy"];
                if (!string.IsNullOrEmpty(oby)) {
                    EmitText(" ORDER BY ");
                    EmitText(oby);
                }
            }
            EmitEndQuery(context, queryData, maxRows, groupName);


            SQLCommandEventArgs ea = null;
            if (queryData != null)
                ea = new SQLCommandEventArgs(SQLCommandTypes.Select, CurrentCommand, context.QueryInfo);
            return EndStatement(ea, queryData);
        }

        /// <summary>
        /// Uses the base builder's select, row limit and custom WHERE, but groups conditions
        /// differently from the other paths. Conditions in the same set are ANDed, and different
        /// sets are ORed. Procedure queries take their conditions, their MaxRows (when maxRows is
        /// 0) and their ORDER BY from the query info instead of the row.
        /// </summary>
        private IDataReader EmitReversePriorityQuery(StmtContext context, DataRow queryData, int maxRows, string groupName) {
            NewStatement();

            int counter;
            OdbClassManager.OdbQueryInfo info = context.QueryInfo;
            List<OdbClassManager.QueryConditionInfo> conditions = new List<OdbClassManager.QueryConditionInfo>();
            if (info.IsProcedureQuery) {
                if (maxRows == 0) maxRows = info.MaxRows;
                if (info.Conditions != null) conditions.AddRange( info.Conditions );
            }
            else {
                // group starts at 0 here, so the first OR flag gives set 1. For example, flags
                // false, true, false give the sets 0, 1, 1.
                int group = 0;
                for (counter = 1; queryData.Table.Columns.Contains(String.Format("$cond_type{0}", counter)); counter++) {
                    OdbClassManager.QueryConditionInfo cond = new OdbClassManager.QueryConditionInfo();
                    conditions.Add(cond);
                    cond.Condition = new QueryConditionAttribute(
                        (QueryCondition)Enum.Parse(typeof(QueryCondition), (string)queryData[String.Format("$cond_type{0}", counter)], true)
                    );
                    if (counter > 0 && (bool)queryData[String.Format("$cond_or{0}", counter)])
                        group++;

                    cond.Condition.ConditionSet = group;
                    cond.Condition.ConditionField = (string)queryData[String.Format("$cond_property{0}", counter)];
                }
            }
            EmitBeginQuery(context, queryData, maxRows, groupName);
            EmitSelect(context, conditions, maxRows, groupName);
            // EmitWhereLimit reports whether a WHERE clause was already written, which decides
            // whether the conditions open with AND or with WHERE.
            bool whereClause = EmitWhereLimit(maxRows);
            int group2 = -1;
            int paramCounter = 0;
            // For example, the sets 0, 0, 1 produce " WHERE ( (" c1 " ) AND ( " c2 " OR " c3 " ) )
            // ". Parameters are numbered from 1 in the order of the conditions.
            foreach (OdbClassManager.QueryConditionInfo c in conditions) {
                if (group2 == -1) {
                    if (whereClause)
                        EmitText(" AND ( (");
                    else 
                        EmitText(" WHERE ( (");
            }
                else if (c.Condition.ConditionSet != group2)
                    EmitText(" OR ");
                else 
                    EmitText(" ) AND ( ");
                group2 = c.Condition.ConditionSet;
                EmitCondition(c.Condition, c.Field, info, queryData, ++paramCounter);
            }
            // The brackets are closed only when at least one condition was written, which is when
            // group2 left -1.
            if (group2 != -1) EmitText(" ) ) ");
            EmitCustomWhere(context, whereClause, queryData);
            string oby;
            if (info.IsProcedureQuery) {
                if (info.OrderBy != null) {
                    EmitText(" ORDER BY ");
                    EmitText(info.OrderBy);
                }
            }
            else {
                oby = (string)queryData["$orderBy"];
                if (!string.IsNullOrEmpty(oby)) {
                    EmitText(" ORDER BY ");
                    EmitText(oby);
                }
            }
            EmitEndQuery(context, queryData, maxRows, groupName);
            return EndStatement(queryData != null ? new SQLCommandEventArgs(SQLCommandTypes.Select, CurrentCommand, info) : null, queryData);
        }

        /// <summary>
        /// Writes the SELECT list and FROM clause with the first MetaData table aliased T1. It then
        /// adds one INNER JOIN for each non-skipped Key condition after the first, and one more for
        /// sorting when the sort key is not already filtered.
        /// </summary>
        private void EmitGCSelect(StmtContext context, List<OdbClassManager.QueryConditionInfo> conditions, int maxRows, string group) {
            EmitText("SELECT ");
            if (maxRows > 0) EmitSelectMax(context, maxRows);

            emitAsAlias = true;
            SelectTableList tableList = new SelectTableList();
            // Alias mode is on while the main table's columns are written, so MetaData columns are
            // qualified as T1 rather than by table name.
            EmitSelectTable(context.QueryInfo, context.ClassInfo, context.ClassInfo, tableList, null, SelectDirection.None);
            emitAsAlias = false;
            EmitRelatedTables(context.QueryInfo, context.ClassInfo, tableList, group);

            EmitText("\n" + "    FROM ");
            // The FROM entry for MetaData is written as the table name followed by " T1".
            // EmitTableName then switches itself back to alias mode.
            emitWithAlias = true;
            EmitSelectFrom(context, tableList);
            emitAsAlias = false;
            bool first = true;

            string keyTemp = string.Empty;
            for (int i = 0; i < conditions.Count; i++) {
                OdbClassManager.QueryConditionInfo c = conditions[i];
                OdbClassManager.QueryConditionInfo nextCond;
                OdbClassManager.QueryConditionInfo prevCond;

                if (i > 0) prevCond = conditions[i - 1];
                else prevCond = null;

                if (i + 1 < conditions.Count) nextCond = conditions[i + 1];
                else nextCond = null;

                // This skip rule must stay identical to the one in the WHERE loops. Otherwise the
                // number of joins and the aliases the conditions use would no longer match.
                if (c.Condition.ConditionField == "Key") {
                    if (keyTemp == ((string)_tempQueryData[i * 4 + 3]) &&
                        prevCond != null && prevCond.Condition.ConditionSet >= 0 &&
                        nextCond != null && nextCond.Condition.ConditionSet >= 0) continue;
                    keyTemp = (string)_tempQueryData[i * 4 + 3];
                }
                if (c.Condition.ConditionField == "Key") {
                    // The first Key condition uses T1 from the FROM clause. Each later one needs
                    // its own joined copy of the table.
                    if (!first) EmitJoin(context.ClassInfo);
                    else first = false;
                }
            }
            // The sort join takes the alias after all key aliases. For example, with two Key
            // conditions (T1 and T2), the sort join becomes T3 and sortIndex is 3.
            if (!String.IsNullOrEmpty(sortField) && !isFilterSort) {
                EmitJoin(context.ClassInfo);
                sortIndex = keyCount;
            }
        }

        /// <summary>
        /// Increments keyCount before writing, then joins another MetaData alias to T1 on
        /// APPLICATION, CONTENTID and LANGID. For example, with keyCount at 1, this writes the
        /// table with alias T2 and the ON conditions T1."APPLICATION" = T2."APPLICATION" and so on.
        /// </summary>
        private void EmitJoin(OdbClassManager.OdbClassInfo classInfo) {
            keyCount++;
            string n = keyCount.ToString();
            EmitText(" INNER JOIN ");
            emitAsAlias = false;
            emitWithAlias = true;
            EmitTableName(classInfo);
            EmitText(" ON (T1.\"APPLICATION\" = T");
            EmitText(n);
            EmitText(".\"APPLICATION\" AND T1.\"CONTENTID\" = T");
            EmitText(n);
            EmitText(".\"CONTENTID\" AND T1.\"LANGID\" = T");
            EmitText(n);
            EmitText(".\"LANGID\")");
        }

        /// <summary>
        /// Only the MetaData class is affected. Every other class is written by the base
        /// implementation.
        /// </summary>
        protected override void EmitTableName(OdbClassManager.OdbClassInfo dbClassInfo) {
            if (emitAsAlias && dbClassInfo.ActualClass == typeof(MetaData)) {
                EmitText("T");
                EmitText(keyCount.ToString());
                return;
            }
            base.EmitTableName(dbClassInfo);
            // After the table and its alias are written once, the flags switch, so later
            // references to MetaData print only the alias.
            if (emitWithAlias && dbClassInfo.ActualClass == typeof(MetaData)) {
                EmitText(" T");
                EmitText(keyCount.ToString());
                emitWithAlias = false;
                emitAsAlias = true;
            }
        }

        /// <summary>
        /// Splits "$orderBy" into a field and a direction. For example, "Price desc" gives
        /// sortField "Price" and sortDir "DESC". A field that is not a meta key of this provider
        /// clears both and returns. Otherwise the method finds which alias to sort on and which
        /// value column to use.
        /// </summary>
        private void SetSorting(List<OdbClassManager.QueryConditionInfo> conditions, DataRow queryData)
        {
            string orderBy = (string)queryData["$orderBy"];
            if (!string.IsNullOrEmpty(orderBy))
            {
                sortField = orderBy.Trim();
                int q = sortField.IndexOf(' ');
                if (q > -1)
                {
                    sortDir = NormalizeSortDirection(sortField.Substring(q + 1));
                    sortField = sortField.Substring(0, q);
                }

                // Meta keys are looked up under this provider's Name, so the sort field must be
                // defined for the provider that runs the query.
                if (!ContentManager.Providers[provider.Name].MetaKeys.ContainsKey(sortField))
                {
                    sortField = string.Empty;
                    sortDir = string.Empty;
                    return;
                }

                IMetaInfo sortKey = null;
                keyFields = 0;
                // The loop looks for a Key condition whose "pN" value equals the sort field. When
                // it finds one, sortIndex is that condition's 1-based position among the Key
                // conditions, and no extra join is needed. For example, a match on the second Key
                // condition sets sortIndex to 2.
                for (int i = 0; i < conditions.Count; i++)
                {
                    OdbClassManager.QueryConditionInfo c = conditions[i];
                    if (c.Condition.ConditionField == "Key")
                    {
                        keyFields++;
                        string key = (string)queryData["p"+(i + 1)];
                        if (sortField == key)
                        {
                            isFilterSort = true;
                            sortIndex = keyFields;
                            sortKey = ContentManager.Providers[provider.Name].MetaKeys[sortField];
                            break;
                        }
                    }
                }
                // With no Key conditions, sorting uses T1 directly and no extra join is added.
                if (keyFields == 0)
                {
                    isFilterSort = true;
                    sortIndex = 1;
                }
                if (sortKey == null) sortKey = ContentManager.Providers[provider.Name].MetaKeys[sortField];
                // The sort column follows the key's value type. Any type not listed leaves sortCol
                // unchanged.
                switch (sortKey.ValueType)
                {
                    case MetaValueTypes.DateTime:
                        sortCol = "DateTimeValue".ToUpper();
                        break;
                    case MetaValueTypes.ShortText:
                        sortCol = "ShortText".ToUpper();
                        break;
                    case MetaValueTypes.LongText:
                        sortCol = "LongText".ToUpper();
                        break;
                    case MetaValueTypes.Integer:
                        sortCol = "IntegerValue".ToUpper();
                        break;
                    case MetaValueTypes.Float:
                        sortCol = "FloatValue".ToUpper();
                        break;
                default:
                        break;
                }
            }
        }

        /// <summary>
        /// Only ASC or DESC, after trimming and upper-casing, is kept. For example, " desc " gives
        /// "DESC", while "descending" gives an empty string, so the ORDER BY is written without a
        /// direction.
        /// </summary>
        private static string NormalizeSortDirection(string direction)
        {
            string d = direction.Trim().ToUpperInvariant();
            if (d == "ASC" || d == "DESC") return d;
            return string.Empty;
        }
        #endregion
    }
}

/*
 * Checks the SQL that GCOracleProvider writes for MetaData queries. Each test builds query data
 * with DynamicQueryData and runs it under a query class with one marker interface or none. It then
 * asserts on the text and bound parameters of the last command the connection recorded. The
 * constructor registers six meta keys, covering every MetaValueTypes value, so the sort tests can
 * reach each value column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OracleClient;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Nolics.ORMapper;
using Nolics.ORMapper.Base;
using Telerik.Cms.Engine;
using Telerik.Cms.Engine.Data;
using Telerik.Cms.Engine.Data.Providers;
using Telerik.DataAccess;
using Xunit;

public class GCOracleProviderTests
{
    class ByMetaValues : IDynamicINFields
    {
        public Dictionary<string, Type> Fields { get; set; }
    }

    class ByParents : IDynamicFields { }

    class ByReversePriority : IReverseConditionPriority { }

    class Plain { }

    const string ProviderName = "Tests";
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets a fresh provider, and
    /// Statements holds only that test's commands.
    /// </summary>
    readonly GCOracleProvider provider = new GCOracleProvider(ProviderName);

    public GCOracleProviderTests()
    {
        ContentProvider content = new ContentProvider();
        content.MetaKeys["Author"] = new MetaInfo(MetaValueTypes.ShortText);
        content.MetaKeys["Title"] = new MetaInfo(MetaValueTypes.ShortText);
        content.MetaKeys["Summary"] = new MetaInfo(MetaValueTypes.LongText);
        content.MetaKeys["Rank"] = new MetaInfo(MetaValueTypes.Integer);
        content.MetaKeys["Score"] = new MetaInfo(MetaValueTypes.Float);
        content.MetaKeys["Published"] = new MetaInfo(MetaValueTypes.DateTime);
        // ContentManager.Providers is static and shared by all tests; each constructor overwrites
        // the same key with equal content.
        ContentManager.Providers[ProviderName] = content;
        provider.Fields = new Dictionary<string, Type> { { "ShortText", typeof(string) } };
    }

    IDbCommand Query(Type queryClass, int maxRows, DataRow queryData)
    {
        provider.GetSQLBuilder().Query(new OdbClassManager.OdbQueryInfo(queryClass, typeof(MetaData)), queryData, maxRows, null);
        // Last() works because the builder hands its command to the connection before Query
        // returns.
        return provider.GetConnection().Statements.Last();
    }

    /// <summary>
    /// The third condition's or flag is set; callers add the order text and the row limit.
    /// </summary>
    static DynamicQueryData RankAboveThreeOrBelowZero() => new DynamicQueryData()
        .Where("Key", QueryCondition.Equal, "Rank")
        .Where("IntegerValue", QueryCondition.Greater, 3)
        .Where("IntegerValue", QueryCondition.Less, 0, true);

    [Fact]
    public void InFieldsQueryJoinsEachKeyAndWritesTheListAsLiterals()
    {
        IDbCommand command = Query(typeof(ByMetaValues), 10, new DynamicQueryData()
            .Where("Key", QueryCondition.Equal, "Author")
            .Where("ShortText", QueryCondition.Equal, "'Ann','O'Brien'")
            .Where("Key", QueryCondition.Equal, "Rank")
            .Where("IntegerValue", QueryCondition.Greater, 3)
            .Row("Published DESC"));

        string sql = command.CommandText;
        // T1 carries the Author conditions, T2 the Rank conditions, and T3 the Published sort key,
        // which gives two joins.
        Assert.Equal(2, Regex.Matches(sql, "INNER JOIN \"METADATA\" T[23] ON").Count);
        // The ShortText list is written as literals, so p2 is never emitted; the later names keep
        // their positions, p3 and p4. The sort key's KEYVALUE is also a literal rather than a
        // bound parameter.
        Assert.Contains("WHERE ( (T1.\"KEYVALUE\" = :p1 AND T1.\"SHORTTEXT\" IN (N'Ann',N'O''Brien')  AND T2.\"KEYVALUE\" = :p3"
            + " AND T2.\"INTEGERVALUE\" > :p4 AND T3.\"KEYVALUE\" = 'Published' ) )", sql);
        Assert.StartsWith("SELECT * FROM (SELECT ", sql);
        Assert.EndsWith("ORDER BY T3.\"DATETIMEVALUE\" DESC) WHERE ROWNUM <= 10", sql);
        // Only three values are bound, because the list value goes into the text.
        Assert.Equal(new object[] { "Author", "Rank", 3 }, command.Parameters.Cast<IDataParameter>().Select(p => p.Value));
    }

    [Fact]
    public void ParentIdQueryStripsTheListAndBindsAGuid()
    {
        Guid parent = new Guid("0cc175b9-c0f1-4b6a-831c-399e26977266");
        IDbCommand command = Query(typeof(ByParents), 0, new DynamicQueryData()
            .Where("CntPrntID", QueryCondition.Equal, parent)
            .Where("CntPrntID", QueryCondition.Equal, "'{8f14e45f-ceea-467a-9575-0d4e1d6b8c2f}', 'c9f0f895-fb98-4b91-9c5a-8f3f1e5a2b7d');")
            .Row());

        // The list string's trailing ");" is dropped, while its braces, spacing and plain quotes
        // are kept without an N prefix.
        Assert.EndsWith("WHERE ( (T1.\"CNTPRNTID\" = :p1 AND T1.\"CNTPRNTID\" IN"
            + " ('{8f14e45f-ceea-467a-9575-0d4e1d6b8c2f}', 'c9f0f895-fb98-4b91-9c5a-8f3f1e5a2b7d')  ) ) ", command.CommandText);
        // Only the Guid condition is bound.
        Assert.Equal(parent, ((IDataParameter)Assert.Single(command.Parameters)).Value);
    }

    [Fact]
    public void ReversePriorityQueryOrsInsideASetAndAndsTheSets()
    {
        IDbCommand command = Query(typeof(ByReversePriority), 5, RankAboveThreeOrBelowZero().Row("\"CONTENTID\""));

        Assert.StartsWith("SELECT * FROM (SELECT ", command.CommandText);
        // The same data as the next test, but with reverse priority: OR inside a set and AND
        // between sets. Columns are qualified with the table name rather than an alias.
        Assert.EndsWith("FROM \"METADATA\" WHERE ( (\"METADATA\".\"KEYVALUE\" = :p1 ) AND"
            + " ( \"METADATA\".\"INTEGERVALUE\" > :p2 OR \"METADATA\".\"INTEGERVALUE\" < :p3 ) )  ORDER BY \"CONTENTID\") WHERE ROWNUM <= 5", command.CommandText);
    }

    [Fact]
    public void QueryClassWithoutMarkerGoesToTheOrmsOwnQuery()
    {
        IDbCommand command = Query(typeof(Plain), 0, RankAboveThreeOrBelowZero().Row());

        // A maxRows of 0 leaves the query unwrapped, and the empty order text leaves no ORDER BY.
        Assert.EndsWith("FROM \"METADATA\" WHERE ( (\"METADATA\".\"KEYVALUE\" = :p1 AND"
            + " \"METADATA\".\"INTEGERVALUE\" > :p2 ) OR ( \"METADATA\".\"INTEGERVALUE\" < :p3 ) ) ", command.CommandText);
    }

    [Fact]
    public void ExecSchemaChangeHandsTheStatementToTheConnection()
    {
        const string change = "CREATE INDEX IX_METADATA_KEY ON METADATA (KEYVALUE)";
        provider.ExecSchemaChange(change);

        // Single() holds because the fresh provider has recorded nothing else.
        Assert.Equal(change, provider.GetConnection().Statements.Single().CommandText);
    }

    [Fact]
    public void OnAfterExecuteCommandRethrowsAFailureOtherThanOra01460()
    {
        // OracleException is created through a non-public constructor via reflection, with code
        // 942.
        OracleException failure = (OracleException)Activator.CreateInstance(typeof(OracleException),
            BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { 942, "ORA-00942: table or view does not exist" }, null);
        OracleCommand command = new OracleCommand("SELECT 1 FROM DUAL");
        // The 2001-character NVarChar value lets the last assertion show that, for this error, the
        // parameter's type is left as NVarChar.
        command.Parameters.Add(new OracleParameter("p1", OracleType.NVarChar)).Value = new string('x', 2001);
        SQLCommandEventArgs args = new SQLCommandEventArgs(SQLCommandTypes.Select, command, null) { QueryException = failure };

        // Assert.Same proves the original instance is rethrown, not a wrapper.
        Assert.Same(failure, Assert.Throws<OracleException>(() => provider.OnAfterExecuteCommand(args)));
        Assert.Equal(OracleType.NVarChar, command.Parameters[0].OracleType);
    }

    /// <summary>
    /// Color is not a meta key, so it gives no ORDER BY. Rank is already joined as T2, so the join
    /// count stays 1. "sideways" is dropped, leaving a trailing space. The other keys add a T3 join
    /// on their type's value column.
    /// </summary>
    [Theory]
    [InlineData("Color DESC", 1, "")]
    [InlineData("Rank DESC", 1, "ORDER BY T2.\"INTEGERVALUE\" DESC")]
    [InlineData("Published sideways", 2, "ORDER BY T3.\"DATETIMEVALUE\" ")]
    [InlineData("Title ASC", 2, "ORDER BY T3.\"SHORTTEXT\" ASC")]
    [InlineData("Summary DESC", 2, "ORDER BY T3.\"LONGTEXT\" DESC")]
    [InlineData("Score DESC", 2, "ORDER BY T3.\"FLOATVALUE\" DESC")]
    public void SortingJoinsAndOrdersByTheMetaKeysValueColumn(string orderBy, int joins, string tail)
    {
        string sql = Query(typeof(ByMetaValues), 10, new DynamicQueryData()
            .Where("Key", QueryCondition.Equal, "Author")
            .Where("Key", QueryCondition.Equal, "Rank")
            .Row(orderBy)).CommandText;

        // Both conditions filter on Key, giving T1 and T2 and one join; a sort key outside them
        // adds a second.
        Assert.Equal(joins, Regex.Matches(sql, "INNER JOIN").Count);
        Assert.EndsWith(" ) ) " + tail + ") WHERE ROWNUM <= 10", sql);
    }

    [Theory]
    [InlineData(typeof(ByMetaValues))]
    [InlineData(typeof(ByParents))]
    public void SortingWithoutConditionsOpensTheWhereClauseWithTheSortKey(Type queryClass)
    {
        // With no conditions, the sort key's KEYVALUE literal alone opens the WHERE clause on T1,
        // and both markers give the same SQL.
        Assert.EndsWith("FROM \"METADATA\" T1 WHERE ( (T1.\"KEYVALUE\" = 'Rank' ) ) ORDER BY T1.\"INTEGERVALUE\" DESC) WHERE ROWNUM <= 10",
            Query(queryClass, 10, new DynamicQueryData().Row("Rank DESC")).CommandText);
    }
}

/*
 * Drives a GCOracleProvider from start to end. It registers three meta keys under the provider's
 * name and runs four MetaData queries through the provider's SQL builder, one for each query-class
 * marker and one with none. It then issues one schema change and prints each command the
 * connection recorded, with its bound parameters. The connection runs nothing, so the output is
 * the generated SQL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Nolics.ORMapper;
using Telerik.Cms.Engine;
using Telerik.Cms.Engine.Data;
using Telerik.Cms.Engine.Data.Providers;
using Telerik.DataAccess;

// The host's query classes: each marker picks one of GCOracleBuilder's queries.
class ByMetaValues : IDynamicINFields
{
    /// <summary>
    /// Required by IDynamicINFields, but Main never sets it; the IN-field list is handed to the
    /// provider instead.
    /// </summary>
    public Dictionary<string, Type> Fields { get; set; }
}

class ByParents : IDynamicFields { }

class ByReversePriority : IReverseConditionPriority { }

/// <summary>
/// Carries no marker, so its query goes to the ORM's own builder, as the tests assert.
/// </summary>
class Plain { }

static class Program
{
    const string ProviderName = "Generic_Content";

    static void Main()
    {
        // The content host declares its meta keys.
        ContentProvider content = new ContentProvider();
        content.MetaKeys["Author"] = new MetaInfo(MetaValueTypes.ShortText);
        content.MetaKeys["Rank"] = new MetaInfo(MetaValueTypes.Integer);
        content.MetaKeys["Published"] = new MetaInfo(MetaValueTypes.DateTime);
        // ContentManager.Providers is keyed by the data provider's name, so this registration must
        // use the same name the GCOracleProvider gets below.
        ContentManager.Providers[ProviderName] = content;

        // The ORM creates the data provider under the same name.
        GCOracleProvider provider = new GCOracleProvider(ProviderName);
        // Names ShortText as a list field. The tests show such a value written into the SQL as an
        // IN list of N'' literals, with inner quotes doubled, instead of being bound.
        provider.Fields = new Dictionary<string, Type> { { "ShortText", typeof(string) } };

        // A maxRows of 10 wraps the query as SELECT * FROM (...) WHERE ROWNUM <= 10.
        Query(provider, typeof(ByMetaValues), 10, new DynamicQueryData()
            .Where("Key", QueryCondition.Equal, "Author")
            .Where("ShortText", QueryCondition.Equal, "'Ann','O'Brien'")
            .Row("Rank DESC"));
        Query(provider, typeof(ByParents), 0, new DynamicQueryData()
            .Where("CntPrntID", QueryCondition.Equal, "'8f14e45f-ceea-467a-9575-0d4e1d6b8c2f','c9f0f895-fb98-4b91-9c5a-8f3f1e5a2b7d'")
            .Row("Published"));
        // The third condition's or flag is true, so with reverse priority the test shows (KEYVALUE
        // = :p1) AND (INTEGERVALUE > :p2 OR INTEGERVALUE < :p3).
        Query(provider, typeof(ByReversePriority), 0, new DynamicQueryData()
            .Where("Key", QueryCondition.Equal, "Rank")
            .Where("IntegerValue", QueryCondition.Greater, 3)
            .Where("IntegerValue", QueryCondition.Less, 0, true)
            .Row());
        // With no marker, the or flag starts a new condition set. This gives (Author key AND LIKE)
        // OR (Rank key), and the quoted order text is written as given.
        Query(provider, typeof(Plain), 5, new DynamicQueryData()
            .Where("Key", QueryCondition.Equal, "Author")
            .Where("ShortText", QueryCondition.Like, "A%")
            .Where("Key", QueryCondition.Equal, "Rank", true)
            .Row("\"CONTENTID\""));

        provider.ExecSchemaChange("CREATE INDEX IX_METADATA_KEY ON METADATA (KEYVALUE)");

        // Statements holds the queries and the schema change in call order.
        foreach (IDbCommand command in provider.GetConnection().Statements)
        {
            Console.WriteLine(command.CommandText);
            foreach (IDataParameter p in command.Parameters)
                Console.WriteLine("    :{0} = {1}", p.ParameterName, p.Value);
            Console.WriteLine();
        }
    }

    static void Query(GCOracleProvider provider, Type queryClass, int maxRows, DataRow queryData)
    {
        // The returned reader is dropped; Main reads the SQL back from the connection's
        // Statements.
        provider.GetSQLBuilder().Query(new OdbClassManager.OdbQueryInfo(queryClass, typeof(MetaData)), queryData, maxRows, null);
    }
}

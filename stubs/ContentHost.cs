// Stand-in for the content host that loads the providers: its content providers with their meta keys,
// the meta-data table and the marker interfaces by which a query class picks its query.
using System;
using System.Collections.Generic;
using Nolics.ORMapper;

namespace Telerik.Cms.Engine
{
    public enum MetaValueTypes { ShortText, LongText, DateTime, Integer, Float }

    public interface IMetaInfo
    {
        MetaValueTypes ValueType { get; }
    }

    public class MetaInfo : IMetaInfo
    {
        public MetaInfo(MetaValueTypes valueType) { ValueType = valueType; }

        public MetaValueTypes ValueType { get; }
    }

    public class ContentProvider
    {
        public Dictionary<string, IMetaInfo> MetaKeys { get; } = new Dictionary<string, IMetaInfo>();
    }

    public static class ContentManager
    {
        /// <summary>The host's content providers, keyed by the data provider's name.</summary>
        public static Dictionary<string, ContentProvider> Providers { get; } = new Dictionary<string, ContentProvider>();
    }
}

namespace Telerik.Cms.Engine.Data
{
    /// <summary>The meta-data table: one row a meta key of a content item.</summary>
    public class MetaData
    {
        [FieldValue] public string Application { get; set; }
        [FieldValue] public Guid ContentID { get; set; }
        [FieldValue] public int LangID { get; set; }
        [FieldValue("KeyValue")] public string Key { get; set; }
        [FieldValue] public string ShortText { get; set; }
        [FieldValue] public string LongText { get; set; }
        [FieldValue] public DateTime DateTimeValue { get; set; }
        [FieldValue] public int IntegerValue { get; set; }
        [FieldValue] public double FloatValue { get; set; }
        [FieldValue] public Guid CntPrntID { get; set; }
    }
}

namespace Telerik.Cms.Engine.Data.Providers
{
    /// <summary>Query class marker: the fields named in Fields take IN lists.</summary>
    public interface IDynamicINFields
    {
        Dictionary<string, Type> Fields { get; set; }
    }

    /// <summary>Query class marker: CntPrntID takes a list of parent ids.</summary>
    public interface IDynamicFields { }

    /// <summary>Query class marker: OR binds before AND.</summary>
    public interface IReverseConditionPriority { }
}

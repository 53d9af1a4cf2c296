// Stand-in for the OPC UA stack's data types (namespace Opc.Ua), which no registry here serves.
// Only the types and members that the program's files use are written; the numbers are those of
// OPC 10000-3, -5, -6 and -14.

namespace Opc.Ua;

/// <summary>
/// This stub covers only Boolean to ByteString. The stack's BuiltInType also has Null = 0 and the
/// types from XmlElement = 16 on.
/// </summary>
public enum BuiltInType
{
    Boolean = 1, SByte = 2, Byte = 3, Int16 = 4, UInt16 = 5, Int32 = 6, UInt32 = 7, Int64 = 8, UInt64 = 9,
    Float = 10, Double = 11, String = 12, DateTime = 13, Guid = 14, ByteString = 15,
}

public enum MessageSecurityMode { Invalid = 0, None = 1, Sign = 2, SignAndEncrypt = 3 }

public enum BrokerTransportQualityOfService { NotSpecified = 0, BestEffort = 1, AtLeastOnce = 2, AtMostOnce = 3, ExactlyOnce = 4 }

public enum DataSetOrderingType { Undefined = 0, AscendingWriterId = 1, AscendingWriterIdSingle = 2 }

[Flags]
public enum DataSetFieldFlags { None = 0, PromotedField = 1 }

[Flags]
public enum DataSetFieldContentMask
{
    None = 0, StatusCode = 1, SourceTimestamp = 2, ServerTimestamp = 4, SourcePicoSeconds = 8, ServerPicoSeconds = 16, RawData = 32,
}

[Flags]
public enum UadpNetworkMessageContentMask
{
    PublisherId = 1, GroupHeader = 2, WriterGroupId = 4, GroupVersion = 8, NetworkMessageNumber = 16, SequenceNumber = 32,
    PayloadHeader = 64, Timestamp = 128, PicoSeconds = 256,
}

[Flags]
public enum UadpDataSetMessageContentMask { Timestamp = 1, PicoSeconds = 2, Status = 4, MajorVersion = 8, MinorVersion = 16, SequenceNumber = 32 }

[Flags]
public enum JsonNetworkMessageContentMask { NetworkMessageHeader = 1, DataSetMessageHeader = 2, SingleDataSetMessage = 4, PublisherId = 8, DataSetClassId = 16 }

[Flags]
public enum JsonDataSetMessageContentMask { DataSetWriterId = 1, MetaDataVersion = 2, SequenceNumber = 4, Timestamp = 8, Status = 16 }

public static class ValueRanks
{
    public const int Scalar = -1;
    public const int OneDimension = 1;
}

public readonly record struct StatusCode(uint Code)
{
    public static readonly StatusCode Good = new(0);
}

public sealed record Uuid(Guid Guid);

/// <summary>A numeric node id in namespace 0, i=Identifier.</summary>
public sealed record NodeId(uint Identifier);

/// <summary>
/// In this stub Variant is a record holding only the value, whereas the OPC UA stack's Variant is a
/// struct that also carries a TypeInfo.
/// </summary>
public sealed record Variant(object Value);

public sealed record ExtensionObject(object? Body);

public sealed record DataValue(object Value, StatusCode StatusCode, DateTime SourceTimestamp, DateTime ServerTimestamp);

public sealed record TypeInfo(BuiltInType BuiltInType, int ValueRank)
{
    /// <summary>The data type of a built-in type is the node i=N, N the built-in type's number.</summary>
    public static NodeId GetDataTypeId(TypeInfo typeInfo) => new((uint)typeInfo.BuiltInType);
}

public class DataTypeSchemaHeader
{
    public StringCollection Namespaces { get; set; } = new();
}

public class FieldMetaData
{
    public string Name { get; set; } = "";
    public ushort FieldFlags { get; set; }
    public byte BuiltInType { get; set; }
    public NodeId? DataType { get; set; }
    public int ValueRank { get; set; }
    public UInt32Collection ArrayDimensions { get; set; } = new();
    public Uuid? DataSetFieldId { get; set; }
}

public class DataSetMetaDataType
{
    public string Name { get; set; } = "";
    public FieldMetaDataCollection Fields { get; set; } = new();
    public Uuid? DataSetClassId { get; set; }
}

public class PublishedDataSetDataType
{
    public string Name { get; set; } = "";
    public DataSetMetaDataType DataSetMetaData { get; set; } = new();
}

public class PubSubConfigurationDataType
{
    public PublishedDataSetDataTypeCollection PublishedDataSets { get; set; } = new();
    public PubSubConnectionDataTypeCollection Connections { get; set; } = new();
}

public class PubSubConnectionDataType
{
    public string Name { get; set; } = "";
    public Variant PublisherId { get; set; } = new("");
    public string TransportProfileUri { get; set; } = "";
    public ExtensionObject Address { get; set; } = new(null);
    public KeyValuePairCollection ConnectionProperties { get; set; } = new();
    public ExtensionObject TransportSettings { get; set; } = new(null);
    public WriterGroupDataTypeCollection WriterGroups { get; set; } = new();
}

public class WriterGroupDataType
{
    public string Name { get; set; } = "";
    public MessageSecurityMode SecurityMode { get; set; }
    public string SecurityGroupId { get; set; } = "";
    public EndpointDescriptionCollection SecurityKeyServices { get; set; } = new();
    public uint MaxNetworkMessageSize { get; set; }
    public KeyValuePairCollection GroupProperties { get; set; } = new();
    public ushort WriterGroupId { get; set; }
    public double PublishingInterval { get; set; }
    public double KeepAliveTime { get; set; }
    public string? HeaderLayoutUri { get; set; }
    public ExtensionObject TransportSettings { get; set; } = new(null);
    public ExtensionObject MessageSettings { get; set; } = new(null);
    public DataSetWriterDataTypeCollection DataSetWriters { get; set; } = new();
}

public class DataSetWriterDataType
{
    public string Name { get; set; } = "";
    public ushort DataSetWriterId { get; set; }
    public uint DataSetFieldContentMask { get; set; }
    public uint KeyFrameCount { get; set; }
    public string DataSetName { get; set; } = "";
    public ExtensionObject TransportSettings { get; set; } = new(null);
    public ExtensionObject MessageSettings { get; set; } = new(null);
}

public class NetworkAddressUrlDataType
{
    public string NetworkInterface { get; set; } = "";
    public string Url { get; set; } = "";
}

public class EndpointDescription
{
    public string EndpointUrl { get; set; } = "";
}

public class UserIdentityToken;

/// <summary>
/// The key is a plain string in this stub, while the stack's KeyValuePair has a QualifiedName key
/// with a namespace index and a name.
/// </summary>
public class KeyValuePair
{
    /// <summary>A qualified name in its text form, "namespaceIndex:name".</summary>
    public string Key { get; set; } = "";
    public Variant? Value { get; set; }
}

public class ConnectionTransportDataType;

public class BrokerConnectionTransportDataType : ConnectionTransportDataType;

public class DatagramConnectionTransportDataType : ConnectionTransportDataType;

public class WriterGroupTransportDataType;

public class BrokerWriterGroupTransportDataType : WriterGroupTransportDataType
{
    public string QueueName { get; set; } = "";
    public BrokerTransportQualityOfService RequestedDeliveryGuarantee { get; set; }
}

public class DatagramWriterGroupTransportDataType : WriterGroupTransportDataType;

public class DataSetWriterTransportDataType;

public class BrokerDataSetWriterTransportDataType : DataSetWriterTransportDataType
{
    public string QueueName { get; set; } = "";
    public BrokerTransportQualityOfService RequestedDeliveryGuarantee { get; set; }
    public string MetaDataQueueName { get; set; } = "";
}

public class WriterGroupMessageDataType;

public class UadpWriterGroupMessageDataType : WriterGroupMessageDataType
{
    public uint GroupVersion { get; set; }
    public DataSetOrderingType DataSetOrdering { get; set; }
    public uint NetworkMessageContentMask { get; set; }
}

public class JsonWriterGroupMessageDataType : WriterGroupMessageDataType
{
    public uint NetworkMessageContentMask { get; set; }
}

public class DataSetWriterMessageDataType;

public class UadpDataSetWriterMessageDataType : DataSetWriterMessageDataType
{
    public uint DataSetMessageContentMask { get; set; }
    public ushort ConfiguredSize { get; set; }
    public ushort NetworkMessageNumber { get; set; }
    public ushort DataSetOffset { get; set; }
}

public class JsonDataSetWriterMessageDataType : DataSetWriterMessageDataType
{
    public uint DataSetMessageContentMask { get; set; }
}

public class FieldMetaDataCollection : List<FieldMetaData>
{
    public FieldMetaDataCollection() { }

    public FieldMetaDataCollection(IEnumerable<FieldMetaData> collection) : base(collection) { }
}

public class UInt32Collection : List<uint>;

public class StringCollection : List<string>;

public class KeyValuePairCollection : List<KeyValuePair>;

public class EndpointDescriptionCollection : List<EndpointDescription>;

public class PublishedDataSetDataTypeCollection : List<PublishedDataSetDataType>;

public class PubSubConnectionDataTypeCollection : List<PubSubConnectionDataType>;

public class WriterGroupDataTypeCollection : List<WriterGroupDataType>;

public class DataSetWriterDataTypeCollection : List<DataSetWriterDataType>;

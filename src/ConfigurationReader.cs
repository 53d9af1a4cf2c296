using System.Globalization;

using OpcLabs.BaseLib.Collections.Generic.Extensions;
using OpcLabs.BaseLib.Security.KeyManagement.Configuration;
using OpcLabs.EasyOpc.UA.PubSub;
using OpcLabs.EasyOpc.UA.Sdk.Extensions;
using OpcLabs.EasyOpc.UA.Sdk.PubSub.Configuration;
using Opc.Ua;

namespace UADemoPublisher;

////////////////////////////////////////////////////////////////////////////////////////////////////
/// <summary>
/// A simple configuration reader.
/// </summary>
////////////////////////////////////////////////////////////////////////////////////////////////////

internal static class ConfigurationReader
{
    public static void FromParameters(PubSubConfiguration pubSubConfiguration, int partIndex,
        string connectionNetworkInterface, string connectionResourceUri,
        string transportProfileUri,
        ushort publisherIdBase, string publisherIdFormat, KeyValuePairCollection connectionProperties,
        long maximumNetworkMessageSize,
        double publishingInterval,
        double keepAliveTime, long groupVersion,
        MessageSecurityMode securityMode,
        string securityGroupId, EndpointDescription securityKeyService,
        UserIdentityToken[] userIdentityTokens,
        string brokerQueueName, BrokerTransportQualityOfService brokerRequestedDeliveryGuarantee, string brokerMetaDataQueueName,
        ManagedSecurityGroupParameters managedSecurityGroupParameters,
        uint keyFrameCount,
        KeyValuePairCollection writerGroupProperties)
    {
        // Publisher ids are typed per connection unless a format is given. Without a format the
        // fixed connection gets the ushort, the dynamic one a ulong and the flexible one a string.
        // With a format, all three become strings; for example, base 30 and "P{0}" give "P30",
        // "P31" and "P32". A null or empty format keeps the raw value.
        object MakePublisherId(object rawPublisherId)
        {
            if (!string.IsNullOrEmpty(publisherIdFormat))
            {
                return string.Format(CultureInfo.InvariantCulture, publisherIdFormat, rawPublisherId);
            }
            return rawPublisherId;
        }

        // This replaces any existing published data sets. Each writer's DataSetName below must
        // match one of the names created here.
        pubSubConfiguration.Data.PublishedDataSets = CreatePublishedDataSetDataTypeCollection();

        var namespaces = pubSubConfiguration.DataTypeSchemaHeader.Namespaces;

        // PubSubConnection for the fixed layout.
        pubSubConfiguration.AddConnectionData(CreateFixedLayoutPubSubConnectionData(
            namespaces, partIndex, connectionNetworkInterface, connectionResourceUri, transportProfileUri, MakePublisherId(publisherIdBase), connectionProperties,
            maximumNetworkMessageSize, publishingInterval, keepAliveTime, groupVersion,
            securityMode, securityGroupId, securityKeyService, userIdentityTokens,
            brokerQueueName, brokerRequestedDeliveryGuarantee, brokerMetaDataQueueName,
            managedSecurityGroupParameters, keyFrameCount, writerGroupProperties));

        // PubSubConnection for the dynamic layout.
        pubSubConfiguration.AddConnectionData(CreateDynamicLayoutPubSubConnectionData(
            namespaces, partIndex, connectionNetworkInterface, connectionResourceUri, transportProfileUri, MakePublisherId(publisherIdBase + 1UL), connectionProperties,
            maximumNetworkMessageSize, publishingInterval, keepAliveTime, groupVersion,
            securityMode, securityGroupId, securityKeyService, userIdentityTokens,
            brokerQueueName, brokerRequestedDeliveryGuarantee, brokerMetaDataQueueName,
            managedSecurityGroupParameters, keyFrameCount, writerGroupProperties));

        // PubSubConnection for the flexible layout.
        pubSubConfiguration.AddConnectionData(CreateFlexibleLayoutPubSubConnectionData(
            namespaces, partIndex, connectionNetworkInterface, connectionResourceUri, transportProfileUri, MakePublisherId((publisherIdBase + 2).ToString(CultureInfo.InvariantCulture)), connectionProperties,
            maximumNetworkMessageSize, publishingInterval, keepAliveTime, groupVersion,
            securityMode, securityGroupId, securityKeyService, userIdentityTokens,
            brokerQueueName, brokerRequestedDeliveryGuarantee, brokerMetaDataQueueName,
            managedSecurityGroupParameters, keyFrameCount, writerGroupProperties));

        // Header layout URIs are refreshed only after all three connections exist, so every writer
        // group is covered.
        pubSubConfiguration.Data.RefreshHeaderLayoutUris(false);
    }

    private static DataSetMetaDataType CreateAllTypesDataSetMetaData()
    {
        var dataSetMetaData = new DataSetMetaDataType
        {
            DataSetClassId = new Uuid(Guid.Parse("C51BE198-9ADE-4A72-8D75-1FBEBEE173D6")),
            Name = "AllTypes",
            Fields = new()
            {
                CreateFieldMetaData(Guid.Parse("{63C2D5F6-46E5-4A90-85B6-2A09E2EC6936}"), "BoolToggle", BuiltInType.Boolean),
                CreateFieldMetaData(Guid.Parse("{B9EAE2E6-B5E9-46E2-80E4-8AA089641CAF}"), "Byte", BuiltInType.Byte),
                CreateFieldMetaData(Guid.Parse("{5E77FBEC-F138-4CDE-88E5-2EC62D801DF4}"), "Int16", BuiltInType.Int16),
                CreateFieldMetaData(Guid.Parse("{85FBE7A1-45C9-4710-B7F5-ED9A1B7801FF}"), "Int32", BuiltInType.Int32),
                CreateFieldMetaData(Guid.Parse("{F5F3CA1B-1EC0-4614-9BB0-6AFBFEA2499C}"), "SByte", BuiltInType.SByte),
                CreateFieldMetaData(Guid.Parse("{3D733DA6-1B7C-4709-8903-60A8C0B438BB}"), "UInt16", BuiltInType.UInt16),
                CreateFieldMetaData(Guid.Parse("{33C048D6-1AB1-4BEE-A410-A0A4E579BE6F}"), "UInt32", BuiltInType.UInt32),
                CreateFieldMetaData(Guid.Parse("{7711F03A-4F57-4FE1-909A-E0049A6BC9C9}"), "Float", BuiltInType.Float),
                CreateFieldMetaData(Guid.Parse("{0676848B-B002-4714-9D84-75C452B95D3E}"), "Double", BuiltInType.Double),
            }
        };
        return dataSetMetaData;
    }

    private static DataSetMetaDataType CreateAllTypesDynamicDataSetMetaData()
    {
        var dataSetMetaData = new DataSetMetaDataType
        {
            DataSetClassId = new Uuid(Guid.Parse("CC7CB5F4-4272-45C2-9A4D-F85A8B331F6A")),
            Name = "AllTypes-Dynamic",
            Fields = new()
            {
                CreateFieldMetaData(Guid.Parse("{93468990-6E1E-41AD-B1AE-4CCEB36557A3}"), "BoolToggle", BuiltInType.Boolean),
                CreateFieldMetaData(Guid.Parse("{EF24ACE2-BB82-4976-AF7E-08DEF411E94F}"), "Byte", BuiltInType.Byte),
                CreateFieldMetaData(Guid.Parse("{8FEB7AC6-AA0F-4273-82A2-178DC2289EBE}"), "Int16", BuiltInType.Int16),
                CreateFieldMetaData(Guid.Parse("{CDFAB0DE-3729-4195-A9AD-7E51EE4055A1}"), "Int32", BuiltInType.Int32),
                CreateFieldMetaData(Guid.Parse("{FA366687-623C-48D6-BCBE-E63B6E86EF26}"), "Int64", BuiltInType.Int64),
                CreateFieldMetaData(Guid.Parse("{957F6D2D-0CDB-4FD1-8907-B8096CFE55F7}"), "SByte", BuiltInType.SByte),
                CreateFieldMetaData(Guid.Parse("{DC6C8404-736F-4B82-AEC1-F77FD21C6ED0}"), "UInt16", BuiltInType.UInt16),
                CreateFieldMetaData(Guid.Parse("{27A13F8C-39D9-4CB5-8390-584EA841FACA}"), "UInt32", BuiltInType.UInt32),
                CreateFieldMetaData(Guid.Parse("{4E588E2F-22B2-48C0-BB90-8B37D948DDD2}"), "UInt64", BuiltInType.UInt64),
                CreateFieldMetaData(Guid.Parse("{2340A0FB-3B2D-4A4B-B5A2-0E72AFE91D50}"), "Float", BuiltInType.Float),
                CreateFieldMetaData(Guid.Parse("{F70770D4-5AF7-4442-8639-D3E0A37F8610}"), "Double", BuiltInType.Double),
                CreateFieldMetaData(Guid.Parse("{7432059D-5937-473D-99CD-D207BEE55593}"), "String", BuiltInType.String),
                CreateFieldMetaData(Guid.Parse("{288B0D95-60AC-4833-A0C4-480F4E9488B0}"), "ByteString", BuiltInType.ByteString),
                CreateFieldMetaData(Guid.Parse("{F56AB6A9-70E1-4521-99C6-DAB871E97296}"), "Guid", BuiltInType.Guid),
                CreateFieldMetaData(Guid.Parse("{FFD62BC7-F729-4917-91C1-237EEB86CA02}"), "DateTime", BuiltInType.DateTime),
                CreateFieldMetaData(Guid.Parse("{7A2DFEBC-03D5-4D46-BC4C-ECCC51D039EC}"), "UInt32Array", BuiltInType.UInt32, ValueRanks.OneDimension, new() { 10 }),
            }
        };
        return dataSetMetaData;
    }

    /// <summary>
    /// Writer id 4 belongs to the AllTypes-Dynamic data set, which is used in the dynamic and
    /// flexible groups.
    /// </summary>
    private static DataSetWriterDataType CreateAllTypesDynamicWriterData()
    {
        return new DataSetWriterDataType
        {
            DataSetName = "AllTypes-Dynamic",
            DataSetWriterId = 4,
            Name = "AllTypes-DynamicWriter",
        };
    }

    /// <summary>
    /// Writer id 2 publishes the fixed-type AllTypes set and appears only in the fixed group.
    /// </summary>
    private static DataSetWriterDataType CreateAllTypesWriterData()
    {
        return new DataSetWriterDataType
        {
            DataSetName = "AllTypes",
            DataSetWriterId = 2,
            Name = "AllTypesWriter",
        };
    }

    private static FieldMetaData CreateFieldMetaData(Guid dataSetFieldId, string name, BuiltInType builtInType)
    {
        // Scalar fields get an empty dimensions collection rather than null.
        return CreateFieldMetaData(dataSetFieldId, name, builtInType, ValueRanks.Scalar, new UInt32Collection());
    }

    private static FieldMetaData CreateFieldMetaData(Guid dataSetFieldId, string name, BuiltInType builtInType, int valueRank, UInt32Collection arrayDimensions, bool promoted = false)
    {
        // The data type node id is derived from the built-in type together with the value rank.
        var dataType = TypeInfo.GetDataTypeId(new TypeInfo(builtInType, valueRank));
        return new FieldMetaData
        {
            ArrayDimensions = arrayDimensions,
            BuiltInType = (byte)builtInType,
            DataSetFieldId = new Uuid(dataSetFieldId),
            DataType = dataType,
            FieldFlags = (ushort)(promoted ? DataSetFieldFlags.PromotedField : DataSetFieldFlags.None),
            Name = name,
            ValueRank = valueRank,
        };
    }

    private static PubSubConnectionDataType CreateFixedLayoutPubSubConnectionData(
        StringCollection namespaces,
        int partIndex,
        string connectionNetworkInterface,
        string connectionResourceUri, string transportProfileUri,
        object publisherId,
        KeyValuePairCollection connectionProperties,
        long maximumNetworkMessageSize,
        double publishingInterval,
        double keepAliveTime,
        long groupVersion,
        MessageSecurityMode securityMode,
        string securityGroupId, EndpointDescription securityKeyService, UserIdentityToken[] userIdentityTokens,
        string brokerQueueName, BrokerTransportQualityOfService brokerRequestedDeliveryGuarantee, string brokerMetaDataQueueName,
        ManagedSecurityGroupParameters managedSecurityGroupParameters,
        uint keyFrameCount,
        KeyValuePairCollection writerGroupProperties)


    {
        // Fixed-layout conventional.

        var firstStandardWriterDataSetWriterId = securityMode == MessageSecurityMode.None ? 0 : 14;

        // Template of the PubSubGroup.

        WriterGroupDataType groupDataType = CreateWriterGroupDataTemplate(namespaces, transportProfileUri,
            maximumNetworkMessageSize,
            publishingInterval,
            keepAliveTime,
            groupVersion,
            securityMode,
            securityGroupId, securityKeyService, userIdentityTokens,
            brokerQueueName, brokerRequestedDeliveryGuarantee, managedSecurityGroupParameters, writerGroupProperties);

        // When the transport publishes neither JSON nor UADP, no layout is applied to the group or
        // its writers.
        if (UAPubSubUtilities.TransportPublishesToJson(transportProfileUri))
        {
            groupDataType.ApplyJsonFixedLayout();
        }
        else if (UAPubSubUtilities.TransportPublishesToUadp(transportProfileUri))
        {
            groupDataType.ApplyUadpFixedLayout();
        }

        groupDataType.Name = "FixedLayoutGroup";

        // DataSetWriter "Simple".

        var simpleWriterDataType = CreateSimpleWriterData();
        if (UAPubSubUtilities.TransportPublishesToJson(transportProfileUri))
        {
            simpleWriterDataType.ApplyJsonFixedLayout(keyFrameCount);
        }
        else if (UAPubSubUtilities.TransportPublishesToUadp(transportProfileUri))
        {
            // Both fixed-layout UADP writers and the MassTest writer take 1 as the first argument.
            // The second argument depends on the security offset above.
            simpleWriterDataType.ApplyUadpFixedLayout(1, (ushort)(firstStandardWriterDataSetWriterId + 15), 22);
        }

        // DataSetWriter "AllTypes".

        var allTypesWriterDataType = CreateAllTypesWriterData();
        if (UAPubSubUtilities.TransportPublishesToJson(transportProfileUri))
        {
            allTypesWriterDataType.ApplyJsonFixedLayout(keyFrameCount);
        }
        else if (UAPubSubUtilities.TransportPublishesToUadp(transportProfileUri))
        {
            allTypesWriterDataType.ApplyUadpFixedLayout(1, (ushort)(firstStandardWriterDataSetWriterId + 37), 32);
        }

        // DataSetWriter "MassTest".

        var massTestWriterDataType = CreateMassTestWriterData();
        if (UAPubSubUtilities.TransportPublishesToJson(transportProfileUri))
        {
            massTestWriterDataType.ApplyJsonFixedLayout(keyFrameCount);
        }
        else if (UAPubSubUtilities.TransportPublishesToUadp(transportProfileUri))
        {
            massTestWriterDataType.ApplyUadpFixedLayout(1, (ushort)(firstStandardWriterDataSetWriterId + 69), 405);
        }

        // DataSetWriter collection

        groupDataType.DataSetWriters = new DataSetWriterDataTypeCollection
        {
            simpleWriterDataType,
            allTypesWriterDataType,
            massTestWriterDataType,
        };

        // The writer group ids 101, 102 and 103 differ across the three connections.
        groupDataType.WriterGroupId = 101;

        // DataSetWriter transport.

        DataSetWriterTransportDataType? transportSettings = null;

        if (UAPubSubUtilities.TransportIsBroker(transportProfileUri))
        {
            transportSettings = new BrokerDataSetWriterTransportDataType
            {
                QueueName = brokerQueueName,
                RequestedDeliveryGuarantee = brokerRequestedDeliveryGuarantee,
                MetaDataQueueName = brokerMetaDataQueueName,
            };
        }

        // One transport settings object is wrapped for every writer in the group. For non-broker
        // transports it is null, and each writer gets an ExtensionObject wrapping null.
        groupDataType.DataSetWriters.ForAll(writerDataType => writerDataType.TransportSettings = new ExtensionObject(transportSettings));

        // PubSubConnection for this kind of configuration

        var pubSubConnectionDataType = CreatePubSubConnectionDataTemplate(
            connectionNetworkInterface, connectionResourceUri, transportProfileUri, connectionProperties);
        pubSubConnectionDataType.Name = MakePubSubConnectionName("FixedLayoutConnection", partIndex);
        // The publisher id is wrapped as is, so its Variant type follows the value MakePublisherId
        // returned.
        pubSubConnectionDataType.PublisherId = new Variant(publisherId);

        pubSubConnectionDataType.WriterGroups.Add(groupDataType);
        return pubSubConnectionDataType;
    }

    private static PubSubConnectionDataType CreateFlexibleLayoutPubSubConnectionData(
        StringCollection namespaces,
        int partIndex,
        string connectionNetworkInterface,
        string connectionResourceUri, string transportProfileUri,
        object publisherId,
        KeyValuePairCollection connectionProperties,
        long maximumNetworkMessageSize,
        double publishingInterval,
        double keepAliveTime,
        long groupVersion,
        MessageSecurityMode securityMode,
        string securityGroupId,
        EndpointDescription securityKeyService,
        UserIdentityToken[] userIdentityTokens,
        string brokerQueueName,
        BrokerTransportQualityOfService brokerRequestedDeliveryGuarantee,
        string brokerMetaDataQueueName,
        ManagedSecurityGroupParameters managedSecurityGroupParameters,
        uint keyFrameCount,
        KeyValuePairCollection writerGroupProperties)
    {
        // Template of the PubSubGroup.

        WriterGroupDataType groupDataType = CreateWriterGroupDataTemplate(namespaces, transportProfileUri,
            maximumNetworkMessageSize,
            publishingInterval,
            keepAliveTime,
            groupVersion,
            securityMode,
            securityGroupId,
            securityKeyService,
            userIdentityTokens,
            brokerQueueName,
            brokerRequestedDeliveryGuarantee,
            managedSecurityGroupParameters,
            writerGroupProperties);

        if (UAPubSubUtilities.TransportPublishesToJson(transportProfileUri))
        {
            groupDataType.ApplyJsonFlexibleLayout();
        }
        else if (UAPubSubUtilities.TransportPublishesToUadp(transportProfileUri))
        {
            groupDataType.ApplyUadpFlexibleLayout();
        }

        groupDataType.Name = "FlexibleLayoutGroup";

        // DataSetWriter "Simple-Promoted".

        var simpleWriterDataType = CreateSimplePromotedWriterData();
        // UADP always uses the plain "Simple" data set, and JSON uses "Simple-Promoted". Both
        // writers have DataSetWriterId 1, so swapping them keeps the writer id unchanged.
        if (UAPubSubUtilities.TransportPublishesToUadp(transportProfileUri))
        {
            simpleWriterDataType = CreateSimpleWriterData();
        }
        if (UAPubSubUtilities.TransportPublishesToJson(transportProfileUri))
        {
            simpleWriterDataType.ApplyJsonFlexibleLayout(keyFrameCount);
        }
        else if (UAPubSubUtilities.TransportPublishesToUadp(transportProfileUri))
        {
            simpleWriterDataType.ApplyUadpFlexibleLayout();
        }

        // DataSetWriter "MassTest".

        var massTestWriterDataType = CreateMassTestWriterData();
        if (UAPubSubUtilities.TransportPublishesToJson(transportProfileUri))
        {
            massTestWriterDataType.ApplyJsonFlexibleLayout(keyFrameCount);
        }
        else if (UAPubSubUtilities.TransportPublishesToUadp(transportProfileUri))
        {
            massTestWriterDataType.ApplyUadpFlexibleLayout();
        }

        // DataSetWriter "AllTypes-Dynamic".

        var allTypesDynamicWriterDataType = CreateAllTypesDynamicWriterData();
        if (UAPubSubUtilities.TransportPublishesToJson(transportProfileUri))
        {
            allTypesDynamicWriterDataType.ApplyJsonFlexibleLayout(keyFrameCount);
        }
        else if (UAPubSubUtilities.TransportPublishesToUadp(transportProfileUri))
        {
            allTypesDynamicWriterDataType.ApplyUadpFlexibleLayout();
        }

        // DataSetWriter collection

        groupDataType.DataSetWriters = new DataSetWriterDataTypeCollection
        {
            simpleWriterDataType,
            massTestWriterDataType,
            allTypesDynamicWriterDataType,
        };

        // The flexible connection uses group id 103, and the dynamic connection uses 102.
        groupDataType.WriterGroupId = 103;

        // DataSetWriter transport.

        DataSetWriterTransportDataType? transportSettings = null;

        if (UAPubSubUtilities.TransportIsBroker(transportProfileUri))
        {
            transportSettings = new BrokerDataSetWriterTransportDataType
            {
                QueueName = brokerQueueName,
                RequestedDeliveryGuarantee = brokerRequestedDeliveryGuarantee,
                MetaDataQueueName = brokerMetaDataQueueName,
            };
        }

        groupDataType.DataSetWriters.ForAll(writerDataType => writerDataType.TransportSettings = new ExtensionObject(transportSettings));

        // PubSubConnection for this kind of configuration

        var pubSubConnectionDataType = CreatePubSubConnectionDataTemplate(
            connectionNetworkInterface, connectionResourceUri, transportProfileUri, connectionProperties);
        pubSubConnectionDataType.Name = MakePubSubConnectionName("FlexibleLayoutConnection", partIndex);
        pubSubConnectionDataType.PublisherId = new Variant(publisherId);

        pubSubConnectionDataType.WriterGroups.Add(groupDataType);
        return pubSubConnectionDataType;
    }

    private static PubSubConnectionDataType CreateDynamicLayoutPubSubConnectionData(
        StringCollection namespaces,
        int partIndex,
        string connectionNetworkInterface,
        string connectionResourceUri, string transportProfileUri,
        object publisherId,
        KeyValuePairCollection connectionProperties,
        long maximumNetworkMessageSize,
        double publishingInterval,
        double keepAliveTime,
        long groupVersion,
        MessageSecurityMode securityMode,
        string securityGroupId,
        EndpointDescription securityKeyService, UserIdentityToken[] userIdentityTokens,
        string brokerQueueName,
        BrokerTransportQualityOfService brokerRequestedDeliveryGuarantee,
        string brokerMetaDataQueueName,
        ManagedSecurityGroupParameters managedSecurityGroupParameters,
        uint keyFrameCount,
        KeyValuePairCollection writerGroupProperties)
    {
        // Template of the PubSubGroup.

        WriterGroupDataType groupDataType = CreateWriterGroupDataTemplate(namespaces, transportProfileUri,
            maximumNetworkMessageSize,
            publishingInterval,
            keepAliveTime,
            groupVersion,
            securityMode,
            securityGroupId, securityKeyService, userIdentityTokens,
            brokerQueueName, brokerRequestedDeliveryGuarantee, managedSecurityGroupParameters, writerGroupProperties);

        if (UAPubSubUtilities.TransportPublishesToJson(transportProfileUri))
        {
            groupDataType.ApplyJsonDynamicLayout();
        }
        else if (UAPubSubUtilities.TransportPublishesToUadp(transportProfileUri))
        {
            groupDataType.ApplyUadpDynamicLayout();
        }

        groupDataType.Name = "DynamicLayoutGroup";

        // DataSetWriter "Simple".

        var simpleWriterDataType = CreateSimpleWriterData();
        if (UAPubSubUtilities.TransportPublishesToJson(transportProfileUri))
        {
            // The dynamic layout for all three writers carries a status code and a source
            // timestamp with each field.
            simpleWriterDataType.ApplyJsonDynamicLayout(
                DataSetFieldContentMask.StatusCode | DataSetFieldContentMask.SourceTimestamp,
                keyFrameCount);
        }
        else if (UAPubSubUtilities.TransportPublishesToUadp(transportProfileUri))
        {
            simpleWriterDataType.ApplyUadpDynamicLayout(
                DataSetFieldContentMask.StatusCode | DataSetFieldContentMask.SourceTimestamp,
                keyFrameCount);
        }

        // DataSetWriter "MassTest".

        var massTestWriterDataType = CreateMassTestWriterData();
        if (UAPubSubUtilities.TransportPublishesToJson(transportProfileUri))
        {
            massTestWriterDataType.ApplyJsonDynamicLayout(
                DataSetFieldContentMask.StatusCode | DataSetFieldContentMask.SourceTimestamp,
                keyFrameCount);
        }
        else if (UAPubSubUtilities.TransportPublishesToUadp(transportProfileUri))
        {
            massTestWriterDataType.ApplyUadpDynamicLayout(
                DataSetFieldContentMask.StatusCode | DataSetFieldContentMask.SourceTimestamp,
                keyFrameCount);
        }

        // DataSetWriter "AllTypes-Dynamic".

        var allTypesDynamicWriterDataType = CreateAllTypesDynamicWriterData();
        if (UAPubSubUtilities.TransportPublishesToJson(transportProfileUri))
        {
            allTypesDynamicWriterDataType.ApplyJsonDynamicLayout(
                DataSetFieldContentMask.StatusCode | DataSetFieldContentMask.SourceTimestamp,
                keyFrameCount);
        }
        else if (UAPubSubUtilities.TransportPublishesToUadp(transportProfileUri))
        {
            allTypesDynamicWriterDataType.ApplyUadpDynamicLayout(
                DataSetFieldContentMask.StatusCode | DataSetFieldContentMask.SourceTimestamp,
                keyFrameCount);
        }

        // DataSetWriter collection

        groupDataType.DataSetWriters = new DataSetWriterDataTypeCollection
        {
            simpleWriterDataType,
            massTestWriterDataType,
            allTypesDynamicWriterDataType,
        };

        // The EventSimple writer is added for every transport that does not publish JSON. It gets
        // an event layout only when the transport publishes UADP; otherwise it is added with no
        // layout applied.
        if (!UAPubSubUtilities.TransportPublishesToJson(transportProfileUri))
        {
            // DataSetWriter "EventSimple" - only for UADP
            var eventSimpleWriterDataType = CreateEventSimpleWriterData();
            if (UAPubSubUtilities.TransportPublishesToUadp(transportProfileUri))
            {
                eventSimpleWriterDataType.ApplyUadpDynamicEventLayout();
            }
            groupDataType.DataSetWriters.Add(eventSimpleWriterDataType);
        }

        groupDataType.WriterGroupId = 102;

        // DataSetWriter transport.

        DataSetWriterTransportDataType? transportSettings = null;

        if (UAPubSubUtilities.TransportIsBroker(transportProfileUri))
        {
            transportSettings = new BrokerDataSetWriterTransportDataType
            {
                QueueName = brokerQueueName,
                RequestedDeliveryGuarantee = brokerRequestedDeliveryGuarantee,
                MetaDataQueueName = brokerMetaDataQueueName,
            };
        }

        groupDataType.DataSetWriters.ForAll(writerDataType => writerDataType.TransportSettings = new ExtensionObject(transportSettings));

        // PubSubConnection for this kind of configuration

        var pubSubConnectionDataType = CreatePubSubConnectionDataTemplate(
            connectionNetworkInterface, connectionResourceUri, transportProfileUri, connectionProperties);
        pubSubConnectionDataType.Name = MakePubSubConnectionName("DynamicLayoutConnection", partIndex);
        pubSubConnectionDataType.PublisherId = new Variant(publisherId);

        pubSubConnectionDataType.WriterGroups.Add(groupDataType);
        return pubSubConnectionDataType;
    }

    /// <summary>
    /// This writer publishes the "Simple" data set under writer id 51 and is used only in the
    /// dynamic group.
    /// </summary>
    private static DataSetWriterDataType CreateEventSimpleWriterData()
    {
        return new DataSetWriterDataType
        {
            DataSetName = "Simple",
            DataSetWriterId = 51,
            Name = "EventSimpleWriter",
        };
    }

    private static DataSetMetaDataType CreateMassTestDataSetMetaData()
    {
        var dataSetMetaData = new DataSetMetaDataType
        {
            DataSetClassId = new Uuid(Guid.Parse("96976B7B-0DB7-46C3-A715-0979884B55AE")),
            Name = "MassTest",
            Fields = new FieldMetaDataCollection(Enumerable.Range(0, 100)
                .Select(i =>
                {
                    // The loop index goes into the top byte of the first Guid field, so every
                    // MassTest field gets its own stable id. For example, i = 1 gives 0x331DA231
                    // and i = 99 gives 0x951DA231. With indexes 0..99 the sum stays inside uint.
                    var offset = 0x321DA231U + (uint)(i << 24);
                    var dataSetFieldId = new Guid(offset, 0xAED4, 0x43EC, 0x93, 0x10, 0xF0, 0x48, 0x95, 0x2E, 0x86, 0xEA);
                    return CreateFieldMetaData(dataSetFieldId, FormattableString.Invariant($"Mass_{i}"), BuiltInType.UInt32);
                })
            ),
        };
        return dataSetMetaData;
    }

    /// <summary>
    /// Writer id 3 is used for MassTest in all three groups.
    /// </summary>
    private static DataSetWriterDataType CreateMassTestWriterData()
    {
        return new DataSetWriterDataType
        {
            DataSetName = "MassTest",
            DataSetWriterId = 3,
            Name = "MassTestWriter",
        };
    }

    
    /// <summary>
    /// Five data sets are built: Simple, Simple-Promoted, AllTypes, MassTest and AllTypes-Dynamic.
    /// Simple and Simple-Promoted share the same class id and field ids and differ only in name and
    /// field flags.
    /// </summary>
    private static PublishedDataSetDataTypeCollection CreatePublishedDataSetDataTypeCollection()
    {
        var simpleDataSetMetaData = CreateSimpleDataSetMetaData();
        // The promoted variant is built from the same method, so field ids match the plain Simple
        // set.
        var simplePromotedDataSetMetaData = CreateSimpleDataSetMetaData(promoted: true);
        var allTypesDataSetMetaData = CreateAllTypesDataSetMetaData();
        var massTestDataSetMetaData = CreateMassTestDataSetMetaData();
        var allTypesDynamicDataSetMetaData = CreateAllTypesDynamicDataSetMetaData();

        return new PublishedDataSetDataTypeCollection
        {
            new()
            {
                DataSetMetaData = simpleDataSetMetaData,
                Name = simpleDataSetMetaData.Name,
            },
            new()
            {
                DataSetMetaData = simplePromotedDataSetMetaData,
                Name = simplePromotedDataSetMetaData.Name,
            },
            new()
            {
                DataSetMetaData = allTypesDataSetMetaData,
                Name = allTypesDataSetMetaData.Name,
            },
            new()
            {
                DataSetMetaData = massTestDataSetMetaData,
                Name = massTestDataSetMetaData.Name,
            },
            new()
            {
                DataSetMetaData = allTypesDynamicDataSetMetaData,
                Name = allTypesDynamicDataSetMetaData.Name,
            },
        };
    }

    private static PubSubConnectionDataType CreatePubSubConnectionDataTemplate(string networkInterface, string resourceUri, string transportProfileUri,
        KeyValuePairCollection connectionProperties)
    {
        ConnectionTransportDataType connectionTransportDataType;
        // The connection transport settings choose broker, datagram or base type by profile URI in
        // that order.
        if (UAPubSubUtilities.TransportIsBroker(transportProfileUri))
        {
            connectionTransportDataType = new BrokerConnectionTransportDataType();
        }
        else if (UAPubSubUtilities.TransportIsDatagram(transportProfileUri))
        {
            connectionTransportDataType = new DatagramConnectionTransportDataType();
        }
        else
        {
            connectionTransportDataType = new ConnectionTransportDataType();
        }

        // The resource URI becomes the connection address URL, together with the network
        // interface.
        var pubSubConnectionDataType = new PubSubConnectionDataType
        {
            Address = new ExtensionObject(new NetworkAddressUrlDataType
            {
                NetworkInterface = networkInterface,
                Url = resourceUri,
            }),
            ConnectionProperties = connectionProperties,
            TransportProfileUri = transportProfileUri,
            TransportSettings = new ExtensionObject(connectionTransportDataType),
        };
        return pubSubConnectionDataType;
    }

    private static DataSetMetaDataType CreateSimpleDataSetMetaData(bool promoted = false)
    {
        var dataSetMetaData = new DataSetMetaDataType
        {
            DataSetClassId = new Uuid(Guid.Parse("EAE79794-1AF7-4F96-8401-4096CD1D8908")),
        };

        dataSetMetaData.Name = promoted ? "Simple-Promoted" : "Simple";
        dataSetMetaData.Fields = new()
            {
                CreateFieldMetaData(Guid.Parse("{4EB97403-811F-486B-9ED5-EECB144A4B37}"), "BoolToggle", BuiltInType.Boolean),
                CreateFieldMetaData(Guid.Parse("{39125C3D-863E-4C7E-BC18-6B6F3132856B}"), "Int32", BuiltInType.Int32),
                CreateFieldMetaData(Guid.Parse("{16281E11-3D8C-432C-A464-8CE612DC1FBB}"), "Int32Fast", BuiltInType.Int32),
                CreateFieldMetaData(Guid.Parse("{A3E5001C-C3A6-4FBC-B97C-5A017C160271}"), "DateTime", BuiltInType.DateTime),
            };

        if (promoted)
        {
            // The promoted flag depends on field order: index 0 is BoolToggle and index 1 is
            // Int32. Reordering the field list changes which fields are promoted.
            dataSetMetaData.Fields[0].FieldFlags |= (ushort)DataSetFieldFlags.PromotedField;
            dataSetMetaData.Fields[1].FieldFlags |= (ushort)DataSetFieldFlags.PromotedField;
        }
        return dataSetMetaData;
    }

    private static DataSetWriterDataType CreateSimplePromotedWriterData()
    {
        return new DataSetWriterDataType
        {
            DataSetName = "Simple-Promoted",
            DataSetWriterId = 1,
            Name = "Simple-PromotedWriter",
        };
    }

    private static DataSetWriterDataType CreateSimpleWriterData()
    {
        return new DataSetWriterDataType
        {
            DataSetName = "Simple",
            DataSetWriterId = 1,
            Name = "SimpleWriter",
        };
    }

    private static WriterGroupDataType CreateWriterGroupDataTemplate(StringCollection namespaces, string transportProfileUri, long maximumNetworkMessageSize,
        double publishingInterval,
        double keepAliveTime,
        long groupVersion,
        MessageSecurityMode securityMode,
        string securityGroupId, EndpointDescription? securityKeyService, UserIdentityToken[] userIdentityTokens,
        string brokerQueueName, BrokerTransportQualityOfService brokerRequestedDeliveryGuarantee,
        ManagedSecurityGroupParameters managedSecurityGroupParameters,
        KeyValuePairCollection writerGroupProperties)
    {
        var securityKeyServices = new EndpointDescriptionCollection();
        if (securityKeyService is not null)
        {
            securityKeyServices.Add(securityKeyService);
        }

        WriterGroupMessageDataType writerGroupMessageDataType;

        // The message settings type follows the encoding: JSON, UADP, or a base type for any other
        // transport.
        if (UAPubSubUtilities.TransportPublishesToJson(transportProfileUri))
        {
            writerGroupMessageDataType = new JsonWriterGroupMessageDataType();
        }
        else if (UAPubSubUtilities.TransportPublishesToUadp(transportProfileUri))
        {
            writerGroupMessageDataType = new UadpWriterGroupMessageDataType
            {
                DataSetOrdering = DataSetOrderingType.AscendingWriterId,
                GroupVersion = (uint)groupVersion,
            };
        }
        else
        {
            writerGroupMessageDataType = new WriterGroupMessageDataType();
        }

        WriterGroupTransportDataType writerGroupTransportDataType;

        // The transport settings type follows the transport: broker settings carry the queue and
        // delivery guarantee, datagram settings carry none.
        if (UAPubSubUtilities.TransportIsBroker(transportProfileUri))
        {
            writerGroupTransportDataType = new BrokerWriterGroupTransportDataType
            {
                QueueName = brokerQueueName,
                RequestedDeliveryGuarantee = brokerRequestedDeliveryGuarantee,
            };
        }
        else if (UAPubSubUtilities.TransportIsDatagram(transportProfileUri))
        {
            writerGroupTransportDataType = new DatagramWriterGroupTransportDataType();
        }
        else
        {
            writerGroupTransportDataType = new WriterGroupTransportDataType();
        }

        WriterGroupDataType result = new()
        {
            GroupProperties = writerGroupProperties,
            KeepAliveTime = keepAliveTime,
            MaxNetworkMessageSize = (uint)maximumNetworkMessageSize,
            MessageSettings = new ExtensionObject(writerGroupMessageDataType),
            PublishingInterval = publishingInterval,
            SecurityGroupId = securityGroupId,
            SecurityKeyServices = securityKeyServices,
            SecurityMode = securityMode,
            TransportSettings = new ExtensionObject(writerGroupTransportDataType),
        };

        // Tokens are set once per key service index. The list holds zero or one entry, so with no
        // key service no tokens are set.
        for (var i = 0; i < securityKeyServices.Count; i++)
        {
            result.SetSecurityKeyServiceUserIdentityTokens(namespaces, i, userIdentityTokens);
        }
        // This is applied after construction because it writes into the group using the schema
        // namespaces.
        result.SetManagedSecurityGroupParameters(namespaces, managedSecurityGroupParameters);

        return result;
    }

    /// <summary>
    /// Part index 0 or below leaves the template name unchanged. Index 1 and above appends index +
    /// 1, so part 1 gives "FixedLayoutConnection2" and part 2 gives "FixedLayoutConnection3".
    /// </summary>
    private static string MakePubSubConnectionName(string connectionNameTemplate, int partIndex)
    {
        var connectionName = connectionNameTemplate;
        if (partIndex >= 1) connectionName += (partIndex + 1).ToString(CultureInfo.InvariantCulture);
        return connectionName;
    }
}

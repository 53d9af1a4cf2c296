// Stand-ins for the vendor's OPC UA PubSub library (namespaces OpcLabs.EasyOpc.UA.*), which may not be
// used here: the transport profile checks, the configuration objects, and the message layouts of
// OPC 10000-14 Annex A. The engine is in UAEasyPubSubEngine.cs.

using Opc.Ua;

namespace OpcLabs.EasyOpc.UA.PubSub
{
    /// <summary>What the transport profile URIs of OPC 10000-14 say of a transport.</summary>
    public static class UAPubSubUtilities
    {
        private const string Profile = "http://opcfoundation.org/UA-Profile/Transport/pubsub-";

        public static bool TransportPublishesToJson(string transportProfileUri) =>
            transportProfileUri is Profile + "mqtt-json" or Profile + "amqp-json";

        public static bool TransportPublishesToUadp(string transportProfileUri) =>
            transportProfileUri is Profile + "udp-uadp" or Profile + "eth-uadp" or Profile + "mqtt-uadp" or Profile + "amqp-uadp";

        public static bool TransportIsBroker(string transportProfileUri) =>
            transportProfileUri is Profile + "mqtt-uadp" or Profile + "mqtt-json" or Profile + "amqp-uadp" or Profile + "amqp-json";

        public static bool TransportIsDatagram(string transportProfileUri) => transportProfileUri is Profile + "udp-uadp";
    }

    public class UAPublisherSubscriberAdaptableParameters;
}

namespace OpcLabs.EasyOpc.UA.Sdk.PubSub.Configuration
{
    public class PubSubConfiguration
    {
        public PubSubConfigurationDataType Data { get; } = new();

        public DataTypeSchemaHeader DataTypeSchemaHeader { get; } = new();

        public void AddConnectionData(PubSubConnectionDataType connectionData) => Data.Connections.Add(connectionData);
    }

    public sealed record PubSubConnection(PubSubConnectionDataType Data);

    public sealed record WriterGroup(WriterGroupDataType Data);

    public sealed record DataSetWriter(DataSetWriterDataType Data);
}

namespace OpcLabs.EasyOpc.UA.Sdk.Extensions
{
    using OpcLabs.BaseLib.Security.KeyManagement.Configuration;

    /// <summary>The header layouts of OPC 10000-14 Annex A, and the group properties of the security settings.</summary>
    public static class PubSubLayoutExtension
    {
        private const string LayoutsUri = "http://opcfoundation.org/UA/PubSub-Layouts/";
        private const string PropertiesNamespaceUri = "urn:UADemoPublisher:stubs:GroupProperties";

        private const uint UadpFixedNetworkMessageContentMask = (uint)(UadpNetworkMessageContentMask.PublisherId |
            UadpNetworkMessageContentMask.GroupHeader | UadpNetworkMessageContentMask.WriterGroupId |
            UadpNetworkMessageContentMask.GroupVersion | UadpNetworkMessageContentMask.NetworkMessageNumber |
            UadpNetworkMessageContentMask.SequenceNumber);
        private const uint UadpDynamicNetworkMessageContentMask = (uint)(UadpNetworkMessageContentMask.PublisherId |
            UadpNetworkMessageContentMask.PayloadHeader);
        private const uint UadpDynamicDataSetMessageContentMask = (uint)(UadpDataSetMessageContentMask.Timestamp |
            UadpDataSetMessageContentMask.Status | UadpDataSetMessageContentMask.SequenceNumber |
            UadpDataSetMessageContentMask.MajorVersion | UadpDataSetMessageContentMask.MinorVersion);
        private const uint JsonFixedNetworkMessageContentMask = (uint)(JsonNetworkMessageContentMask.NetworkMessageHeader |
            JsonNetworkMessageContentMask.DataSetMessageHeader | JsonNetworkMessageContentMask.PublisherId);
        private const uint JsonDynamicNetworkMessageContentMask = (uint)(JsonNetworkMessageContentMask.DataSetMessageHeader |
            JsonNetworkMessageContentMask.SingleDataSetMessage);
        private const uint JsonDataSetMessageHeaderContentMask = (uint)(JsonDataSetMessageContentMask.DataSetWriterId |
            JsonDataSetMessageContentMask.MetaDataVersion | JsonDataSetMessageContentMask.SequenceNumber |
            JsonDataSetMessageContentMask.Timestamp | JsonDataSetMessageContentMask.Status);
        private const uint AllFieldContentMask = (uint)(DataSetFieldContentMask.StatusCode | DataSetFieldContentMask.SourceTimestamp |
            DataSetFieldContentMask.ServerTimestamp | DataSetFieldContentMask.SourcePicoSeconds | DataSetFieldContentMask.ServerPicoSeconds);

        /// <summary>The group settings of each header layout, and its URI.</summary>
        private static readonly (Type MessageSettingsType, uint NetworkMessageContentMask, string Uri)[] HeaderLayouts =
        [
            (typeof(UadpWriterGroupMessageDataType), UadpFixedNetworkMessageContentMask, LayoutsUri + "UADP-Periodic-Fixed"),
            (typeof(UadpWriterGroupMessageDataType), UadpDynamicNetworkMessageContentMask, LayoutsUri + "UADP-Dynamic"),
            (typeof(JsonWriterGroupMessageDataType), JsonFixedNetworkMessageContentMask, LayoutsUri + "JSON-NetworkMessage"),
            (typeof(JsonWriterGroupMessageDataType), JsonDynamicNetworkMessageContentMask, LayoutsUri + "JSON-DataSetMessage"),
        ];

        public static void ApplyUadpFixedLayout(this WriterGroupDataType writerGroup) =>
            SetUadpGroupSettings(writerGroup, UadpFixedNetworkMessageContentMask, DataSetOrderingType.AscendingWriterIdSingle);

        public static void ApplyUadpFixedLayout(this DataSetWriterDataType dataSetWriter,
            ushort networkMessageNumber, ushort dataSetOffset, ushort configuredSize)
        {
            dataSetWriter.DataSetFieldContentMask = (uint)DataSetFieldContentMask.RawData;
            dataSetWriter.KeyFrameCount = 1;
            dataSetWriter.MessageSettings = new ExtensionObject(new UadpDataSetWriterMessageDataType
            {
                DataSetMessageContentMask = (uint)(UadpDataSetMessageContentMask.Status | UadpDataSetMessageContentMask.SequenceNumber),
                NetworkMessageNumber = networkMessageNumber,
                DataSetOffset = dataSetOffset,
                ConfiguredSize = configuredSize,
            });
        }

        public static void ApplyUadpDynamicLayout(this WriterGroupDataType writerGroup) =>
            SetUadpGroupSettings(writerGroup, UadpDynamicNetworkMessageContentMask, null);

        public static void ApplyUadpDynamicLayout(this DataSetWriterDataType dataSetWriter,
            DataSetFieldContentMask dataSetFieldContentMask, uint keyFrameCount) =>
            SetUadpWriterSettings(dataSetWriter, (uint)dataSetFieldContentMask, keyFrameCount, UadpDynamicDataSetMessageContentMask);

        /// <summary>Event DataSetMessages: a key frame count of 0, as OPC 10000-14 requires for events.</summary>
        public static void ApplyUadpDynamicEventLayout(this DataSetWriterDataType dataSetWriter) =>
            SetUadpWriterSettings(dataSetWriter, (uint)DataSetFieldContentMask.None, 0, UadpDynamicDataSetMessageContentMask);

        /// <summary>Every optional header that a subscriber without the metadata can use; no header layout.</summary>
        public static void ApplyUadpFlexibleLayout(this WriterGroupDataType writerGroup) =>
            SetUadpGroupSettings(writerGroup, UadpFixedNetworkMessageContentMask | UadpDynamicNetworkMessageContentMask |
                (uint)(UadpNetworkMessageContentMask.Timestamp | UadpNetworkMessageContentMask.PicoSeconds), null);

        public static void ApplyUadpFlexibleLayout(this DataSetWriterDataType dataSetWriter) =>
            SetUadpWriterSettings(dataSetWriter, AllFieldContentMask, 1,
                UadpDynamicDataSetMessageContentMask | (uint)UadpDataSetMessageContentMask.PicoSeconds);

        public static void ApplyJsonFixedLayout(this WriterGroupDataType writerGroup) =>
            SetJsonGroupSettings(writerGroup, JsonFixedNetworkMessageContentMask);

        public static void ApplyJsonFixedLayout(this DataSetWriterDataType dataSetWriter, uint keyFrameCount) =>
            SetJsonWriterSettings(dataSetWriter, (uint)DataSetFieldContentMask.None, keyFrameCount);

        public static void ApplyJsonDynamicLayout(this WriterGroupDataType writerGroup) =>
            SetJsonGroupSettings(writerGroup, JsonDynamicNetworkMessageContentMask);

        public static void ApplyJsonDynamicLayout(this DataSetWriterDataType dataSetWriter,
            DataSetFieldContentMask dataSetFieldContentMask, uint keyFrameCount) =>
            SetJsonWriterSettings(dataSetWriter, (uint)dataSetFieldContentMask, keyFrameCount);

        public static void ApplyJsonFlexibleLayout(this WriterGroupDataType writerGroup) =>
            SetJsonGroupSettings(writerGroup, JsonFixedNetworkMessageContentMask | (uint)JsonNetworkMessageContentMask.DataSetClassId);

        public static void ApplyJsonFlexibleLayout(this DataSetWriterDataType dataSetWriter, uint keyFrameCount) =>
            SetJsonWriterSettings(dataSetWriter, AllFieldContentMask, keyFrameCount);

        /// <summary>
        /// Sets each writer group's header layout URI from its message settings. A group that
        /// matches no layout keeps its URI when <paramref name="keepUnmatched"/> is set, else gets none.
        /// </summary>
        public static void RefreshHeaderLayoutUris(this PubSubConfigurationDataType configuration, bool keepUnmatched)
        {
            foreach (var writerGroup in configuration.Connections.SelectMany(connection => connection.WriterGroups))
            {
                var networkMessageContentMask = writerGroup.MessageSettings.Body switch
                {
                    UadpWriterGroupMessageDataType uadp => uadp.NetworkMessageContentMask,
                    JsonWriterGroupMessageDataType json => json.NetworkMessageContentMask,
                    _ => 0u,
                };
                var headerLayoutUri = HeaderLayouts.FirstOrDefault(layout =>
                    layout.MessageSettingsType == writerGroup.MessageSettings.Body?.GetType() &&
                    layout.NetworkMessageContentMask == networkMessageContentMask).Uri;
                if (headerLayoutUri is not null || !keepUnmatched)
                    writerGroup.HeaderLayoutUri = headerLayoutUri;
            }
        }

        public static void SetSecurityKeyServiceUserIdentityTokens(this WriterGroupDataType writerGroup,
            StringCollection namespaces, int securityKeyServiceIndex, UserIdentityToken[] userIdentityTokens) =>
            AddGroupProperty(writerGroup, namespaces, $"SecurityKeyServiceUserIdentityTokens[{securityKeyServiceIndex}]", userIdentityTokens);

        public static void SetManagedSecurityGroupParameters(this WriterGroupDataType writerGroup,
            StringCollection namespaces, ManagedSecurityGroupParameters managedSecurityGroupParameters) =>
            AddGroupProperty(writerGroup, namespaces, "ManagedSecurityGroupParameters", managedSecurityGroupParameters);

        /// <summary>The groups may share one properties collection, so the property goes into a copy.</summary>
        private static void AddGroupProperty(WriterGroupDataType writerGroup, StringCollection namespaces, string name, object value)
        {
            if (!namespaces.Contains(PropertiesNamespaceUri))
                namespaces.Add(PropertiesNamespaceUri);
            var groupProperties = new KeyValuePairCollection();
            groupProperties.AddRange(writerGroup.GroupProperties);
            groupProperties.Add(new Opc.Ua.KeyValuePair { Key = $"{namespaces.IndexOf(PropertiesNamespaceUri)}:{name}", Value = new Variant(value) });
            writerGroup.GroupProperties = groupProperties;
        }

        private static void SetUadpGroupSettings(WriterGroupDataType writerGroup, uint networkMessageContentMask, DataSetOrderingType? dataSetOrdering)
        {
            if (writerGroup.MessageSettings.Body is not UadpWriterGroupMessageDataType messageSettings)
                writerGroup.MessageSettings = new ExtensionObject(messageSettings = new UadpWriterGroupMessageDataType());
            messageSettings.NetworkMessageContentMask = networkMessageContentMask;
            messageSettings.DataSetOrdering = dataSetOrdering ?? messageSettings.DataSetOrdering;
        }

        private static void SetUadpWriterSettings(DataSetWriterDataType dataSetWriter,
            uint dataSetFieldContentMask, uint keyFrameCount, uint dataSetMessageContentMask)
        {
            dataSetWriter.DataSetFieldContentMask = dataSetFieldContentMask;
            dataSetWriter.KeyFrameCount = keyFrameCount;
            dataSetWriter.MessageSettings = new ExtensionObject(new UadpDataSetWriterMessageDataType
            {
                DataSetMessageContentMask = dataSetMessageContentMask,
            });
        }

        private static void SetJsonGroupSettings(WriterGroupDataType writerGroup, uint networkMessageContentMask) =>
            writerGroup.MessageSettings = new ExtensionObject(new JsonWriterGroupMessageDataType
            {
                NetworkMessageContentMask = networkMessageContentMask,
            });

        private static void SetJsonWriterSettings(DataSetWriterDataType dataSetWriter, uint dataSetFieldContentMask, uint keyFrameCount)
        {
            dataSetWriter.DataSetFieldContentMask = dataSetFieldContentMask;
            dataSetWriter.KeyFrameCount = keyFrameCount;
            dataSetWriter.MessageSettings = new ExtensionObject(new JsonDataSetWriterMessageDataType
            {
                DataSetMessageContentMask = JsonDataSetMessageHeaderContentMask,
            });
        }
    }
}

using Opc.Ua;

namespace UADemoPublisher.Tests;

public class ConfigurationReaderTests
{
    private const string MqttJson = "http://opcfoundation.org/UA-Profile/Transport/pubsub-mqtt-json";
    private const string Layouts = "http://opcfoundation.org/UA/PubSub-Layouts/";

    [Fact]
    public void PublisherIdsAreTypedPerConnectionUnlessFormatted()
    {
        var typed = ProgramRun.Configure().Data.Connections.Select(connection => connection.PublisherId.Value);
        var formatted = ProgramRun.Configure(publisherIdFormat: "P{0}").Data.Connections.Select(connection => connection.PublisherId.Value);

        // Without a format, each connection keeps its own id type: ushort 30, ulong 31 and string
        // "32". The format turns all three into strings.
        Assert.Equal([(ushort)30, 31UL, "32"], typed);
        Assert.Equal(["P30", "P31", "P32"], formatted);
    }

    [Fact]
    public void UadpOnDatagramGetsUadpLayoutsAndTheEventWriter()
    {
        var connections = ProgramRun.Configure().Data.Connections;
        var groups = connections.Select(connection => connection.WriterGroups.Single()).ToList();

        // The flexible group matches no header layout, so its URI stays null.
        Assert.Equal([Layouts + "UADP-Periodic-Fixed", Layouts + "UADP-Dynamic", null], groups.Select(group => group.HeaderLayoutUri));
        // The event writer exists only with UADP on a datagram transport; with JSON on a broker it
        // is left out.
        Assert.Contains(groups[1].DataSetWriters, writer => writer.Name == "EventSimpleWriter");
        Assert.Equal("SimpleWriter", groups[2].DataSetWriters[0].Name);
        Assert.All(connections, connection => Assert.IsType<DatagramConnectionTransportDataType>(connection.TransportSettings.Body));
        Assert.All(groups, group => Assert.IsType<DatagramWriterGroupTransportDataType>(group.TransportSettings.Body));
        Assert.All(groups.SelectMany(group => group.DataSetWriters), writer => Assert.Null(writer.TransportSettings.Body));
    }

    [Fact]
    public void JsonOnBrokerGetsJsonLayoutsAndBrokerQueues()
    {
        var connections = ProgramRun.Configure(MqttJson).Data.Connections;
        var groups = connections.Select(connection => connection.WriterGroups.Single()).ToList();

        Assert.Equal([Layouts + "JSON-NetworkMessage", Layouts + "JSON-DataSetMessage", null], groups.Select(group => group.HeaderLayoutUri));
        Assert.DoesNotContain(groups[1].DataSetWriters, writer => writer.Name == "EventSimpleWriter");
        Assert.Equal("Simple-Promoted", groups[2].DataSetWriters[0].DataSetName);
        Assert.All(connections, connection => Assert.IsType<BrokerConnectionTransportDataType>(connection.TransportSettings.Body));
        // Every group and writer takes its queue names from what ProgramRun.Configure passes.
        Assert.All(groups, group => Assert.Equal("queue", Assert.IsType<BrokerWriterGroupTransportDataType>(group.TransportSettings.Body).QueueName));
        Assert.All(groups.SelectMany(group => group.DataSetWriters),
            writer => Assert.Equal("metadata", Assert.IsType<BrokerDataSetWriterTransportDataType>(writer.TransportSettings.Body).MetaDataQueueName));
    }

    [Fact]
    public void SecurityMovesTheFixedDataSetOffsets()
    {
        ushort[] Offsets(MessageSecurityMode securityMode) => ProgramRun.Configure(securityMode: securityMode).Data.Connections[0].WriterGroups[0]
            .DataSetWriters.Select(writer => ((UadpDataSetWriterMessageDataType)writer.MessageSettings.Body!).DataSetOffset).ToArray();

        // Sign moves every offset by the same 14 bytes: 15→29, 37→51, 69→83. The gaps of 22 and 32
        // bytes between data sets stay the same.
        Assert.Equal([15, 37, 69], Offsets(MessageSecurityMode.None));
        Assert.Equal([29, 51, 83], Offsets(MessageSecurityMode.Sign));
    }
}

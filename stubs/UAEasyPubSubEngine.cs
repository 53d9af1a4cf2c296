// Stand-in for the vendor's PubSub engine (OpcLabs.EasyOpc.UA.PubSub.Engine). It sends nothing on a
// network: encoding UADP or JSON onto UDP or a broker would outgrow all its callers. Instead, at each
// writer group's publishing interval, it pulls the group's data sets and writes each as a line to
// standard output.

using System.Collections;
using System.Diagnostics;
using System.Globalization;
using Opc.Ua;
using OpcLabs.BaseLib.Diagnostics.Managed;
using OpcLabs.BaseLib.OperationModel;
using OpcLabs.EasyOpc.UA.Sdk.PubSub.Configuration;

namespace OpcLabs.EasyOpc.UA.PubSub.Engine;

public class UAEasyPubSubEngine
{
    private readonly TraceSource _traceSource = TraceSourceManager.Instance.ProtectedGetTraceSource(typeof(UAEasyPubSubEngine).FullName!);
    private readonly List<Thread> _writerGroupThreads = new();
    private CancellationTokenSource _disconnect = new();

    /// <summary>The flags switch parts of the real engine that this stand-in doesn't have.</summary>
    public UAEasyPubSubEngine(IServiceProvider serviceProvider, bool flag1, bool flag2, bool flag3, bool flag4)
    {
    }

    public PubSubConfiguration PubSubConfiguration { get; set; } = new();

    /// <summary>Starts a thread for each writer group of each connection, that publishes at the group's publishing interval.</summary>
    public void ExternalConnect()
    {
        _disconnect = new CancellationTokenSource();
        var disconnected = _disconnect.Token.WaitHandle;
        foreach (var connectionData in PubSubConfiguration.Data.Connections)
        {
            var connection = new PubSubConnection(connectionData);
            var publisherId = connectionData.PublisherId.Value;
            foreach (var writerGroupData in connectionData.WriterGroups)
            {
                var writerGroup = new WriterGroup(writerGroupData);
                var dataSetWriters = writerGroupData.DataSetWriters.Select(data => new DataSetWriter(data)).ToList();
                Report(FormattableString.Invariant(
                    $"Connected {connectionData.Name}: publisher id {publisherId} ({publisherId.GetType().Name}), {(connectionData.Address.Body as NetworkAddressUrlDataType)?.Url}, {connectionData.TransportProfileUri}; group {writerGroupData.Name} ({writerGroupData.WriterGroupId}), header layout {writerGroupData.HeaderLayoutUri ?? "none"}, security {writerGroupData.SecurityMode}, every {writerGroupData.PublishingInterval} ms."));
                var thread = new Thread(() =>
                {
                    while (!disconnected.WaitOne(TimeSpan.FromMilliseconds(writerGroupData.PublishingInterval)))
                        dataSetWriters.ForEach(dataSetWriter => PublishDataSet(connection, writerGroup, dataSetWriter));
                }) { IsBackground = true };
                thread.Start();
                _writerGroupThreads.Add(thread);
            }
        }
    }

    /// <summary>Stops the publishing threads, and waits for a publishing under way.</summary>
    public void ExternalDisconnect()
    {
        _disconnect.Cancel();
        _writerGroupThreads.ForEach(thread => thread.Join());
        _writerGroupThreads.Clear();
        _traceSource.TraceInformation("Disconnected.");
    }

    protected virtual void OnWriterError(OperationResult operationResult,
        PubSubConnection pubSubConnection, WriterGroup writerGroup, DataSetWriter dataSetWriter)
    {
        _traceSource.TraceEvent(TraceEventType.Error, 0,
            $"Writer {pubSubConnection.Data.Name}/{writerGroup.Data.Name}/{dataSetWriter.Data.Name} failed: {operationResult.Exception?.Message}");
    }

    /// <summary>The data set that the writer publishes now, or null when it publishes none this time.</summary>
    protected virtual (DateTime timestamp, ushort dataSetMessageSequenceNumber, StatusCode statusCode, DataValue[] dataFields, bool valid)? PullWriterDataSet(
        PubSubConnection pubSubConnection, WriterGroup writerGroup, DataSetWriter dataSetWriter) => null;

    private void PublishDataSet(PubSubConnection connection, WriterGroup writerGroup, DataSetWriter dataSetWriter)
    {
        try
        {
            var dataSetName = dataSetWriter.Data.DataSetName;
            var fields = PubSubConfiguration.Data.PublishedDataSets.FirstOrDefault(dataSet => dataSet.Name == dataSetName)?.DataSetMetaData.Fields
                ?? throw new InvalidOperationException($"No published data set is named \"{dataSetName}\".");
            if (PullWriterDataSet(connection, writerGroup, dataSetWriter) is not { } dataSet)
                return;
            if (dataSet.dataFields.Length != fields.Count)
                throw new InvalidOperationException($"The data set \"{dataSetName}\" has {fields.Count} fields, but {dataSet.dataFields.Length} values were given.");
            Report($"{connection.Data.Name}/{writerGroup.Data.Name}/{dataSetWriter.Data.Name}: " +
                string.Join(", ", fields.Select((field, index) => $"{field.Name}={Format(dataSet.dataFields[index].Value)}")));
        }
        catch (Exception exception)
        {
            OnWriterError(new OperationResult(exception), connection, writerGroup, dataSetWriter);
        }
    }

    private void Report(string line)
    {
        Console.WriteLine(line);
        _traceSource.TraceInformation(line);
    }

    private static string Format(object value) => value switch
    {
        byte[] bytes => Convert.ToHexString(bytes),
        DateTime dateTime => dateTime.ToString("O", CultureInfo.InvariantCulture),
        IEnumerable sequence and not string => $"[{string.Join(", ", sequence.Cast<object>().Select(Format))}]",
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "",
    };
}

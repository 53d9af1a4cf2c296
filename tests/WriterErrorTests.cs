using System.ComponentModel.Design;
using OpcLabs.BaseLib.OperationModel;
using OpcLabs.BaseLib.Timing;
using OpcLabs.EasyOpc.UA.Sdk.PubSub.Configuration;
using UADemoPublisher.OperationModel;

namespace UADemoPublisher.Tests;

public class WriterErrorTests
{
    [Fact]
    public void FailingWriterIsReportedWhileTheOthersPublish()
    {
        var output = new StringWriter();
        Console.SetOut(output);
        var pubSubConfiguration = ProgramRun.Configure();
        // Renaming the data set makes every writer with this name fail, in each connection that
        // has one. All other writers keep their configuration.
        foreach (var writer in pubSubConfiguration.Data.Connections.SelectMany(connection => connection.WriterGroups)
            .SelectMany(group => group.DataSetWriters).Where(writer => writer.Name == "AllTypes-DynamicWriter"))
            writer.DataSetName = "Unpublished";
        var publisherEngine = new PublisherEngine(new ServiceContainer(), new SystemClock()) { PubSubConfiguration = pubSubConfiguration };
        var failures = new List<string>();
        // Failures can be raised from publishing threads, so adds to the list are locked.
        publisherEngine.OperationFailed += (_, e) => { lock (failures) failures.Add(e.ConfigurationPath.ToString()); };

        publisherEngine.StartPublishing();
        // The wait gives the writers time to publish before stopping, so the output and the
        // failure list have entries to check.
        Thread.Sleep(350);
        publisherEngine.StopPublishing();

        Assert.Contains("PublishSubscribe/DynamicLayoutConnection/DynamicLayoutGroup/AllTypes-DynamicWriter", failures);
        Assert.Contains("PublishSubscribe/FlexibleLayoutConnection/FlexibleLayoutGroup/AllTypes-DynamicWriter", failures);
        // Writers in other groups and connections keep printing their values while the renamed
        // ones fail.
        Assert.Contains("DynamicLayoutConnection/DynamicLayoutGroup/MassTestWriter: Mass_0=", output.ToString());
        Assert.Contains("FixedLayoutConnection/FixedLayoutGroup/AllTypesWriter: BoolToggle=", output.ToString());
    }

    [Fact]
    public void ConfigurationPathEndsAtTheLastSetLevel()
    {
        var group = new WriterGroup(new() { Name = "G" });

        Assert.Equal("PublishSubscribe", new PubSubOperationEventArgs(new OperationResult()).ConfigurationPath.ToString());
        // The path adds the connection name and then the group name after the fixed root.
        Assert.Equal("PublishSubscribe/C/G", new PubSubOperationEventArgs(new OperationResult())
            { PubSubConnection = new(new() { Name = "C" }), WriterGroup = group }.ConfigurationPath.ToString());
        // An unset connection above a set group still leaves its empty segment.
        Assert.Equal("PublishSubscribe//G", new PubSubOperationEventArgs(new OperationResult()) { WriterGroup = group }.ConfigurationPath.ToString());
        // A null operation result is rejected.
        Assert.Throws<ArgumentNullException>(() => new PubSubOperationEventArgs(null!));
    }
}

using System.ComponentModel.Design;
using OpcLabs.BaseLib.OperationModel;
using OpcLabs.BaseLib.Timing;
using OpcLabs.EasyOpc.UA.Sdk.PubSub.Configuration;
using UADemoPublisher.OperationModel;

namespace UADemoPublisher.Tests;

public class WriterErrorTests
{
    /// <summary>Reads the real time at the start of publishing, then an hour earlier.</summary>
    private sealed class BackwardClock : ISystemClock
    {
        private int _readings;

        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow.AddHours(Interlocked.Increment(ref _readings) == 1 ? 0 : -1);
    }

    [Fact]
    public void FailingWriterIsReportedWhileTheOthersPublish()
    {
        var output = new StringWriter();
        Console.SetOut(output);
        var publisherEngine = new PublisherEngine(new ServiceContainer(), new BackwardClock()) { PubSubConfiguration = ProgramRun.Configure() };
        var failures = new List<string>();
        publisherEngine.OperationFailed += (_, e) => { lock (failures) failures.Add(e.ConfigurationPath.ToString()); };

        publisherEngine.StartPublishing();
        Thread.Sleep(350);
        publisherEngine.StopPublishing();

        Assert.Contains("PublishSubscribe/DynamicLayoutConnection/DynamicLayoutGroup/AllTypes-DynamicWriter", failures);
        Assert.Contains("PublishSubscribe/FlexibleLayoutConnection/FlexibleLayoutGroup/AllTypes-DynamicWriter", failures);
        Assert.Contains("DynamicLayoutConnection/DynamicLayoutGroup/MassTestWriter: Mass_0=", output.ToString());
        Assert.Contains("FixedLayoutConnection/FixedLayoutGroup/AllTypesWriter: BoolToggle=", output.ToString());
    }

    [Fact]
    public void ConfigurationPathEndsAtTheLastSetLevel()
    {
        var group = new WriterGroup(new() { Name = "G" });

        Assert.Equal("PublishSubscribe", new PubSubOperationEventArgs(new OperationResult()).ConfigurationPath.ToString());
        Assert.Equal("PublishSubscribe/C/G", new PubSubOperationEventArgs(new OperationResult())
            { PubSubConnection = new(new() { Name = "C" }), WriterGroup = group }.ConfigurationPath.ToString());
        Assert.Equal("PublishSubscribe//G", new PubSubOperationEventArgs(new OperationResult()) { WriterGroup = group }.ConfigurationPath.ToString());
        Assert.Throws<ArgumentNullException>(() => new PubSubOperationEventArgs(null!));
    }
}

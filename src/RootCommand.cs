using System.Runtime.InteropServices;
using McMaster.Extensions.CommandLineUtils;
using Opc.Ua;
using OpcLabs.BaseLib.Security.KeyManagement.Configuration;
using OpcLabs.BaseLib.Timing;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Sdk.PubSub.Configuration;

namespace UADemoPublisher;

/// <summary>
/// The commands of the program: "publish", besides the common ones.
/// </summary>
internal sealed class RootCommand : CommonRootCommand
{
    public RootCommand(CommandLineApplication application, IServiceProvider serviceProvider, int errorExitCode)
        : base(application, serviceProvider, errorExitCode)
    {
        // Registers "publish" beside the common commands; its options and action are built only
        // when ConfigurePublish runs.
        Application.Command("publish", ConfigurePublish);
    }

    /// <summary>
    /// One option for each parameter of ConfigurationReader.FromParameters that a user sets, named
    /// after the parameter.
    /// </summary>
    private void ConfigurePublish(CommandLineApplication command)
    {
        command.Description = "Publishes the demo data sets on the fixed, dynamic and flexible layout connections, until a line is entered.";

        // Every option takes one value after its name. When an option is absent, ParsedValue gives
        // the default set here.
        CommandOption<T> Option<T>(string name, T defaultValue, string description)
        {
            var option = command.Option<T>($"--{name} <value>", description, CommandOptionType.SingleValue);
            option.DefaultValue = defaultValue;
            return option;
        }

        var connectionNetworkInterface = Option("connectionNetworkInterface", "", "Network interface of the connections.");
        var connectionResourceUri = Option("connectionResourceUri", "opc.udp://239.0.0.1", "Address URL of the connections.");
        var transportProfileUri = Option("transportProfileUri", "http://opcfoundation.org/UA-Profile/Transport/pubsub-udp-uadp", "Transport profile URI.");
        // With the default 30, the three connections get ids 30, 31 and 32. With the format "P{0}"
        // they become P30, P31 and P32.
        var publisherIdBase = Option<ushort>("publisherIdBase", 30, "Publisher id of the first connection; the others follow it.");
        var publisherIdFormat = Option("publisherIdFormat", "", "Format that makes the publisher ids strings, such as \"P{0}\".");
        var maximumNetworkMessageSize = Option("maximumNetworkMessageSize", 1472L, "Maximum network message size, in bytes.");
        var publishingInterval = Option("publishingInterval", 1000.0, "Publishing interval, in milliseconds.");
        var keepAliveTime = Option("keepAliveTime", 5000.0, "Keep-alive time, in milliseconds.");
        var groupVersion = Option("groupVersion", 1L, "Version of the writer groups.");
        var securityMode = Option("securityMode", MessageSecurityMode.None, "Message security mode.");
        var securityGroupId = Option("securityGroupId", "", "Security group id.");
        var securityKeyServiceUrl = Option("securityKeyServiceUrl", "", "Endpoint URL of the security key service; none when empty.");
        var brokerQueueName = Option("brokerQueueName", "", "Broker queue name.");
        var brokerRequestedDeliveryGuarantee = Option("brokerRequestedDeliveryGuarantee", BrokerTransportQualityOfService.NotSpecified, "Delivery guarantee requested from the broker.");
        var brokerMetaDataQueueName = Option("brokerMetaDataQueueName", "", "Broker queue name for the metadata.");
        var keyFrameCount = Option("keyFrameCount", 1U, "Key frame count of the writers.");

        command.OnExecute(() =>
        {
            var pubSubConfiguration = new PubSubConfiguration();
            ConfigurationReader.FromParameters(pubSubConfiguration, 0,
                connectionNetworkInterface.ParsedValue, connectionResourceUri.ParsedValue, transportProfileUri.ParsedValue,
                publisherIdBase.ParsedValue, publisherIdFormat.ParsedValue, new KeyValuePairCollection(),
                maximumNetworkMessageSize.ParsedValue, publishingInterval.ParsedValue, keepAliveTime.ParsedValue, groupVersion.ParsedValue,
                securityMode.ParsedValue, securityGroupId.ParsedValue,
                securityKeyServiceUrl.ParsedValue.Length == 0 ? null! : new EndpointDescription { EndpointUrl = securityKeyServiceUrl.ParsedValue },
                [],
                brokerQueueName.ParsedValue, brokerRequestedDeliveryGuarantee.ParsedValue, brokerMetaDataQueueName.ParsedValue,
                new ManagedSecurityGroupParameters(), keyFrameCount.ParsedValue, new KeyValuePairCollection());

            var publisherEngine = new PublisherEngine(ServiceProvider, new SystemClock()) { PubSubConfiguration = pubSubConfiguration };
            // A failure is only printed and does not stop the run.
            publisherEngine.OperationFailed += (_, e) => Console.WriteLine($"{e.ConfigurationPath}: {e.ErrorMessage}");
            publisherEngine.StartPublishing();

            // Publish until a line is read (the end of input doesn't stop it), or until Ctrl+C or SIGTERM.
            using var stop = new ManualResetEventSlim();
            // Setting Cancel keeps the runtime from ending the process at once, so the wait
            // returns and StopPublishing still runs.
            Action<PosixSignalContext> stopOnSignal = context => { context.Cancel = true; stop.Set(); };
            // The registrations are disposed when this action returns, which restores the default
            // signal handling afterwards.
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, stopOnSignal);
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, stopOnSignal);
            // ReadLine blocks, so LongRunning keeps it off the shared pool threads. The task is
            // never awaited, and after a signal it may still be waiting for input.
            Task.Factory.StartNew(() =>
            {
                if (Console.In.ReadLine() is not null)
                    stop.Set();
            }, TaskCreationOptions.LongRunning);
            stop.Wait();

            // This is reached on each of the three ways out of the wait: a line, SIGINT or
            // SIGTERM.
            publisherEngine.StopPublishing();
        });
    }
}

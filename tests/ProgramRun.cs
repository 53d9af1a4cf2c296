using System.ComponentModel.Design;
using Opc.Ua;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Diagnostics.Managed;
using OpcLabs.BaseLib.Security.KeyManagement.Configuration;
using OpcLabs.CommandLine;
using OpcLabs.EasyOpc.UA.Sdk.PubSub.Configuration;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UADemoPublisher.Tests;

/// <summary>
/// Runs the program as Program.Main sets it up after its licence check, which no key here passes.
/// </summary>
internal static class ProgramRun
{
    public static (int ExitCode, string Output) Run(TextReader input, params string[] args)
    {
        // Output and error share one writer, so the returned text keeps them interleaved. Console
        // redirection is process-wide, which is why the assembly disables test parallelization.
        var output = new StringWriter();
        Console.SetIn(input);
        Console.SetOut(output);
        Console.SetError(output);
        // The recording control is registered only when this listener exists; otherwise the
        // container is passed on empty.
        var traceRecordingControl = TraceSourceManager.Instance.ProtectedGetTraceSource("$ImplicitListeners")
            .Listeners["$List"] as ITraceRecordingControl;
        var serviceContainer = new ServiceContainer();
        if (traceRecordingControl is not null)
            serviceContainer.AddService(typeof(ITraceRecordingControl), traceRecordingControl);
        var commandLineApplication = CommandLineApplicationUtilities.CreateCommon("UADemoPublisher");
        var rootCommand = new RootCommand(commandLineApplication, serviceContainer, 5);

        var exitCode = commandLineApplication.Main(rootCommand, args);
        return (exitCode, output.ToString());
    }

    /// <summary>The configuration that "publish" builds with its defaults, but for the values given.</summary>
    public static PubSubConfiguration Configure(string transportProfileUri = "http://opcfoundation.org/UA-Profile/Transport/pubsub-udp-uadp",
        string publisherIdFormat = "", MessageSecurityMode securityMode = MessageSecurityMode.None)
    {
        var pubSubConfiguration = new PubSubConfiguration();
        ConfigurationReader.FromParameters(pubSubConfiguration, 0, "", "opc.udp://239.0.0.1", transportProfileUri,
            30, publisherIdFormat, new KeyValuePairCollection(), 1472, 100, 5000, 1, securityMode, "", null!, [],
            "queue", BrokerTransportQualityOfService.AtLeastOnce, "metadata", new ManagedSecurityGroupParameters(), 1,
            new KeyValuePairCollection());
        return pubSubConfiguration;
    }
}

/// <summary>Standard input that takes a while to type each line.</summary>
internal sealed class SlowReader(string text, int millisecondsPerLine) : StringReader(text)
{
    public override string? ReadLine()
    {
        // The delay comes before every read, including the last one that returns null at the end
        // of the text.
        Thread.Sleep(millisecondsPerLine);
        return base.ReadLine();
    }
}

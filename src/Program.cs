using OpcLabs.BaseLib.ComponentModel;
using OpcLabs.BaseLib.Console;
using OpcLabs.BaseLib.Deployment.Application;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Diagnostics.Managed;
using OpcLabs.BaseLib.Extensions.Internal;
using OpcLabs.BaseLib.OperationModel;
using OpcLabs.BaseLib.Timing;
using OpcLabs.CommandLine;
using OpcLabs.EasyOpc.UA.PubSub.Engine;
using OpcLabs.EasyOpc.UA.Sdk.PubSub.Configuration;
using OpcLabs.EasyOpc.UA.PubSub;
using System;
using UADemoPublisher.OperationModel;
using Opc.Ua;

namespace UADemoPublisher;

#region Program
#pragma warning disable CA1515 // Consider making public types internal. See https://github.com/dotnet/roslyn/issues/36285
#pragma warning disable CA1515 // Because not working for single-assembly applications/demonstrations...

/// <summary>
/// Class Program.
/// </summary>
class Program
{
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    /// <param name="args">The command-line arguments.</param>
    /// <returns>int.</returns>
    /// <seealso href="https://github.com/natemcmaster/CommandLineUtils/blob/main/docs/README.md">CommandLineUtils.</seealso>
    private static int Main(string[] args)
    {
        #region Diagnostics
        Always.RequiresNotNull(args);
        #endregion

        // Register license key and check its existence
        LicensingManagement.Instance.RegisterManagedResourceWithExistenceCheck(
            "QuickOPC", "Multipurpose", System.Reflection.Assembly.GetExecutingAssembly(), "*.Key-*.*");

        // Handle activation from ClickOnce
        if (ApplicationDeploymentUtilities.PortableIsNetworkDeployed)
        {
            // If we are a ClickOnce deployment, we must be an interactive use - the service is never deployed this way.
            args = AppDomain.CurrentDomain.GetSetupCommandArguments(commandVerb: "--interactive");
        }
        else if (args.Length == 0)
        {
            // If there are zero command line arguments, pretend that "publish" was intended. 
            args = ["publish"];
        }

        // We want to write messages in Unicode
        // ReSharper disable once ExceptionNotDocumented
        ConsoleUtilities.SafeSetOutputEncoding(System.Text.Encoding.UTF8);

        // Obtain trace recording provider
        var traceRecordingControl = TraceSourceManager.Instance.ProtectedGetTraceSource("$ImplicitListeners")
            .Listeners["$List"] as ITraceRecordingControl;

        // ... and prepare a service container to hold services shared among commands:
        var serviceContainer = new System.ComponentModel.Design.ServiceContainer();
        // Set (shared) service to handle control of trace recording
        if (traceRecordingControl is not null)
            serviceContainer.AddService(typeof(ITraceRecordingControl), traceRecordingControl);

        // Build common command-line application that provides standard "version" and "--recordOperation".
        var commandLineApplication = CommandLineApplicationUtilities.CreateCommon("UADemoPublisher");

        // Build command-line application, with recognized commands
        var rootCommand = new RootCommand(commandLineApplication, serviceContainer, 5);

        // Execute the command-line application
        return commandLineApplication.Main(rootCommand, args);
    }
}
#endregion

internal sealed class PublisherEngine : UAEasyPubSubEngine
{
    private readonly ISystemClock _dataSetSystemClock;
    private Guid _guid;
    /// <summary>
    /// The same 20-byte buffer is refilled in place and handed to each data value, so values
    /// already built share its contents.
    /// </summary>
    private readonly byte[] _byteString = new byte[20];
    /// <summary>
    /// -1 cannot equal any second counted from the start, so the first pull always draws a fresh
    /// byte string and GUID.
    /// </summary>
    private long _lastRelativeSecond = -1;
    private DateTimeOffset _startTimeOffset;
    private readonly Random _random = new();
    private readonly object _synchronize = new();

    /// <summary>
    /// The clock is injected so that elapsed time, and every published value, can be driven by a
    /// controlled time source.
    /// </summary>
    public PublisherEngine(IServiceProvider serviceProvider, ISystemClock dataSetSystemClock)
        : base(serviceProvider, false, false, true, false)
    {
        _dataSetSystemClock = dataSetSystemClock;
    }

    private static DataValue[] GetAllTypesDataFields(
        DateTime timeNow, long relativeTick, long relativeSecond, StatusCode statusCode, DateTime sourceTimestamp, DateTime serverTimestamp)
    {
        return new DataValue[]
        {
            new(relativeSecond % 2 < 1, statusCode, sourceTimestamp, serverTimestamp),
            new((byte)(relativeSecond & 0xFF), statusCode, sourceTimestamp, serverTimestamp),
            new((short)(relativeSecond & 0x7FFF), statusCode, sourceTimestamp, serverTimestamp),
            new((int)(relativeSecond & 0x7FFF_FFFF), statusCode, sourceTimestamp, serverTimestamp),

            new((sbyte)(relativeSecond & 0x7F), statusCode, sourceTimestamp, serverTimestamp),
            new((ushort)(relativeSecond & 0xFFFF), statusCode, sourceTimestamp, serverTimestamp),
            new((uint)(relativeSecond & 0xFFFF_FFFF), statusCode, sourceTimestamp, serverTimestamp),

            new((float)relativeSecond, statusCode, sourceTimestamp, serverTimestamp),
            new((double)relativeSecond, statusCode, sourceTimestamp, serverTimestamp),
        };
    }

    private static DataValue[] GetMassTestDataFields(
        DateTime timeNow, long relativeTick, long relativeSecond, StatusCode statusCode, DateTime sourceTimestamp, DateTime serverTimestamp)
    {
        const int count = 100;
        var result = new DataValue[count];
        for (var index = 0; index < count; index++)
            result[index] = new DataValue((uint)(index * 100 + (int)(relativeSecond % 100)), statusCode, sourceTimestamp, serverTimestamp);
        return result;
    }

    private static DataValue[] GetSimpleDataFields(
        DateTime timeNow, long relativeTick, long relativeSecond, StatusCode statusCode, DateTime sourceTimestamp, DateTime serverTimestamp)
    {
        return new DataValue[]
        {
            new(relativeSecond % 6 < 3, statusCode, sourceTimestamp, serverTimestamp),
            new((int)(relativeSecond % 10000), statusCode, sourceTimestamp, serverTimestamp),
            new((int)(relativeTick / 100 % 10000), statusCode, sourceTimestamp, serverTimestamp),

            new(timeNow, statusCode, sourceTimestamp, serverTimestamp),
        };
    }

    public void StartPublishing()
    {
        // The start time must be taken before connecting, because pulls measure elapsed time from
        // it.
        _startTimeOffset = _dataSetSystemClock.UtcNow;
        ExternalConnect();
    }

    public void StopPublishing()
    {
        ExternalDisconnect();
    }

    public event PubSubOperationEventHandler? OperationFailed;

    /// <summary>
    /// The base handler runs before the event is raised, so the outer application sees the error
    /// first.
    /// </summary>
    protected override void OnWriterError(OperationResult operationResult,
        PubSubConnection pubSubConnection, WriterGroup writerGroup, DataSetWriter dataSetWriter)
    {
        // Forward the operation to outer PubSubApplication.
        base.OnWriterError(operationResult, pubSubConnection, writerGroup, dataSetWriter);

        // Create event object
        var args = new PubSubOperationEventArgs(operationResult) { DataSetWriter = dataSetWriter, PubSubConnection = pubSubConnection, WriterGroup = writerGroup };

        // Fire the event
        OnOperationFailed(args);
    }

    /// <summary>
    /// The sequence number is always 0 and the valid flag always false for every data set served
    /// here.
    /// </summary>
    protected override (DateTime timestamp, ushort dataSetMessageSequenceNumber, StatusCode statusCode, DataValue[] dataFields, bool valid)? PullWriterDataSet(PubSubConnection pubSubConnection, WriterGroup writerGroup, DataSetWriter dataSetWriter)
    {
        // The lock covers the random generator, the byte buffer, the GUID and the last-second
        // marker, all shared between pulls of every writer.
        lock (_synchronize)
        {
            var now = _dataSetSystemClock.UtcNow;
            var relativeElapsed = now - _startTimeOffset;
            var relativeTick = relativeElapsed.Ticks;
            // Whole seconds since StartPublishing, truncated; with 2.7 s elapsed, relativeTick is
            // 27,000,000 and relativeSecond is 2. It is negative if the clock reads earlier than
            // the start.
            var relativeSecond = relativeTick / TimeSpan.TicksPerSecond;
            // The byte string and GUID change at most once per elapsed second, so every pull
            // within the same second sends the same values.
            if (relativeSecond != _lastRelativeSecond)
            {
                _random.NextBytes(_byteString);
                _guid = Guid.NewGuid();
            }
            _lastRelativeSecond = relativeSecond;

            var statusCode = StatusCode.Good;
            var timeNow = now.UtcDateTime;
            var sourceTimestamp = timeNow;
            var serverTimestamp = timeNow;
            // Only "Simple" and "Simple-Promoted" are gated: with a KeyFrameCount of zero they are
            // sent on about a quarter of pulls, and a null return means no data set this time.
            // Unknown data set names always give null.
            return dataSetWriter.Data.DataSetName switch
            {
                "Simple" or "Simple-Promoted" when dataSetWriter.Data.KeyFrameCount != 0 || _random.NextDouble() < 0.25 =>
                    (timeNow, 0, statusCode, GetSimpleDataFields(timeNow, relativeTick, relativeSecond, statusCode, sourceTimestamp, serverTimestamp), false),
                "AllTypes" =>
                    (timeNow, 0, statusCode, GetAllTypesDataFields(timeNow, relativeTick, relativeSecond, statusCode, sourceTimestamp, serverTimestamp), false),
                "MassTest" =>
                    (timeNow, 0, statusCode, GetMassTestDataFields(timeNow, relativeTick, relativeSecond, statusCode, sourceTimestamp, serverTimestamp), false),
                "AllTypes-Dynamic" =>
                    (timeNow, 0, statusCode, GetAllTypesDynamicDataFields(timeNow, relativeTick, relativeSecond, statusCode, sourceTimestamp, serverTimestamp), false),
                _ => null
            };
        }
    }

    /// <summary>
    /// Unlike the fixed AllTypes set, this one adds 64-bit integers, a string, a byte string, a
    /// GUID, a date-time and an array, and reads instance state, so it is not static.
    /// </summary>
    private DataValue[] GetAllTypesDynamicDataFields(
        DateTime timeNow, long relativeTick, long relativeSecond, StatusCode statusCode, DateTime sourceTimestamp, DateTime serverTimestamp)
    {
        return new DataValue[]
        {
            new(relativeSecond % 2 < 1, statusCode, sourceTimestamp, serverTimestamp),
            new((byte)(relativeSecond & 0xFF), statusCode, sourceTimestamp, serverTimestamp),
            new((short)(relativeSecond & 0x7FFF), statusCode, sourceTimestamp, serverTimestamp),
            new((int)(relativeSecond & 0x7FFF_FFFF), statusCode, sourceTimestamp, serverTimestamp),
            new(relativeSecond & long.MaxValue, statusCode, sourceTimestamp, serverTimestamp),

            new((sbyte)(relativeSecond & 0x7F), statusCode, sourceTimestamp, serverTimestamp),
            new((ushort)(relativeSecond & 0xFFFF), statusCode, sourceTimestamp, serverTimestamp),
            new((uint)(relativeSecond & 0xFFFF_FFFF), statusCode, sourceTimestamp, serverTimestamp),
            new((ulong)relativeSecond, statusCode, sourceTimestamp, serverTimestamp),

            new((float)relativeSecond, statusCode, sourceTimestamp, serverTimestamp),
            new((double)relativeSecond, statusCode, sourceTimestamp, serverTimestamp),

            new(new[] { "Alfa", "Bravo", "Charlie", "Delta", "Echo", "Foxtrot", "Golf", "Hotel", "India", "Juliett",
                "Kilo", "Lima", "Mike", "November", "Oscar", "Papa", "Quebec", "Romeo", "Sierra", "Tango", "Uniform", "Victor", "Whiskey", "X-ray", "Yankee", "Zulu"
                }[(relativeSecond % 26 + 26) % 26], statusCode, sourceTimestamp, serverTimestamp),
            new(_byteString, statusCode, sourceTimestamp, serverTimestamp),
            new(_guid, statusCode, sourceTimestamp, serverTimestamp),

            new(timeNow, statusCode, sourceTimestamp, serverTimestamp),

            new(new uint[] { (uint)(relativeSecond & 0xFFFF_FFFF),
                (uint)((relativeSecond + 1) & 0xFFFF_FFFF),
                (uint)((relativeSecond + 2) & 0xFFFF_FFFF),
                (uint)((relativeSecond + 3) & 0xFFFF_FFFF),
                (uint)((relativeSecond + 4) & 0xFFFF_FFFF),
                (uint)((relativeSecond + 5) & 0xFFFF_FFFF),
                (uint)((relativeSecond + 6) & 0xFFFF_FFFF),
                (uint)((relativeSecond + 7) & 0xFFFF_FFFF),
                (uint)((relativeSecond + 8) & 0xFFFF_FFFF),
                (uint)((relativeSecond + 9) & 0xFFFF_FFFF),
            }, statusCode, sourceTimestamp, serverTimestamp),
        };
    }

    private void OnOperationFailed(PubSubOperationEventArgs pubSubOperationEventArgs)
    {
        // The event is null when nothing is subscribed; the null-conditional call then does
        // nothing.
        OperationFailed?.Invoke(this, pubSubOperationEventArgs);
    }
}

internal class UAPublisher
{
    public UAPublisherSubscriberAdaptableParameters AdaptableParameters { get; } = new();
}


#pragma warning restore CA1515 // Consider making public types internal
#pragma warning restore CA1515

// Stand-ins for the vendor's base library (namespaces OpcLabs.BaseLib.*), which may not be used here.
// Only the members that the program's files and the other stand-ins call are written.

using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.OperationModel;

namespace OpcLabs.BaseLib.ComponentModel
{
    public sealed class LicensingManagement
    {
        public static LicensingManagement Instance { get; } = new();

        /// <summary>
        /// The licence check: the assembly must hold a manifest resource whose name matches the
        /// wildcard pattern, else this throws. No key ships with this program.
        /// </summary>
        public void RegisterManagedResourceWithExistenceCheck(string componentName, string licenseType, Assembly assembly, string resourceNamePattern)
        {
            var regex = new Regex("^" + Regex.Escape(resourceNamePattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
            if (!assembly.GetManifestResourceNames().Any(regex.IsMatch))
                throw new InvalidOperationException(
                    $"No license key: assembly \"{assembly.GetName().Name}\" holds no resource matching \"{resourceNamePattern}\" (component \"{componentName}\", license type \"{licenseType}\").");
        }
    }
}

namespace OpcLabs.BaseLib.Console
{
    public static class ConsoleUtilities
    {
        /// <summary>Sets the console's output encoding, where there is a console to set it on.</summary>
        public static void SafeSetOutputEncoding(Encoding encoding)
        {
            try
            {
                System.Console.OutputEncoding = encoding;
            }
            catch (IOException)
            {
            }
        }
    }
}

namespace OpcLabs.BaseLib.Deployment.Application
{
    public static class ApplicationDeploymentUtilities
    {
        /// <summary>ClickOnce marks a .NET program it starts with this environment variable.</summary>
        public static bool PortableIsNetworkDeployed =>
            bool.TryParse(Environment.GetEnvironmentVariable("ClickOnce_IsNetworkDeployed"), out var deployed) && deployed;
    }
}

namespace OpcLabs.BaseLib.Extensions.Internal
{
    public static class AppDomainExtension
    {
        /// <summary>The verb, then the arguments that the deployment started the program with.</summary>
        public static string[] GetSetupCommandArguments(this AppDomain appDomain, string commandVerb) =>
            [commandVerb, .. Environment.GetCommandLineArgs().Skip(1)];
    }
}

namespace OpcLabs.BaseLib.Diagnostics
{
    public static class Always
    {
        public static void RequiresNotNull<T>(T? value, [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(value))] string? name = null)
            where T : class => ArgumentNullException.ThrowIfNull(value, name);
    }

    public static class ObjectExtension
    {
        public static T PassThroughNonNull<T>(this T? value, string name) where T : class =>
            value ?? throw new ArgumentNullException(name);
    }

    /// <summary>Turns on the recording of traced lines, and hands over what was recorded.</summary>
    public interface ITraceRecordingControl
    {
        void StartRecording();

        IReadOnlyList<string> StopRecording();
    }

    /// <summary>The "$List" listener: keeps each line traced while recording is on.</summary>
    internal sealed class ListTraceListener : TraceListener, ITraceRecordingControl
    {
        private readonly List<string> _lines = new();
        private readonly StringBuilder _pending = new();
        private bool _recording;

        public void StartRecording()
        {
            lock (_lines)
            {
                _lines.Clear();
                _recording = true;
            }
        }

        public IReadOnlyList<string> StopRecording()
        {
            lock (_lines)
            {
                _recording = false;
                return _lines.ToArray();
            }
        }

        public override void Write(string? message)
        {
            lock (_lines)
                _pending.Append(message);
        }

        public override void WriteLine(string? message)
        {
            lock (_lines)
            {
                if (_recording)
                    _lines.Add(_pending + message);
                _pending.Clear();
            }
        }
    }
}

namespace OpcLabs.BaseLib.Diagnostics.Managed
{
    public sealed class TraceSourceManager
    {
        private const string ImplicitListenersName = "$ImplicitListeners";

        private readonly ConcurrentDictionary<string, TraceSource> _traceSources = new();

        public static TraceSourceManager Instance { get; } = new();

        /// <summary>One trace source per name; each gets the listeners of "$ImplicitListeners".</summary>
        public TraceSource ProtectedGetTraceSource(string name) => _traceSources.GetOrAdd(name, CreateTraceSource);

        private TraceSource CreateTraceSource(string name)
        {
            var traceSource = new TraceSource(name, SourceLevels.All);
            if (name == ImplicitListenersName)
            {
                traceSource.Listeners.Clear();
                traceSource.Listeners.Add(new ListTraceListener { Name = "$List" });
            }
            else
                traceSource.Listeners.AddRange(ProtectedGetTraceSource(ImplicitListenersName).Listeners);
            return traceSource;
        }
    }
}

namespace OpcLabs.BaseLib.OperationModel
{
    /// <summary>Success, or the exception that the operation failed with.</summary>
    public sealed class OperationResult(Exception? exception = null)
    {
        public Exception? Exception { get; } = exception;
    }

    public class OperationEventArgs(OperationResult operationResult) : EventArgs
    {
        public OperationResult OperationResult { get; } = operationResult;

        public string ErrorMessage => OperationResult.Exception?.Message ?? "";
    }
}

namespace OpcLabs.BaseLib.Navigation
{
    public sealed class BrowsePath(IEnumerable<string?> elements)
    {
        private readonly string?[] _elements = elements.ToArray();

        public override string ToString() => string.Join('/', _elements);
    }
}

namespace OpcLabs.BaseLib.Collections.Generic.Extensions
{
    public static class EnumerableExtension
    {
        public static void ForAll<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
                action(item);
        }

        /// <summary>The index of the last element that matches, or -1 when none does.</summary>
        public static int LastIndexOf<T>(this IEnumerable<T> source, Func<T, bool> predicate) =>
            source.Select((item, index) => predicate(item) ? index : -1).DefaultIfEmpty(-1).Max();
    }
}

namespace OpcLabs.BaseLib.Timing
{
    public interface ISystemClock
    {
        DateTimeOffset UtcNow { get; }
    }

    /// <summary>The real clock.</summary>
    public sealed class SystemClock : ISystemClock
    {
        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    }
}

namespace OpcLabs.BaseLib.Security.KeyManagement.Configuration
{
    public class ManagedSecurityGroupParameters;
}

// Stand-in for the vendor's command-line layer (namespaces OpcLabs.CommandLine.*), which may not be used
// here; it is built on McMaster.Extensions.CommandLineUtils, as the program is.

using System.Reflection;
using System.Text.RegularExpressions;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine.Commands;

namespace OpcLabs.CommandLine
{
    public static class CommandLineApplicationUtilities
    {
        private const string RecordOperationName = "recordOperation";

        /// <summary>An application with help, the command "version" and the option "--recordOperation".</summary>
        public static CommandLineApplication CreateCommon(string name)
        {
            var application = new CommandLineApplication { Name = name };
            application.HelpOption(inherited: true);
            application.Option($"--{RecordOperationName} <file>", "Records what is traced during the command into the file.",
                CommandOptionType.SingleValue, inherited: true);
            application.Command("version", command =>
            {
                command.Description = "Prints the name and version of the program.";
                command.OnExecute(() => Console.WriteLine($"{name} {Assembly.GetEntryAssembly()?.GetName().Version}"));
            });
            return application;
        }

        /// <summary>
        /// Runs the command line, and returns its exit code: the root command's error exit code when
        /// the command line can't be parsed or the command fails.
        /// </summary>
        public static int Main(this CommandLineApplication application, CommonRootCommand rootCommand, string[] args)
        {
            var recordOperation = application.GetOptions().Single(option => option.LongName == RecordOperationName);
            string? recordFile = null;
            ITraceRecordingControl? traceRecordingControl = null;
            application.OnParsingComplete(_ =>
            {
                recordFile = recordOperation.Value();
                if (recordFile is null)
                    return;
                traceRecordingControl = rootCommand.ServiceProvider.GetService(typeof(ITraceRecordingControl)) as ITraceRecordingControl;
                traceRecordingControl?.StartRecording();
            });
            try
            {
                return application.Execute(args);
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception.Message);
                return rootCommand.ErrorExitCode;
            }
            finally
            {
                if (traceRecordingControl is not null)
                    File.WriteAllLines(recordFile!, traceRecordingControl.StopRecording());
            }
        }
    }
}

namespace OpcLabs.CommandLine.Commands
{
    /// <summary>The root of the commands: adds "--interactive", which runs command lines read from standard input.</summary>
    public class CommonRootCommand
    {
        public CommonRootCommand(CommandLineApplication application, IServiceProvider serviceProvider, int errorExitCode)
        {
            Application = application;
            ServiceProvider = serviceProvider;
            ErrorExitCode = errorExitCode;
            var interactive = application.Option("--interactive", "Runs each command line read from standard input, until \"exit\".",
                CommandOptionType.NoValue);
            application.OnExecute(() =>
            {
                if (!interactive.HasValue())
                {
                    application.ShowHelp();
                    return 0;
                }
                while (Console.In.ReadLine() is { } line && line.Trim() != "exit")
                {
                    var lineArgs = Regex.Matches(line, @"""([^""]*)""|\S+").Select(match => match.Groups[1].Success ? match.Groups[1].Value : match.Value);
                    application.Main(this, lineArgs.ToArray());
                }
                return 0;
            });
        }

        public CommandLineApplication Application { get; }

        public IServiceProvider ServiceProvider { get; }

        public int ErrorExitCode { get; }
    }
}

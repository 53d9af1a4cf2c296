namespace UADemoPublisher.Tests;

public class CommandLineTests
{
    [Fact]
    public void PublishPrintsTheDataSetsOfEachConnection()
    {
        var (exitCode, output) = ProgramRun.Run(new SlowReader("\n", 700), "publish", "--publishingInterval", "100");

        Assert.Equal(0, exitCode);
        Assert.Contains("FixedLayoutConnection/FixedLayoutGroup/AllTypesWriter: BoolToggle=True, Byte=0, Int16=0, Int32=0,", output);
        Assert.Contains("DynamicLayoutConnection/DynamicLayoutGroup/AllTypes-DynamicWriter: BoolToggle=True,", output);
        Assert.Contains("FlexibleLayoutConnection/FlexibleLayoutGroup/SimpleWriter: BoolToggle=True, Int32=0,", output);
    }

    [Fact]
    public void VersionPrintsTheName()
    {
        var (exitCode, output) = ProgramRun.Run(new StringReader(""), "version");

        Assert.Equal(0, exitCode);
        Assert.StartsWith("UADemoPublisher ", output);
    }

    [Fact]
    public void RecordOperationWritesTheEngineTrace()
    {
        var file = Path.GetTempFileName();

        ProgramRun.Run(new SlowReader("\n", 500), "publish", "--publishingInterval", "100", "--recordOperation", file);

        var record = File.ReadAllText(file);
        File.Delete(file);
        Assert.Contains("Connected FixedLayoutConnection", record);
        Assert.Contains("DynamicLayoutConnection/DynamicLayoutGroup/MassTestWriter: Mass_0=0,", record);
        Assert.Contains("Disconnected.", record);
    }

    [Fact]
    public void InteractiveRunsEachTypedCommand()
    {
        // The empty line ends the publish command. The "version" after "exit" must never run.
        var input = new SlowReader("version\npublish --publisherIdFormat P{0}\n\nexit\nversion\n", 200);

        var (exitCode, output) = ProgramRun.Run(input, "--interactive");

        Assert.Equal(0, exitCode);
        // Exactly one version line shows that input after "exit" is not executed.
        Assert.Single(output.Split('\n'), line => line.StartsWith("UADemoPublisher "));
        Assert.Contains("Connected FlexibleLayoutConnection: publisher id P32 (String)", output);
    }

    [Theory]
    [InlineData("unknown")]
    [InlineData("publish", "--publishingInterval", "abc")]
    public void RefusedCommandLineGivesTheErrorExitCode(params string[] args)
    {
        var (exitCode, output) = ProgramRun.Run(new StringReader(""), args);

        // Both an unknown command and an option value that is not a number give exit code 5.
        Assert.Equal(5, exitCode);
        Assert.NotEmpty(output);
    }
}

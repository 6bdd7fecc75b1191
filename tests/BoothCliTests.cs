/*
 * Drives the command-line launcher end to end. Each test installs a fresh copy of the build with
 * Install, may plant registry values with Seed, runs the program through Run, then reads the
 * resulting values.xml files back with Values. Install, Seed and Values all work under root, which
 * Run also passes as HOME and as the base of MONO_REGISTRY_PATH, so a test sees exactly what the
 * program wrote. The tests cover adding and removing the install folder in the user and machine
 * Path, the refused cases, argument passing to the script, and starting the app.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using Xunit;

// Each test copies the built output folder into a temporary folder of its own and starts
// BoothCli.exe there under mono, as a user does, with HOME and MONO_REGISTRY_PATH in that folder
// so the user and machine registry hives are the test's own.
public class BoothCliTests : IDisposable
{
    /// <summary>
    /// Four levels up from the test's base directory, then into the project's Debug net48 output;
    /// that build must exist before any test runs.
    /// </summary>
    private static readonly string Built = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48"));
    // Mono keeps each registry key as a lower-cased folder holding values.xml.
    private const string UserEnvironment = ".mono/registry/CurrentUser/environment";
    /// <summary>
    /// Relative to root, because Run sets MONO_REGISTRY_PATH to root/machine.
    /// </summary>
    private const string MachineEnvironment = "machine/LocalMachine/system/currentcontrolset/control/session manager/environment";
    /// <summary>
    /// Records which folder the program added and whether it created Path; unregister consults it
    /// before removing anything.
    /// </summary>
    private const string Ownership = ".mono/registry/CurrentUser/software/fennorio/karaoke booth";

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, which Dispose
    /// deletes with all its contents.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("booth").FullName;

    public void Dispose()
    {
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Copies every file under Built into root/name, keeping subfolders. File.Copy does not
    /// overwrite, so installing the same name twice in one test throws.
    /// </summary>
    private string Install(string name = "app")
    {
        string directory = Path.Combine(root, name);
        foreach (string file in Directory.GetFiles(Built, "*", SearchOption.AllDirectories)) {
            string target = Path.Combine(directory, Path.GetRelativePath(Built, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        return directory;
    }

    private (int Code, string Output, string Error) Run(string directory, params string[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(directory, "BoothCli.exe"));
        foreach (string argument in args) start.ArgumentList.Add(argument);
        // Points the user hive into root, so the real home folder is never touched.
        start.Environment["HOME"] = root;
        start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(root, "machine");
        // Set as a Node shell may leave it; the settings screens must start without it.
        start.Environment["ELECTRON_RUN_AS_NODE"] = "1";
        using (Process process = Process.Start(start)) {
            // Stderr is read asynchronously while stdout is drained, so a child filling either
            // pipe cannot block the other read.
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output, error.Result);
        }
    }

    private Dictionary<string, (string Type, string Text)> Values(string key)
    {
        string file = Path.Combine(root, key, "values.xml");
        // A key that was never written yields an empty dictionary instead of an exception, which
        // lets tests assert emptiness.
        if (!File.Exists(file)) return new Dictionary<string, (string, string)>();
        // Maps each value's name attribute to its type and text; a repeated name would make
        // ToDictionary throw.
        return XDocument.Load(file).Root.Elements("value").ToDictionary(value => (string)value.Attribute("name"), value => ((string)value.Attribute("type"), value.Value));
    }

    private void Seed(string key, string name, string type, string text)
    {
        Directory.CreateDirectory(Path.Combine(root, key));
        XElement value = new XElement("value", new XAttribute("name", name), new XAttribute("type", type), text);
        // Replaces the whole values.xml, so any earlier values under that key are gone.
        File.WriteAllText(Path.Combine(root, key, "values.xml"), new XElement("values", value).ToString());
    }

    [Fact]
    public void RegisterCreatesPathOnceAndUnregisterDeletesIt()
    {
        string directory = Install();
        var first = Run(directory, "--register-windows-path");
        Assert.Equal(0, first.Code);
        // The first register must report the change on stderr. The second run below must print
        // nothing, because Path already holds the folder.
        Assert.Contains("message 0x1a, Environment", first.Error);
        Assert.Equal(("expand", directory), Values(UserEnvironment)["Path"]);
        Assert.Equal(("string", directory), Values(Ownership)["InstalledCliPath"]);
        // 1 records that the program created Path rather than appending to an existing one.
        Assert.Equal(("int", "1"), Values(Ownership)["InstalledCliCreatedPath"]);

        var second = Run(directory, "--register-windows-path");
        Assert.Equal((0, ""), (second.Code, second.Error));
        Assert.Equal(("expand", directory), Values(UserEnvironment)["Path"]);

        Assert.Equal(0, Run(directory, "--unregister-windows-path").Code);
        // Since the program created Path, unregister deletes the value instead of leaving it
        // empty.
        Assert.False(Values(UserEnvironment).ContainsKey("Path"));
    }

    [Fact]
    public void ExistingPathKeepsItsKindAndOnlyTheLastExactEntryIsTakenOff()
    {
        string directory = Install();
        Seed(UserEnvironment, "Path", "string", "/usr/bin");
        Assert.Equal(0, Run(directory, "--register-windows-path").Code);
        // The seeded string type is kept, and the folder is appended after a semicolon.
        Assert.Equal(("string", "/usr/bin;" + directory), Values(UserEnvironment)["Path"]);

        // The user has since put an equal entry in front; the one appended at install goes.
        Seed(UserEnvironment, "Path", "string", directory + ";/usr/bin;" + directory);
        Assert.Equal(0, Run(directory, "--unregister-windows-path").Code);
        // Traced: directory;/usr/bin;directory loses only its last exact entry, leaving
        // directory;/usr/bin.
        Assert.Equal(("string", directory + ";/usr/bin"), Values(UserEnvironment)["Path"]);
    }

    [Fact]
    public void UnregisterChangesNothingWhenAnotherFolderOwnsTheEntry()
    {
        string directory = Install();
        Seed(UserEnvironment, "Path", "expand", directory);
        Seed(Ownership, "InstalledCliPath", "string", "/elsewhere");
        var result = Run(directory, "--unregister-windows-path");
        // The recorded owner /elsewhere differs from directory, so the run succeeds silently and
        // Path stays as seeded.
        Assert.Equal((0, ""), (result.Code, result.Error));
        Assert.Equal(("expand", directory), Values(UserEnvironment)["Path"]);
    }

    [Fact]
    public void PathOfAnotherKindIsRefused()
    {
        Seed(UserEnvironment, "Path", "int", "5");
        var result = Run(Install(), "--register-windows-path");
        // An int Path is neither string nor expand, so the run exits with 5 and leaves the value
        // as seeded.
        Assert.Equal((5, "Karaoke Booth CLI: Unsupported PATH format."), (result.Code, result.Error.Trim()));
        Assert.Equal(("int", "5"), Values(UserEnvironment)["Path"]);
    }

    [Fact]
    public void MachineFormsWriteTheMachineHiveOnly()
    {
        string directory = Install();
        Assert.Equal(0, Run(directory, "--register-windows-path-machine").Code);
        Assert.Equal(("expand", directory), Values(MachineEnvironment)["Path"]);
        // Only the machine hive is written; the user environment key is never created.
        Assert.Empty(Values(UserEnvironment));

        Assert.Equal(0, Run(directory, "--unregister-windows-path-machine").Code);
        Assert.False(Values(MachineEnvironment).ContainsKey("Path"));
    }

    [Fact]
    public void DirectoryWithSemicolonIsNotAddedToPath()
    {
        // A semicolon is the Path separator, so this folder would read as two entries.
        string directory = Install("a;b");
        var result = Run(directory, "--register-windows-path");
        Assert.Equal(5, result.Code);
        Assert.Equal("Karaoke Booth CLI: This installation directory cannot be added to PATH.", result.Error.Trim());
        Assert.Empty(Values(UserEnvironment));
    }

    [Fact]
    public void OtherArgumentsReachTheScriptIntactAndItsExitStatusComesBack()
    {
        string directory = Install();
        var result = Run(directory, "--version", "a b", "a\"b", "c\\");
        // Each argument comes back on its own line unchanged, including the space, the embedded
        // quote and the trailing backslash.
        Assert.Equal((0, "--version\na b\na\"b\nc\\\n"), (result.Code, result.Output));

        File.Delete(Path.Combine(directory, "resources/control/cli.cjs"));
        // Without the script, the run exits with 1 instead of 0.
        Assert.Equal(1, Run(directory, "--version").Code);
    }

    [Fact]
    public void SettingsStartsTheAppWithoutTheScriptOrRunAsNode()
    {
        var result = Run(Install(), "--settings", "x");
        // The app receives the arguments even though Run set ELECTRON_RUN_AS_NODE.
        Assert.Equal((0, "Karaoke Booth stand-in opened with: --settings x\n"), (result.Code, result.Output));
    }

    [Fact]
    public void MissingAppFails()
    {
        string directory = Install();
        File.Delete(Path.Combine(directory, "proper-karaoke-booth.exe"));
        var result = Run(directory, "--version");
        // Without the app executable, even --version fails with 5.
        Assert.Equal(5, result.Code);
        Assert.StartsWith("Karaoke Booth CLI: ", result.Error);
    }
}

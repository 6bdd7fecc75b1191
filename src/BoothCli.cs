/*
 * Acts as a console front end for the booth executable installed beside it. Four flags add or
 * remove that directory in the user or machine PATH, and every other invocation starts the
 * executable with its arguments re-quoted. PATH changes go through UpdatePath, which checks the
 * directory and opens the environment and ownership keys. ApplyPathRegistration then edits the
 * value and records what it added, and a settings change is broadcast only when it reports a
 * change. Launches either run the bundled cli.cjs script in Node mode and wait for its exit code,
 * or start the app detached for the settings and keybindings screens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

using Microsoft.Win32;

internal static class BoothCli
{
    /// <summary>
    /// Ownership records live under this key in the same hive as the PATH being edited, so user and
    /// machine registrations are tracked separately.
    /// </summary>
    private const string RegistrationKey = @"Software\FennoRio\Karaoke Booth";
    private const string RegistrationValue = "InstalledCliPath";
    private const string CreatedPathValue = "InstalledCliCreatedPath";
    private const string RunAsNode = "ELECTRON_RUN_AS_NODE";

    [DllImport("user32.dll", EntryPoint = "SendMessageTimeout", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessageTimeout(IntPtr window, uint message, IntPtr wParam, string lParam, uint flags, uint timeout, out IntPtr result);

    private static int Main(string[] args)
    {
        try {
            // The base directory ends with a separator. Trimming it lets the value compare equal
            // to normalized PATH entries, which also lose trailing separators.
            string directory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            // Only an exact single argument triggers registration; with extra arguments the flag
            // falls through to a normal launch.
            if (args.Length == 1 && (args[0] == "--register-windows-path" || args[0] == "--register-windows-path-machine")) {
                UpdatePath(directory, true, args[0].EndsWith("-machine", StringComparison.Ordinal));
                return 0;
            }
            if (args.Length == 1 && (args[0] == "--unregister-windows-path" || args[0] == "--unregister-windows-path-machine")) {
                UpdatePath(directory, false, args[0].EndsWith("-machine", StringComparison.Ordinal));
                return 0;
            }
            // The settings and keybindings screens start the app detached and are not waited on.
            // Other invocations stay foreground so their exit status is returned.
            bool detach = args.Length > 0 && (args[0] == "--settings" || args[0] == "--keybindings");
            StringBuilder options = new StringBuilder();
            if (!detach)
                options.Append(Quote(Path.Combine(directory, @"resources\control\cli.cjs")));
            foreach (string argument in args) {
                if (options.Length > 0) options.Append(' ');
                options.Append(Quote(argument));
            }

            // UseShellExecute must be false for the EnvironmentVariables changes below to reach
            // the child process.
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(directory, "proper-karaoke-booth.exe"), options.ToString()) { UseShellExecute = false };
            if (detach)
                start.EnvironmentVariables.Remove(RunAsNode);
            else
                start.EnvironmentVariables[RunAsNode] = "1";
            // Detached launches return 0 at once; the using block disposes only the Process
            // handle, not the child.
            using (Process process = Process.Start(start)) {
                if (detach) return 0;
                process.WaitForExit();
                return process.ExitCode;
            }
        } catch (Exception error) {
            Console.Error.WriteLine("Karaoke Booth CLI: " + error.Message);
            // Any failure, including a missing executable or a registry error during PATH
            // registration, prints its message and exits with 5.
            return 5;
        }
    }

    // CreateProcess parsing recognizes quote characters and counts the backslashes before them.
    // Double trailing backslashes so the appended closing quote remains unescaped.
    private static string Quote(string value)
    {
        StringBuilder quoted = new StringBuilder("\"");
        int slashes = 0;
        foreach (char character in value) {
            if (character == '\\') {
                slashes++;
                continue;
            }
            // Backslashes before a quote are doubled and one more escapes the quote; elsewhere
            // they are copied unchanged. Example: x\" becomes "x\\\"".
            quoted.Append('\\', character == '"' ? (2 * slashes) + 1 : slashes);
            slashes = 0;
            quoted.Append(character);
        }
        // Example: C:\dir\ yields "C:\dir\\", so the closing quote stays unescaped.
        return quoted.Append('\\', 2 * slashes).Append('"').ToString();
    }

    private static string NormalizedEntry(string path)
    {
        // Strips whitespace and surrounding quotes, expands %VAR% references and drops a trailing
        // separator, so an entry "C:\App\" matches C:\App.
        return Environment.ExpandEnvironmentVariables(path.Trim().Trim('"')).TrimEnd(Path.DirectorySeparatorChar);
    }

    // Updates the per-user PATH by default; the -machine variants update the same
    // variable under the machine Environment key.
    private static void UpdatePath(string directory, bool install, bool machine)
    {
        // These characters would split the entry, be expanded as variables, or break quoting and
        // line structure in the stored value.
        if (directory.IndexOfAny(new[] { ';', '%', '"', '\r', '\n' }) >= 0)
            throw new ArgumentException("This installation directory cannot be added to PATH.");

        RegistryKey root = machine ? Registry.LocalMachine : Registry.CurrentUser;
        string subKey = machine
            ? @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment"
            : "Environment";
        using (RegistryKey environment = root.CreateSubKey(subKey))
        using (RegistryKey registration = root.CreateSubKey(RegistrationKey))
            if (!ApplyPathRegistration(environment, registration, directory, install)) return;

        // Reached only when the registry changed. It tells top-level windows that the Environment
        // settings changed so running programs can reload PATH, and the timeout keeps a hung
        // window from blocking.
        SendMessageTimeout(new IntPtr(0xffff), 0x001a, IntPtr.Zero, "Environment", 2, 1000, out _);
    }

    // Unexpanded PATH remains String or ExpandString as written by its owner. A private
    // ownership record removes only this product's exact directory on a matching uninstall.
    private static bool ApplyPathRegistration(RegistryKey environment, RegistryKey registration, string directory, bool install)
    {
        // Reads the raw text so %VAR% references survive the rewrite.
        object before = environment.GetValue("Path", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        string text = before as string ?? "";
        // A missing value is treated as empty and created as ExpandString.
        RegistryValueKind kind = before == null ? RegistryValueKind.ExpandString : environment.GetValueKind("Path");
        if (kind != RegistryValueKind.String && kind != RegistryValueKind.ExpandString)
            throw new InvalidOperationException("Unsupported PATH format.");

        string[] entries = text.Split(';');
        StringComparison comparison = StringComparison.OrdinalIgnoreCase;
        string owned = registration.GetValue(RegistrationValue, "") as string;
        if (install) {
            // If the directory is already present, nothing is written, no ownership is recorded,
            // and no broadcast happens.
            if (Array.Exists(entries, entry => string.Equals(NormalizedEntry(entry), directory, comparison))) return false;
            string next = text.Length == 0 ? directory : text + ";" + directory;
            if (next.Length > 32000) throw new InvalidOperationException("PATH is too long.");
            environment.SetValue("Path", next, kind);
            // If recording ownership fails, PATH is restored or deleted, so it is never left
            // changed without a matching record.
            try {
                registration.SetValue(CreatedPathValue, before == null ? 1 : 0, RegistryValueKind.DWord);
                registration.SetValue(RegistrationValue, directory, RegistryValueKind.String);
            } catch {
                if (before == null) environment.DeleteValue("Path", false);
                else environment.SetValue("Path", before, kind);
                throw;
            }
        } else {
            // Only remove the entry recorded as owned by this installation directory.
            if (!string.Equals(owned, directory, comparison)) return false;
            // Uninstall matches the stored text exactly and removes only the last occurrence. With
            // Path A;D;B;D and owned D, the result is A;D;B.
            int index = Array.FindLastIndex(entries, entry => string.Equals(entry, owned, StringComparison.Ordinal));
            if (index >= 0) {
                List<string> remaining = new List<string>(entries);
                remaining.RemoveAt(index);
                // The value is deleted only when removal empties it and install created it. A Path
                // that existed but was empty is written back as an empty string.
                if (remaining.Count == 0 && Equals(registration.GetValue(CreatedPathValue), 1)) environment.DeleteValue("Path", false);
                else environment.SetValue("Path", string.Join(";", remaining), kind);
            }
            // Records are cleared even when the entry was already gone, and true is returned so a
            // broadcast still follows.
            registration.DeleteValue(RegistrationValue, false);
            registration.DeleteValue(CreatedPathValue, false);
        }
        return true;
    }
}

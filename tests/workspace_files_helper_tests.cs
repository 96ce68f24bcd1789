/*
 * Runs the helper assembly as a separate dotnet process with only the "stat" argument, then checks
 * that it exits with code 1, prints nothing to standard output, and writes one fixed refusal line
 * to standard error.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class WorkspaceFilesHelperTests {
    [Fact]
    public void IncompleteCommandIsRefused() {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "workspace_files_helper.dll"));
        // "stat" is passed with no further argument.
        start.ArgumentList.Add("stat");
        using (var helper = Process.Start(start)) {
            // Both redirected streams are read to the end before WaitForExit, so the child cannot
            // stall on a full pipe buffer while the test waits for it.
            var output = helper.StandardOutput.ReadToEnd();
            var error = helper.StandardError.ReadToEnd();
            helper.WaitForExit();
            Assert.Equal(1, helper.ExitCode);
            Assert.Equal("", output);
            Assert.Equal("Workspace filesystem operation refused (IOException). Existing data has been preserved." + Environment.NewLine, error);
        }
    }
}

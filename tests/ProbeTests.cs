/*
 * Runs the built probe executable under mono as a child process and checks its exit code, JSON
 * output and standard error for each subcommand. Each test gets its own temporary folder, which is
 * both the probe's working directory and the place where Place puts the files the probe examines;
 * Dispose deletes it afterwards. The tests expect exit code 0 on success, 1 with an exception name
 * on standard error for a missing file, and 2 for refused arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

// Starts the built probe with mono, the kernel32.dll stand-in preloaded, as a launcher would.
public class ProbeTests : IDisposable
{
    /// <summary>
    /// Climbs four levels from the test output folder, so .../tests/bin/Debug/&lt;framework&gt;/
    /// resolves to the folder that holds src and stubs.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly string Probe = Path.Combine(Root, "src/bin/Debug/net48/WindowsRuntimeProbe.exe");
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with a fresh, empty folder.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(folder, true);

    (int code, JsonElement json, string error) Run(params string[] args)
    {
        var info = new ProcessStartInfo("mono") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        info.Environment["LD_PRELOAD"] = Path.Combine(Root, "stubs/kernel32.so");
        info.ArgumentList.Add(Probe);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // Empty standard output yields a default JsonElement, so tests of failing runs look only
        // at the code and the error text.
        return (process.ExitCode, output == "" ? default : JsonDocument.Parse(output).RootElement, error);
    }

    string Place(string name, string? text = null)
    {
        var path = Path.Combine(folder, name);
        // With no text, the probe itself is copied, giving a loadable image under the new name.
        // With text, the file holds only that text and is not an image.
        if (text == null) File.Copy(Probe, path); else File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void ProcessesListsARunningGame()
    {
        var game = Path.Combine(folder, "SkyrimSE");
        // Under this name, the copy of sleep runs as a process with this name and path. The
        // argument 30 keeps it alive while the probe lists processes, and the finally block kills
        // it.
        File.Copy("/bin/sleep", game);
        using var running = Process.Start(game, "30");
        try
        {
            var (code, json, _) = Run("processes");
            Assert.Equal(0, code);
            var entry = json.GetProperty("result").EnumerateArray().Single(e => e.GetProperty("pid").GetInt32() == running.Id);
            Assert.Equal("SkyrimSE", entry.GetProperty("name").GetString());
            Assert.Equal(game, entry.GetProperty("path").GetString());
            Assert.False(entry.GetProperty("pathAccessDenied").GetBoolean());
        }
        finally { running.Kill(); }
    }

    [Fact]
    public void VersionReadsTheFileOrFailsOnAMissingOne()
    {
        var (code, json, _) = Run("version", Probe);
        Assert.Equal(0, code);
        Assert.StartsWith("1.0.0", json.GetProperty("productVersion").GetString());
        var missing = Run("version", Path.Combine(folder, "none.dll"));
        Assert.Equal(1, missing.code);
        Assert.Equal("FileNotFoundException", missing.error);
    }

    [Fact]
    public void NativeRuntimeLoadsEachRuntimeFromTheSystemDirectory()
    {
        // msvcp140 is a real image, vcruntime140 is plain text and vcruntime140_1 is absent. The
        // three entries are therefore expected to report errors 0, 193 and 126 in that order, with
        // a version for the first and null for the third.
        Place("msvcp140.dll");
        Place("vcruntime140.dll", "not an image");
        var (code, json, _) = Run("native-runtime");
        Assert.Equal(0, code);
        var result = json.GetProperty("result").EnumerateArray().ToArray();
        Assert.Equal(new[] { "msvcp140.dll", "vcruntime140.dll", "vcruntime140_1.dll" }, result.Select(e => e.GetProperty("name").GetString()));
        Assert.Equal(new[] { 0, 193, 126 }, result.Select(e => e.GetProperty("error").GetInt32()));
        Assert.True(result[0].GetProperty("ok").GetBoolean());
        Assert.Equal("1.0.0.0", result[0].GetProperty("version").GetString());
        Assert.Equal(JsonValueKind.Null, result[2].GetProperty("version").ValueKind);
    }

    [Fact]
    public void NativeClientLoadsThePluginWithItsDirectory()
    {
        var plugin = Place("MpClientPlugin.dll");
        var (code, json, _) = Run("native-client", plugin, folder);
        Assert.Equal(0, code);
        Assert.Equal("MpClientPlugin.dll", json.GetProperty("dll").GetString());
        Assert.True(json.GetProperty("ok").GetBoolean());
        // Overwriting the plugin with text makes the same call report error 193.
        File.WriteAllText(plugin, "not an image");
        (code, json, _) = Run("native-client", plugin, folder);
        Assert.Equal(193, json.GetProperty("error").GetInt32());
    }

    [Fact]
    public void NativeClientRefusesAnotherFileOrAMissingDirectory()
    {
        // Exit code 2 is expected both for a plugin with another file name and for a directory
        // that does not exist.
        Assert.Equal(2, Run("native-client", Place("other.dll"), folder).code);
        Assert.Equal(2, Run("native-client", Place("MpClientPlugin.dll"), Path.Combine(folder, "none")).code);
    }

    [Fact]
    public void InstallRuntimeRunsOnlyTheKnownInstaller()
    {
        var installer = Place("vc_redist.x64.exe", "an installer");
        // The hash is taken from the content just written, so path and hash agree; even so, every
        // call on an existing file here is expected to exit with 2.
        var hash = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(installer)));
        Assert.Equal(2, Run("install-runtime", installer, hash, "install").code);
        Assert.Equal(2, Run("install-runtime", installer, hash, "remove").code);
        Assert.Equal(2, Run("install-runtime", Place("vc_redist.msi", "an installer"), hash, "repair").code);
        // A missing path gives 1 and the exception name instead of 2.
        var missing = Run("install-runtime", Path.Combine(folder, "none.exe"), hash, "install");
        Assert.Equal(1, missing.code);
        Assert.Equal("FileNotFoundException", missing.error);
    }

    [Fact]
    public void OtherArgumentsAreRefused()
    {
        // An extra argument after processes is refused with code 2.
        Assert.Equal(2, Run("processes", "all").code);
    }
}

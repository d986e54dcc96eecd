using System.Text.Json;
using Alvefen.Overlay.UpdateCore;
using Xunit;

namespace Alvefen.Tests.UpdateCore;

[Collection(UpdateDataRootCollection.Name)]
public sealed class UpdateInstallerTests : UpdateDataRoot
{
    private const string OldBinary = "#!/bin/sh\nexit 0\n";
    // The new version confirms its health the way ConfirmStartup does: '--update-health <instruction>' -> '<instruction>.healthy'.
    private const string HealthyBinary = "#!/bin/sh\n[ \"$1\" = --update-health ] && printf ok > \"$2.healthy\"\n";
    private const string CrashingBinary = "#!/bin/sh\nexit 3\n";

    private readonly UpdateInstaller installer = new() { HealthTimeout = TimeSpan.FromSeconds(10), ParentTimeout = TimeSpan.FromSeconds(2) };
    private string target = "";

    /// <summary>An installed 'target.exe' and a verified download of 2.0.0 with its instruction beside it, as InstallAsync leaves them.</summary>
    private (string Path, UpdateInstruction Instruction) Stage(string newBinary, string folder = "Updates/2.0.0", int expiresInMinutes = 5)
    {
        target = Path.Combine(Root, "App", "target.exe");
        var ready = Path.Combine(Root, "Updates", "2.0.0", "Alvefen.Overlay.ready");
        WriteExecutable(target, OldBinary);
        WriteExecutable(ready, newBinary);
        var bytes = File.ReadAllBytes(ready);
        var nonce = Guid.NewGuid().ToString("N");
        // The running test process with another start time: the old parent counts as gone.
        var instruction = new UpdateInstruction(Environment.ProcessId, 1, target, ready, "2.0.0", bytes.Length, Sha256(bytes),
            DateTimeOffset.UtcNow.AddMinutes(expiresInMinutes), nonce);
        var path = Path.Combine(Root, folder, nonce + ".instruction.json");
        UpdatePaths.WriteJson(path, instruction);
        return (path, instruction);
    }

    private static void WriteExecutable(string path, string script)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, script);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
    }

    private static string? ResultState(string instructionPath) => File.Exists(instructionPath + ".result")
        ? JsonDocument.Parse(File.ReadAllText(instructionPath + ".result")).RootElement.GetProperty("state").GetString()
        : null;

    [Fact]
    public async Task Install_ReplacesTargetStartsItAndKeepsBackupUntilTheHealthyResultIsConfirmed()
    {
        var (path, instruction) = Stage(HealthyBinary);

        Assert.Equal(0, await installer.RunAsync(path));

        Assert.Equal(instruction.Nonce, File.ReadAllText(path + ".accepted"));
        Assert.Equal(HealthyBinary, File.ReadAllText(target));
        Assert.True(File.Exists(path + ".healthy"));
        Assert.Equal("healthy", ResultState(path));
        Assert.Equal(OldBinary, File.ReadAllText(UpdateInstaller.BackupPath(target)));

        Assert.True(UpdateInstaller.RemoveConfirmedBackup(target, "2.0.0"));
        Assert.False(File.Exists(UpdateInstaller.BackupPath(target)));
    }

    [Fact]
    public async Task Install_RollsBackWhenTheNewBinaryNeverReportsReady()
    {
        var (path, _) = Stage(CrashingBinary);

        Assert.Equal(1, await installer.RunAsync(path));

        Assert.Equal(OldBinary, File.ReadAllText(target));
        Assert.Equal(CrashingBinary, File.ReadAllText(target + ".failed.exe"));
        Assert.Equal("failed", ResultState(path));

        // A failed result never frees a backup, and the failed version is not offered again automatically.
        File.WriteAllText(UpdateInstaller.BackupPath(target), OldBinary);
        Assert.False(UpdateInstaller.RemoveConfirmedBackup(target, "2.0.0"));
        Assert.True(File.Exists(UpdateInstaller.BackupPath(target)));
        using var client = new UpdateClient(null, "1.0.0", "stable");
        Assert.True(client.PreviouslyAttempted("2.0.0"));
        Assert.False(client.PreviouslyAttempted("2.0.1"));
    }

    [Theory]
    [InlineData("outside", 2, null)]
    [InlineData("expired", 2, "failed")]
    [InlineData("tampered", 1, "failed")]
    public async Task Install_IsRefusedAndLeavesTheTargetAlone(string fault, int exitCode, string? state)
    {
        var (path, _) = Stage(HealthyBinary, fault == "outside" ? "Elsewhere" : "Updates/2.0.0", fault == "expired" ? -1 : 5);
        if (fault == "tampered")
        {
            var ready = File.ReadAllText(Path.Combine(Root, "Updates", "2.0.0", "Alvefen.Overlay.ready"));
            File.WriteAllText(Path.Combine(Root, "Updates", "2.0.0", "Alvefen.Overlay.ready"), ready.Replace("ok", "OK"));
        }

        Assert.Equal(exitCode, await installer.RunAsync(path));

        Assert.Equal(state, ResultState(path));
        Assert.Equal(fault == "tampered", File.Exists(path + ".accepted"));
        Assert.Equal(OldBinary, File.ReadAllText(target));
        Assert.False(File.Exists(UpdateInstaller.BackupPath(target)));
    }
}

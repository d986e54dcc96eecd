using System.Text.Json;
using Alvefen.Contracts;
using Xunit;

namespace Alvefen.Tests.Contracts;

public sealed class DeploymentsTests : IDisposable
{
    readonly string _root = Path.Combine(Path.GetTempPath(), "alvefen-deploy-" + Guid.NewGuid().ToString("N"));
    static readonly byte[] Key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    static DeploymentRunnerRequest Request() =>
        new(Guid.NewGuid(), DeploymentRunnerActions.Deploy, "api", "20240501-120000", "owner", new DateTimeOffset(2024, 5, 1, 12, 0, 0, TimeSpan.Zero));

    [Fact]
    public void A_signed_request_verifies_and_any_changed_field_or_key_fails()
    {
        var signed = DeploymentRequestSigner.Sign(Request(), Key);
        Assert.True(DeploymentRequestSigner.Verify(signed, Key));

        Assert.False(DeploymentRequestSigner.Verify(signed with { Action = DeploymentRunnerActions.Restore }, Key));
        Assert.False(DeploymentRequestSigner.Verify(signed with { Backup = "20240501-120001" }, Key));
        Assert.False(DeploymentRequestSigner.Verify(signed with { RequestedAt = signed.RequestedAt.AddTicks(1) }, Key));
        Assert.False(DeploymentRequestSigner.Verify(signed, Key.Reverse().ToArray()));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("not base64!")]
    public void Verify_refuses_a_missing_or_malformed_signature(string? signature) =>
        Assert.False(DeploymentRequestSigner.Verify(Request() with { Signature = signature }, Key));

    [Fact]
    public void ReadKey_accepts_only_a_readable_base64_key_of_at_least_32_bytes()
    {
        Directory.CreateDirectory(_root);
        string Write(string name, string text) { var p = Path.Combine(_root, name); File.WriteAllText(p, text); return p; }

        Assert.Equal(Key, DeploymentRequestSigner.ReadKey(Write("ok.key", " " + Convert.ToBase64String(Key) + "\n")));
        Assert.Null(DeploymentRequestSigner.ReadKey(Write("short.key", Convert.ToBase64String(new byte[31]))));
        Assert.Null(DeploymentRequestSigner.ReadKey(Write("bad.key", "%%%")));
        Assert.Null(DeploymentRequestSigner.ReadKey(Path.Combine(_root, "missing.key")));
        Assert.Null(DeploymentRequestSigner.ReadKey(" "));
    }

    [Theory]
    [InlineData(DeploymentAction.Deploy, "deploy")]
    [InlineData(DeploymentAction.DryRun, "dry-run")]
    [InlineData(DeploymentAction.Rollback, "restore")]
    public void Runner_actions_round_trip_between_enum_and_wire(DeploymentAction action, string wire)
    {
        Assert.Equal(wire, DeploymentRunnerActions.For(action));
        Assert.Equal(action, DeploymentRunnerActions.ToAction(wire));
        Assert.Contains(wire, DeploymentRunnerActions.All);
    }

    [Fact]
    public void An_unknown_wire_action_is_read_as_deploy()
    {
        Assert.Equal(DeploymentAction.Deploy, DeploymentRunnerActions.ToAction("rollback"));
    }

    [Theory]
    [InlineData("20240229-235959", true)]
    [InlineData("20230229-120000", false)]
    [InlineData("20240501-246000", false)]
    [InlineData("2024050-1120000", false)]
    [InlineData("20240501-1200001", false)]
    [InlineData(null, false)]
    public void IsValidBackupId_needs_the_pattern_and_a_real_date(string? id, bool valid) =>
        Assert.Equal(valid, DeploymentJobFiles.IsValidBackupId(id));

    [Fact]
    public void IdFromFileName_reads_the_job_id_off_any_of_its_files()
    {
        var id = Guid.NewGuid();
        Assert.Equal(id, DeploymentJobFiles.IdFromFileName(Path.GetFileName(DeploymentJobFiles.StatePath(_root, id))));
        Assert.Equal(id, DeploymentJobFiles.IdFromFileName(Path.GetFileName(DeploymentJobFiles.LogPath(_root, id))));
        Assert.Null(DeploymentJobFiles.IdFromFileName(id.ToString("D") + ".json"));
        Assert.Null(DeploymentJobFiles.IdFromFileName("runner.json"));
        Assert.Null(DeploymentJobFiles.IdFromFileName(new string('x', 32) + ".json"));
    }

    [Fact]
    public void WriteAtomic_and_TryRead_round_trip_a_job_state_with_enums_as_strings()
    {
        var path = DeploymentJobFiles.StatePath(_root, Guid.NewGuid());
        var state = new DeploymentJobState
        {
            Id = Guid.NewGuid(), App = "api", Action = "deploy", Status = DeploymentJobStatus.Running,
            Steps = [new DeploymentJobStateStep { Key = "build", Label = "Build", State = DeploymentStepState.Succeeded }],
        };

        DeploymentJobFiles.WriteAtomic(path, state);
        Assert.Contains("\"status\":\"Running\"", File.ReadAllText(path));
        Assert.NotEqual(0xEF, File.ReadAllBytes(path)[0]);

        DeploymentJobFiles.WriteAtomic(path, new DeploymentJobState { Id = state.Id, Status = DeploymentJobStatus.RolledBack });
        var read = DeploymentJobFiles.TryRead<DeploymentJobState>(path)!;
        Assert.Equal(DeploymentJobStatus.RolledBack, read.Status);
        Assert.True(read.IsTerminal);
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path)!, "*.tmp-*"));
    }

    [Fact]
    public void TryRead_yields_null_for_a_missing_or_corrupt_file()
    {
        Assert.Null(DeploymentJobFiles.TryRead<DeploymentJobState>(Path.Combine(_root, "jobs", "none.json")));
        Directory.CreateDirectory(_root);
        var corrupt = Path.Combine(_root, "corrupt.json");
        File.WriteAllText(corrupt, "{\"status\":");
        Assert.Null(DeploymentJobFiles.TryRead<DeploymentJobState>(corrupt));
    }

    [Fact]
    public void Runner_request_rejects_unknown_members()
    {
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<RollbackRequestDto>("{\"backupId\":\"x\",\"force\":true}", DeploymentJobFiles.Json));
    }

    [Theory]
    [InlineData(DeploymentJobStatus.Queued, true, false)]
    [InlineData(DeploymentJobStatus.Running, true, false)]
    [InlineData(DeploymentJobStatus.RollingBack, true, false)]
    [InlineData(DeploymentJobStatus.Succeeded, false, true)]
    [InlineData(DeploymentJobStatus.Failed, false, true)]
    [InlineData(DeploymentJobStatus.RolledBack, false, true)]
    public void A_job_is_either_active_or_terminal(DeploymentJobStatus status, bool active, bool terminal)
    {
        var job = new DeploymentJobDto(Guid.NewGuid(), "host", default, DeploymentAction.Deploy, "owner", DateTimeOffset.UnixEpoch,
            null, null, status, "", [], null, null, null, null, false, null, null, null);
        Assert.Equal(active, job.IsActive);
        Assert.Equal(terminal, new DeploymentJobState { Status = status }.IsTerminal);
    }

    [Fact]
    public void Only_a_queued_start_is_accepted()
    {
        Assert.True(new DeploymentStartResultDto(DeploymentStartOutcome.Queued, null, null, null, null).Accepted);
        Assert.False(new DeploymentStartResultDto(DeploymentStartOutcome.AlreadyRunning, null, null, null, null).Accepted);
    }
}

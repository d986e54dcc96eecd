using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;
using Xunit;

namespace Alvefen.Tests.Overlay.AdminPlayers;

public class DinoRestoreTests
{
    private static readonly string[] None4 = ["None", "None", "None", "None"];
    private static readonly string[] Species = ["BP_Stego_C", "BP_Rex_C"];
    private static readonly string[] Mutations = ["Hematophagy", "Featherweight"];

    internal static DinoDeathSnapshotDto Snapshot(string? species = "Stego", double growth = 0.4567,
        IReadOnlyList<string>? active = null, IReadOnlyList<string>? elderA = null, bool? prime = false, string status = "Restoring") =>
        new(Guid.Empty, species, "Female", growth, active!, null!, elderA!, null!, prime, null, false, "death",
            DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch, null, status, null, null);

    internal static GarageAdminDino Dino(string id, string species = "BP_Stego_C", double? growth = 0.457,
        string[]? active = null, bool prime = false) =>
        new(id, species, "76561198000000001", "Female", growth, 100, null, null, null, null, null,
            active ?? ["Hematophagy", "None", "None", "None"], None4, None4, None4, prime);

    private static DinoRestorePlan Plan(string elder = "none") =>
        DinoRestoreRules.BuildPlan(Snapshot(active: ["Hematophagy"]), "Female", elder, Species, Mutations).Plan!;

    [Fact]
    public void Plan_takes_the_catalog_species_rounded_growth_and_fills_unknown_groups()
    {
        var (plan, problem, _) = DinoRestoreRules.BuildPlan(
            Snapshot(species: "stego", active: ["Hematophagy", "None"]), "Female", "frail", Species, Mutations);

        Assert.Equal(DinoRestoreProblem.None, problem);
        Assert.Equal(("BP_Stego_C", 45.7, "Female", "frail"), (plan!.Species, plan.GrowthPercent, plan.Gender, plan.ElderType));
        Assert.Equal(["Hematophagy", "None", "None", "None"], plan.Groups.Active);
        Assert.Equal(None4, plan.Groups.ElderB);
    }

    [Fact]
    public void Plan_names_the_first_thing_that_stops_it_before_anything_is_sent()
    {
        (DinoRestoreProblem, string?) Problem(DinoDeathSnapshotDto s, string? gender = "Male", string? elder = "none")
        {
            var (plan, reason, value) = DinoRestoreRules.BuildPlan(s, gender, elder, Species, Mutations);
            Assert.Null(plan);
            return (reason, value);
        }

        Assert.Equal((DinoRestoreProblem.GenderRequired, null), Problem(Snapshot(), gender: "male"));
        Assert.Equal((DinoRestoreProblem.ElderRequired, null), Problem(Snapshot(), elder: null));
        Assert.Equal((DinoRestoreProblem.SpeciesNotInCatalog, "Trike"), Problem(Snapshot(species: "Trike")));
        Assert.Equal((DinoRestoreProblem.GroupOverflow, null),
            Problem(Snapshot(elderA: ["None", "None", "None", "None", "Featherweight"])));
        Assert.Equal((DinoRestoreProblem.MutationNotInCatalog, "Cannibal"), Problem(Snapshot(active: ["Hematophagy", "Cannibal"])));
    }

    [Fact]
    public void Restored_dino_is_a_new_one_matching_species_growth_groups_and_elder_type()
    {
        var plan = Plan();
        var after = new GarageAdminState(true, true, Mutations,
            [Dino("old"), Dino("prime", prime: true), Dino("right", "Stego", 0.466)]);

        Assert.Equal("right", DinoRestoreRules.FindRestored(after, new HashSet<string> { "old" }, plan)!.Id);
        Assert.Equal("old", DinoRestoreRules.FindRestored(after, null, plan)!.Id);
        Assert.Null(DinoRestoreRules.FindRestored(after with { Dinos = [Dino("far", growth: 0.47)] }, null, plan));
        Assert.Equal("prime", DinoRestoreRules.FindSimilar(after with { Dinos = [Dino("rex", "BP_Rex_C"), after.Dinos[1]] }, null, plan)!.Id);
    }

    [Fact]
    public void Differences_name_each_mismatch_against_the_plan()
    {
        var differences = DinoRestoreRules.Differences(Dino("x", "BP_Rex_C", null, ["None"], prime: true), Plan());

        Assert.Equal(
        [
            Loc.F("Admin_Restore_DiffSpecies", "Rex", "Stego"),
            Loc.T("Admin_Restore_DiffGrowthUnreadable"),
            Loc.F("Admin_Restore_DiffGroup", Loc.T("Admin_Restore_GroupActive")),
            Loc.T("Admin_Restore_DiffPrimeUnexpected"),
        ], differences);
        Assert.Equal([Loc.T("Admin_Restore_DiffPrimeMissing")], DinoRestoreRules.Differences(Dino("y"), Plan("prime")));
    }

    private sealed class Backend
    {
        public readonly List<string> Calls = [];
        public (DinoDeathSnapshotDto? Snapshot, string Root) BeginResult = (Snapshot(), "root");
        public AdminActionResult AddResult = AdminActionResult.Succeeded();
        public readonly Queue<GarageAdminState?> Reads = new();
        public (DinoDeathSnapshotDto? Snapshot, string? Error)? CompleteResult;

        public DinoRestoreBackend Build() => new(
            (key, _) => { Calls.Add("begin " + key); return Task.FromResult(BeginResult)!; },
            (plan, _) => { Calls.Add("add " + plan.Species); return Task.FromResult(AddResult); },
            _ => { Calls.Add("read"); return Task.FromResult(Reads.Count > 1 ? Reads.Dequeue() : Reads.Peek())!; },
            (key, outcome, reason, _) =>
            {
                Calls.Add($"complete {outcome} {reason}");
                return Task.FromResult(CompleteResult ?? (Snapshot(status: outcome), null))!;
            },
            (delay, _) => { Calls.Add("wait " + delay.TotalSeconds); return Task.CompletedTask; });

        public Task<DinoRestoreOutcome> Run(DinoRestorePlan plan, bool allGroupsKnown = true) =>
            DinoRestoreWorkflow.RunAsync(plan, allGroupsKnown, "k1", Build(), code => "described " + code, CancellationToken.None);
    }

    private static GarageAdminState Garage(params GarageAdminDino[] dinos) => new(true, true, Mutations, dinos);

    [Fact]
    public async Task Restore_adds_the_dino_then_verifies_a_new_actor_before_completing_as_restored()
    {
        var backend = new Backend();
        backend.Reads.Enqueue(Garage(Dino("old")));
        backend.Reads.Enqueue(Garage(Dino("old")));
        backend.Reads.Enqueue(Garage(Dino("old"), Dino("new")));

        var outcome = await backend.Run(Plan("frail"));

        Assert.Equal(DinoRestoreOutcomeKind.Restored, outcome.Kind);
        Assert.Equal(DinoRestoreWorkflow.FrailNote, outcome.Message);
        Assert.Equal(["begin k1", "read", "add BP_Stego_C", "wait 2", "read", "wait 2", "read", "complete Restored "], backend.Calls);
    }

    [Fact]
    public async Task Restore_is_refused_without_a_claim_and_closes_a_rejected_write_as_failed()
    {
        var unclaimed = new Backend { BeginResult = (null, "already_claimed") };
        var rejected = new Backend { AddResult = AdminActionResult.Failed("not_permitted") };
        rejected.Reads.Enqueue(Garage());

        var refused = await unclaimed.Run(Plan());
        var failed = await rejected.Run(Plan());

        Assert.Equal((DinoRestoreOutcomeKind.BeginRefused, "already_claimed"), (refused.Kind, refused.Message));
        Assert.Equal(["begin k1"], unclaimed.Calls);
        Assert.Equal((DinoRestoreOutcomeKind.WriteRejected, "described not_permitted"), (failed.Kind, failed.Message));
        Assert.Equal(("Failed", "complete Failed described not_permitted"), (failed.Snapshot!.Status, rejected.Calls[^1]));
    }

    [Fact]
    public async Task Restore_that_cannot_be_verified_closes_as_partial_with_the_reason()
    {
        var invisible = new Backend();
        invisible.Reads.Enqueue(Garage(Dino("old")));
        var differing = new Backend();
        differing.Reads.Enqueue(Garage());
        differing.Reads.Enqueue(Garage(Dino("new", prime: true)));
        var unknownGroups = new Backend();
        unknownGroups.Reads.Enqueue(Garage());
        unknownGroups.Reads.Enqueue(Garage(Dino("new")));

        var notVisible = await invisible.Run(Plan());
        var differs = await differing.Run(Plan());
        var unknown = await unknownGroups.Run(Plan(), allGroupsKnown: false);

        Assert.Equal((DinoRestoreOutcomeKind.Partial, DinoRestoreWorkflow.NotVisibleReason), (notVisible.Kind, notVisible.Message));
        Assert.Equal(3, invisible.Calls.Count(c => c == "wait 2"));
        Assert.Equal($"complete Partial {DinoRestoreWorkflow.NotVisibleReason}", invisible.Calls[^1]);
        Assert.Equal(DinoRestoreWorkflow.DiffersPrefix + Loc.T("Admin_Restore_DiffPrimeUnexpected") + ".", differs.Message);
        Assert.Equal((DinoRestoreOutcomeKind.Partial, DinoRestoreWorkflow.GroupsUnknownReason), (unknown.Kind, unknown.Message));
    }

    [Fact]
    public async Task Verified_restore_whose_completion_fails_reports_it()
    {
        var refused = new Backend { CompleteResult = (null, "conflict") };
        refused.Reads.Enqueue(Garage());
        refused.Reads.Enqueue(Garage(Dino("new")));
        var stuck = new Backend { CompleteResult = (Snapshot(status: "Restoring"), null) };
        stuck.Reads.Enqueue(Garage());
        stuck.Reads.Enqueue(Garage(Dino("new")));

        var conflict = await refused.Run(Plan());
        var notClosed = await stuck.Run(Plan());

        Assert.Equal((DinoRestoreOutcomeKind.CompleteFailed, "conflict"), (conflict.Kind, conflict.Message));
        Assert.Equal((DinoRestoreOutcomeKind.CompleteFailed, DinoRestoreWorkflow.CompleteFailedText), (notClosed.Kind, notClosed.Message));
    }
}

/*
 * Runs the quarantine service over a store and a JSON-lines audit log inside a temp folder per
 * test, removed on dispose. Each test first quarantines a small script file, which must disappear
 * from its original place. It then restores the file, refuses a restore over an existing file,
 * deletes it without keeping a record, or reads back the audit rows in order.
 */
using GalvaLia.Response;
using Xunit;

namespace GalvaLia.Tests.Response;

public sealed class QuarantineTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "galvalia-q-" + Guid.NewGuid().ToString("N"));
    private readonly QuarantineService _service;
    private readonly ResponseAudit _audit;
    private readonly string _file;

    public QuarantineTests()
    {
        _audit = new ResponseAudit(Path.Combine(_dir, "audit", "response.jsonl"));
        _service = new QuarantineService(new QuarantineStore(Path.Combine(_dir, "store")), _audit);
        _file = Path.Combine(_dir, "data", "dropper.vbs");
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, "WScript.Echo \"payload\"");
    }

    public void Dispose()
    {
        // Only IOException is swallowed during cleanup.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Quarantines with full detection metadata and asserts the file left its place, returning the
    /// entry for the later steps.
    /// </summary>
    private QuarantineEntry Take()
    {
        var result = _service.Quarantine(new QuarantineRequest(_file, "det-1", "Rule", "Author", "high", "test"));
        Assert.True(result.Succeeded, result.Detail);
        Assert.False(File.Exists(_file));
        return result.Entry!;
    }

    [Fact]
    public void QuarantineListRestore()
    {
        var entry = Take();
        var listed = Assert.Single(_service.Store.List());
        Assert.Equal(entry.Id, listed.Id);
        // The stored SHA-256 is 64 characters, the length of its hex form.
        Assert.Equal(64, listed.Sha256.Length);
        Assert.False(listed.Released);

        var restored = _service.Restore(entry.Id, ResponseActor.Operator);

        Assert.Equal(QuarantineOutcome.Quarantined, restored.Outcome);
        Assert.Equal("WScript.Echo \"payload\"", File.ReadAllText(_file));
        Assert.True(_service.Store.Get(entry.Id)!.Released);
        // After a restore the payload copy is gone from the store, but the entry remains, marked
        // Released.
        Assert.False(File.Exists(_service.Store.PayloadPath(entry.Id)));
    }

    [Fact]
    public void RestoreRefusesAnExistingDestination()
    {
        var entry = Take();
        // Recreating the original path makes restore refuse instead of overwriting, leaving the
        // payload and the entry as they were.
        File.WriteAllText(_file, "something else");

        var result = _service.Restore(entry.Id, ResponseActor.Operator);

        Assert.Equal(QuarantineOutcome.Refused, result.Outcome);
        Assert.Equal("something else", File.ReadAllText(_file));
        Assert.True(File.Exists(_service.Store.PayloadPath(entry.Id)));
        Assert.False(_service.Store.Get(entry.Id)!.Released);
    }

    [Fact]
    public void QuarantineThenDelete()
    {
        var entry = Take();

        // keepRecord: false removes the entry too, so Get returns null.
        var result = _service.Delete(entry.Id, ResponseActor.Operator, keepRecord: false);

        Assert.Equal(QuarantineOutcome.Quarantined, result.Outcome);
        Assert.False(File.Exists(_service.Store.PayloadPath(entry.Id)));
        Assert.Null(_service.Store.Get(entry.Id));
    }

    [Fact]
    public void AuditRowsCarryWireNames()
    {
        var entry = Take();
        // A second quarantine of the path the file has already left records already_gone with an
        // empty entry id.
        _service.Quarantine(new QuarantineRequest(_file, "det-2"));
        _service.Restore(entry.Id, ResponseActor.Operator);

        // Recent lists the newest row first, so Reverse puts the rows in the order the actions
        // ran.
        var rows = _audit.Recent().Reverse().Select(r => (r.Action, r.Actor, r.Outcome, r.EntryId)).ToList();

        Assert.Equal(
            [("quarantine", ResponseActor.Product, "quarantined", entry.Id),
             ("quarantine", ResponseActor.Product, "already_gone", ""),
             ("restore", ResponseActor.Operator, "restored", entry.Id)],
            rows);
        // The log file itself stores the actor under its lower-case wire name.
        Assert.Contains("\"actor\":\"operator\"", File.ReadAllText(Path.Combine(_dir, "audit", "response.jsonl")));
    }
}

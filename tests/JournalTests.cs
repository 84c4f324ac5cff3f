/*
 * Exercises the on-disk journals that record a payment, refund, inventory operation, receipt or
 * shift close before it is submitted and keep it until it is resolved. xUnit creates a new class
 * instance for each test, so each test gets its own temporary folder, which Dispose deletes
 * recursively. The tests follow the order the journals expect: RecordBeforeSubmit, then ReadAll to
 * find outstanding work, then MarkResolved. For the shift-close journal the order is Record, Read
 * and ConfirmAsync, and its entry survives a failed confirmation.
 */
using System.Net.Http;
using GalraVia.Inventario.Services;

namespace Quarilio.Tests;

public sealed class JournalTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("quarilio-journal-").FullName;
    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void PendingPaymentBlocksARepeatUntilResolvedAndRefusesATamperedRecord()
    {
        var journal = new RegisterPendingPaymentJournal(folder);
        var key = Guid.NewGuid();
        journal.RecordBeforeSubmit(key, 7, 3, 11);
        // Recording the same key again while its first entry is still pending throws, which is
        // what blocks a repeated submission.
        Assert.Throws<InvalidOperationException>(() => journal.RecordBeforeSubmit(key, 7, 3, 11));
        Assert.Equal(7, Assert.Single(journal.ReadAll()).TabId);
        // Each entry is its own file, named by the key in its 32-digit hexadecimal form without
        // hyphens.
        var file = Path.Combine(folder, key.ToString("N") + ".json");
        var original = File.ReadAllText(file);
        // After the stored status text is edited, ReadAll throws IOException instead of returning
        // the altered entry.
        File.WriteAllText(file, original.Replace("PENDIENTE", "COBRADA"));
        Assert.Throws<IOException>(() => journal.ReadAll());
        // Writing back the exact original text makes the entry readable again, so MarkResolved can
        // run.
        File.WriteAllText(file, original);
        journal.MarkResolved(key);
        Assert.Empty(journal.ReadAll());
        // Resolving a key that is no longer recorded throws IOException rather than passing
        // silently.
        Assert.Throws<IOException>(() => journal.MarkResolved(key));
    }

    [Fact]
    public void PendingRefundIsKeptUntilResolved()
    {
        var journal = new RegisterPendingRefundJournal(folder);
        var key = Guid.NewGuid();
        // A zero second argument is rejected with ArgumentException, and nothing is kept, because
        // the same key is accepted next.
        Assert.Throws<ArgumentException>(() => journal.RecordBeforeSubmit(key, 0, 1, 1));
        journal.RecordBeforeSubmit(key, 5, 2, 9);
        Assert.Equal(5, Assert.Single(journal.ReadAll()).SaleId);
        journal.MarkResolved(key);
        Assert.Empty(journal.ReadAll());
    }

    [Fact]
    public void InventoryJournalsHoldOnePendingOperationAtATime()
    {
        // Operations and receipts use separate subfolders, so the one-pending-operation rule does
        // not count receipts.
        var operations = new InventoryPendingOperationJournal(Path.Combine(folder, "ops"));
        // An operation of kind OPEN is refused with ArgumentException, while SHOT is accepted
        // below.
        Assert.Throws<ArgumentException>(() => operations.RecordBeforeSubmit(Guid.NewGuid(), 1, "OPEN", 2m, 1));
        var key = Guid.NewGuid();
        operations.RecordBeforeSubmit(key, 1, "SHOT", 45m, 1);
        // While one operation is pending, a second one with a different key fails with IOException
        // until the first is resolved.
        Assert.Throws<IOException>(() => operations.RecordBeforeSubmit(Guid.NewGuid(), 1, "COUNT", 3m, 1));
        operations.MarkResolved(key);
        Assert.Empty(operations.ReadAll());
        var receipts = new InventoryPendingReceiptJournal(Path.Combine(folder, "lots"));
        var receipt = Guid.NewGuid();
        receipts.RecordBeforeSubmit(receipt, 4, 12m, 1);
        Assert.Equal(12m, Assert.Single(receipts.ReadAll()).Units);
        receipts.MarkResolved(receipt);
        Assert.Empty(receipts.ReadAll());
    }

    [Fact]
    public async Task ShiftCloseKeepsItsFirstFactsAndIsReleasedOnlyByTheClosingReceipt()
    {
        var journal = new RegisterPendingShiftClose("LAN|https://caja", folder);
        var pending = journal.Record(3, 40, 150.25m, null);
        // A second Record for the same arguments returns the first entry unchanged, ignoring the
        // new amount and note, so the first recorded facts are kept.
        Assert.Equal(pending, journal.Record(3, 40, 999m, "otro conteo"));
        // The negative amount is still validated even though an entry already exists.
        Assert.Throws<ArgumentException>(() => journal.Record(3, 40, -1m, null));
        var closed = new RegisterClosingReceipt("Ana", new RegisterShiftSummary(40, 100m, 50.25m, 0m, 0m, 0m, 150.25m, 0m) { ClosedUtc = DateTime.UtcNow });
        // When the first delegate throws and the second finds no receipt, the HttpRequestException
        // propagates and the pending entry remains.
        await Assert.ThrowsAsync<HttpRequestException>(() => journal.ConfirmAsync(3, pending, _ => throw new HttpRequestException(), _ => Task.FromResult<RegisterClosingReceipt?>(null)));
        Assert.Equal(pending, journal.Read(3));
        // With the same failing first delegate but a receipt from the second, ConfirmAsync returns
        // that exact receipt and clears the entry.
        var receipt = await journal.ConfirmAsync(3, pending, _ => throw new HttpRequestException(), _ => Task.FromResult<RegisterClosingReceipt?>(closed));
        Assert.Same(closed, receipt);
        Assert.Null(journal.Read(3));
    }
}

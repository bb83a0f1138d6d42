/*
 * Drives the offline command queue through one test, checking each step through the public queue
 * interface against the SQLite file in the app data directory. Items are enqueued for two tenant
 * codes, then counted, listed, paged, claimed by named processors, completed, failed with and
 * without a retry wait, rescheduled, deleted and cleared. Claiming changes an item's status and
 * records its processor, so each later call sees the state that earlier calls left behind. The
 * test ends by locking the database file from a separate connection, which forces two concurrent
 * claims to wait together.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Maui.Storage;
using TELTATRO.MobileInfrastructure.OfflineData.Commands;

namespace TELTATRO.MobileInfrastructure.Tests;

public class CommandQueueTests
{
    [Fact]
    public async Task Queue_KeepsItemsInItsSQLiteFile_AndServesEveryMember()
    {
        // Resolving the queue from the started app means the registered implementation and its
        // database location are the ones exercised.
        var app = TestApp.Start();
        var queue = app.Get<IOfflineCommandQueue>();

        var first = await queue.EnqueueHttpWork("ACME", TestApp.Api, "CreateNote", "notes", "{\"n\":1}");
        var second = await queue.EnqueueHttpWork("ACME", TestApp.Api, "CreateNote", "notes", "{\"n\":2}");
        // The third item has another tenant code and a not-before time an hour ahead, so it counts
        // as pending and outstanding but is not ready for processing.
        var later = await queue.EnqueueHttpWork("OTHER", TestApp.Api, "CreateNote", "notes", "{}", DateTime.UtcNow.AddHours(1));

        Assert.True(File.Exists(Path.Combine(FileSystem.AppDataDirectory, "command_queue.db")));
        Assert.Equal(3, await queue.GetPendingCount());
        Assert.Equal(3, await queue.GetOutstandingCount());
        Assert.Equal(3, (await queue.GetAll()).Count());
        // Ready items come back in enqueue order, and the delayed item is left out.
        Assert.Equal([first, second], (await queue.GetCommandsThatAreReadyForProcessing()).Select(i => i.ID));
        // Over the three outstanding items, take 1 skip 1 yields only the second.
        Assert.Equal([second], (await queue.GetOutstandingQueueItems(take: 1, skip: 1)).Select(i => i.ID));

        var claimed = await queue.GetNextAvailableHttpWork("processor-1");
        Assert.Equal(first, claimed.ID);
        Assert.Equal(CommandProcessingStatus.Processing, claimed.Status);
        Assert.Equal("processor-1", claimed.ProcessorID);
        // A claimed item is not handed out again.
        Assert.Equal(second, (await queue.GetNextAvailableHttpWork("processor-2")).ID);
        Assert.Null(await queue.GetNextAvailableHttpWork("processor-3"));
        // Status counts are per tenant code: both claimed items belong to the first tenant, so the
        // other tenant's waiting item does not appear here.
        Assert.Equal(new Dictionary<string, int> { ["Processing"] = 2 }, await queue.GetStatusCounts("ACME"));

        // Completing an item removes it from the store rather than keeping it with a completed
        // status.
        await queue.MarkAsCompleted(first, "ACME");
        Assert.DoesNotContain(first, (await queue.GetAll()).Select(i => i.ID));

        // A five-minute retry wait pushes the not-before time past now plus four minutes, which
        // takes the item out of the ready list; the one-minute margin allows for time passing
        // before the check.
        await queue.UpdateStatus(second, "ACME", CommandProcessingStatus.Failed, "timeout", minutesToRetry: 5);
        var failed = (await queue.GetAll()).Single(i => i.ID == second);
        Assert.Equal("timeout", failed.LastError);
        Assert.True(failed.DoNotSendBeforeDateTime > DateTime.UtcNow.AddMinutes(4));
        Assert.Empty(await queue.GetCommandsThatAreReadyForProcessing());

        // Failed with no wait is ready and claimable again.
        await queue.UpdateStatus(second, "ACME", CommandProcessingStatus.Failed, "timeout");
        Assert.Equal(second, (await queue.GetNextAvailableHttpWork("processor-4")).ID);

        // Rescheduling to a moment in the past makes the delayed item ready at once, and the next
        // assertion shows the retry count goes from 0 to 1 and the error and temporary-failure
        // status are stored.
        await queue.UpdateForRetry(later, DateTime.UtcNow.AddSeconds(-1), "refused");
        var retried = (await queue.GetCommandsThatAreReadyForProcessing()).Single();
        Assert.Equal((later, 1, "refused", CommandProcessingStatus.FailedTemporarily), (retried.ID, retried.RetryCount, retried.LastError, retried.Status));
        Assert.Equal(1, (await queue.GetStatusCounts("OTHER")).Values.Single());

        await queue.Delete(later);
        // The second item, though claimed again by processor-4, still counts as pending.
        Assert.Equal(1, await queue.GetPendingCount());
        await queue.Clear();
        Assert.Equal(0, await queue.GetPendingCount());

        // Two processors claiming at once on ready items each get one. While another connection
        // holds the file, an enqueue holds the queue: both claims wait behind it, read the same
        // first item, and the second loses the update.
        for (var n = 0; n < 3; n++)
            await queue.EnqueueHttpWork("ACME", TestApp.Api, "CreateNote", "notes", "{}");
        // A second connection to the same file takes an exclusive lock, so the queue's own enqueue
        // and claims block until COMMIT.
        using var holder = new SqliteConnection($"Data Source={Path.Combine(FileSystem.AppDataDirectory, "command_queue.db")}");
        holder.Open();
        using var hold = holder.CreateCommand();
        hold.CommandText = "BEGIN EXCLUSIVE";
        hold.ExecuteNonQuery();
        var enqueue = Task.Run(() => queue.EnqueueHttpWork("ACME", TestApp.Api, "CreateNote", "notes", "{}"));
        // The delays let the enqueue start before the claims, and the claims start before the lock
        // is released.
        await Task.Delay(200);
        var claiming = Task.WhenAll(Task.Run(() => queue.GetNextAvailableHttpWork("processor-5")), Task.Run(() => queue.GetNextAvailableHttpWork("processor-6")));
        await Task.Delay(200);
        hold.CommandText = "COMMIT";
        hold.ExecuteNonQuery();
        await enqueue;
        var claims = await claiming;
        // Each concurrent claim must get an item, and the two items must differ.
        Assert.DoesNotContain(null, claims);
        Assert.NotEqual(claims[0].ID, claims[1].ID);
    }
}

/*
 * Tests shared rules outside the services. These are the Polly retry policies and how they log,
 * the MySQL table naming scheme, the rules inside the device, auth and user models, and how a
 * GenericHttpWorkItem is claimed, released and retried. The retry policies read static
 * NumberOfRetries values that outlive each test. TestApp.Start resets RetryPolicies to 1, and this
 * test sets BackgroundWorkerPolicies back to 3 itself. The logger reaches the policies through the
 * Polly Context under the Logger key.
 */
using Polly;
using TELTATRO.Common.Logging;
using TELTATRO.MobileInfrastructure.BackgroundServices;
using TELTATRO.MobileInfrastructure.Core.DeviceSetup;
using TELTATRO.MobileInfrastructure.Core.Identity;
using TELTATRO.MobileInfrastructure.OfflineData.Base;
using TELTATRO.MobileInfrastructure.OfflineData.Commands;
using TELTATRO.MobileInfrastructure.OfflineData.Logging;

namespace TELTATRO.MobileInfrastructure.Tests;

public class Category : TELTATRO.Data.Core.PersistableEntityMinimal
{
}

public class SharedRuleTests
{
    [Fact]
    public async Task RetryPolicies_RetryAsConfigured_AndLogTheRetries()
    {
        var app = TestApp.Start();
        var attempts = 0;
        Task Fail() { attempts++; throw new InvalidOperationException("down"); }

        RetryPolicies.NumberOfRetries = 1;
        BackgroundWorkerPolicies.NumberOfRetries = 1;
        await Assert.ThrowsAsync<InvalidOperationException>(() => RetryPolicies.RetryPolicyGettingData.ExecuteAsync(Fail));
        await Assert.ThrowsAsync<InvalidOperationException>(() => BackgroundWorkerPolicies.RetryPolicyUpdatingData.ExecuteAsync(Fail));
        // Between both policies, Fail ran twice in all, and each call rethrew its
        // InvalidOperationException.
        Assert.Equal(2, attempts);

        // A retry is logged before its wait; with no TenantCode in the context the tenant is "UNKNOWN".
        RetryPolicies.NumberOfRetries = 2;
        BackgroundWorkerPolicies.NumberOfRetries = 2;
        // The context has a logger but no TenantCode or CorrelationID, so the logged retries fall
        // back to UNKNOWN and null.
        var context = new Context { ["Logger"] = app.Get<IErrorLogger>() };
        using var cancel = new CancellationTokenSource();
        var retrying = Task.WhenAll(RetryPolicies.RetryPolicyGettingData.ExecuteAsync((_, _) => Fail(), context, cancel.Token),
            BackgroundWorkerPolicies.RetryPolicyUpdatingData.ExecuteAsync((_, _) => Fail(), context, cancel.Token));
        var store = app.Get<IOfflineLogStore>();
        // Both policies log the same retry message, so two matching entries mean both have reached
        // their first retry wait.
        await TestApp.Until(async () => (await store.GetAll()).Count(e => e.Message == "Failed to update data, retry #1.  down") == 2);
        // Cancelling during the wait ends both executions with a cancellation exception instead of
        // further attempts.
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => retrying);
        BackgroundWorkerPolicies.NumberOfRetries = 3;
        Assert.All((await store.GetAll()).Where(e => e.Message.StartsWith("Failed to update data")), e => Assert.Equal(("UNKNOWN", null), (e.TenantCode, e.CorrelationID)));
        attempts = 0;

        // The first attempt throws HttpRequestException and the second returns sent, so one retry
        // happens and is logged with this policy's own message format.
        var result = await RetryPolicies.RetryPolicyHandlingExceptions.ExecuteAsync(
            _ => ++attempts == 2 ? Task.FromResult("sent") : throw new HttpRequestException("refused"),
            context);

        Assert.Equal("sent", result);
        await TestApp.Until(async () => (await store.GetAll()).Any(e => e.Message == "Failed to send/receive data, retry #1 -- refused"));
    }

    [Fact]
    public void TableNames_AreThePluralisedEntityNames()
    {
        var naming = new MySQLTableNamingScheme();

        // The names are plurals: Site gains an s, and Category's final y becomes ies.
        Assert.Equal(("Sites", "Categories"), (naming.GetTableName<Site>(), naming.GetTableName<Category>()));
    }

    [Fact]
    public void Models_ApplyTheirOwnRules()
    {
        // The tenant code is trimmed in AsDictionary, and CreatedAt is written in round-trip
        // format with the UTC Z suffix.
        var registration = new LocalDeviceRegistration { TenantCode = " acme ", DeviceCode = "dev-1", CreatedAt = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc) };
        Assert.True(registration.IsValid());
        // A registration without a device code is not valid.
        Assert.False(new LocalDeviceRegistration { TenantCode = "acme" }.IsValid());
        Assert.Equal(new Dictionary<string, string> { ["TenantCode"] = "acme", ["DeviceCode"] = "dev-1", ["CreatedAt"] = "2026-01-02T03:04:05.0000000Z" },
            registration.AsDictionary());

        // The response is an error without an access token, and also whenever an error message is
        // set.
        Assert.True(new DeviceAuthResponse().IsError());
        Assert.True(new DeviceAuthResponse { AccessToken = "a", ErrorMessage = "refused" }.IsError());
        Assert.False(new DeviceAuthResponse { AccessToken = "a" }.IsError());
        Assert.Equal("Ann", new DeviceAuthResponseWithUserInfo { FirstName = "Ann" }.FullName);
        Assert.Equal("Ann Lee", new DeviceAuthResponseWithUserInfo { FirstName = "Ann", LastName = "Lee" }.FullName);
        // With a blank first name and no last name, FullName is null rather than empty.
        Assert.Null(new DeviceAuthResponseWithUserInfo { FirstName = " " }.FullName);

        var user = new UserRecord().AddAdditionalField("Shift", "night");
        ((IDictionary<string, object>)user.AdditionalFields)["Shift"] = "day";
        // Writing through the returned dictionary leaves the stored value unchanged. Adding the
        // same key a second time throws.
        Assert.Equal("night", ((IDictionary<string, object>)user.AdditionalFields)["Shift"]);
        Assert.Throws<ArgumentException>(() => user.AddAdditionalField("Shift", "day"));
    }

    [Fact]
    public void WorkItems_AreClaimedOnce_RetriedWhenDue_AndReleasedWhenStalled()
    {
        var item = new GenericHttpWorkItem();

        // A second processor cannot claim an item that is already being processed.
        Assert.True(item.TryClaimForProcessing("p1"));
        Assert.False(item.TryClaimForProcessing("p2"));
        Assert.Equal(("p1", 1), (item.ProcessorID, item.AttemptCount));
        Assert.False(item.TryReleaseIfStalled(TimeSpan.FromMinutes(1)));
        // A negative stall time makes the item count as stalled at once, so it is released back to
        // Queued; the attempt count stays at 1.
        Assert.True(item.TryReleaseIfStalled(TimeSpan.FromMinutes(-1)));
        Assert.Equal(CommandProcessingStatus.Queued, item.Status);

        // A failure with two minutes to wait clears the processor and blocks claims until then.
        // With zero minutes it can be claimed at once, raising the attempts to 2.
        item.MarkAsFailed("refused", minutesToRetry: 2);
        Assert.Equal((CommandProcessingStatus.Failed, "refused", null), (item.Status, item.LastError, item.ProcessorID));
        Assert.False(item.TryClaimForProcessing("p2"));
        item.MarkAsFailed("refused", minutesToRetry: 0);
        Assert.True(item.TryClaimForProcessing("p2"));
        Assert.Equal(2, item.AttemptCount);
    }
}

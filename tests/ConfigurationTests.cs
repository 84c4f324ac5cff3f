/*
 * Integration tests against the shared SQL fixture for business settings, the business logo, the
 * durable release manifest store, the daily celebrations and the English translation table. Most
 * tests create their own users and sales through the TestData and CashierTests helpers. They then
 * act through a service bound to a sign-in token and check each refusal by the single SQL error
 * number the database raises. CounterSaleAsync is the common way to get an issued receipt, which
 * later assertions compare against after settings change. The manifest test runs on its own fresh
 * database, and the translation test only reads schema scripts and the JSON table from disk.
 */
using GalraVia.Inventario.Services;
using Microsoft.Data.SqlClient;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Quarilio.Tests;

[Collection("sql")]
public sealed class ConfigurationTests(SqlFixture db)
{
    string Cs => db.ConnectionString;

    /// <summary>
    /// Assert.Single fails the test if the exception carries more than one error, so each refusal
    /// is expected to come from exactly one THROW, whose number is returned.
    /// </summary>
    static int SqlNumber(SqlException ex) => Assert.Single(ex.Errors.Cast<SqlError>()).Number;

    /// <summary>
    /// Creates a new cashier, opens a shift for them, seeds a product priced at 3 and posts a cash
    /// sale of one unit paid with exactly 3. It returns the sale id together with the cashier, so
    /// callers can read that receipt with the cashier's token.
    /// </summary>
    async Task<(long Sale, CashierTests.Cashier Cashier)> CounterSaleAsync()
    {
        var c = await CashierTests.CashierAsync(Cs);
        var shift = await CashierTests.OpenShiftAsync(Cs, c);
        var product = (await TestData.ProductAsync(Cs, 5, price: 3m)).Id;
        var sale = await new RegisterService(Cs).PostSaleAsync(new RegisterSaleRequest(Guid.NewGuid(), shift, c.Id, c.Name, "EFECTIVO", 3m, [new RegisterLine(product, 1)]));
        return (sale, c);
    }

    // Job 25: the administrator changes the business data once (audited); receipts already issued keep their snapshot.
    [Fact]
    public async Task AdministratorUpdatesBusinessDataOnceAndOldReceiptsKeepTheirSnapshot()
    {
        var admin = await TestData.UserAsync(Cs, manager: true, primaryAdmin: true);
        var token = (await TestData.SignInAsync(Cs, admin.UserName, admin.Password)).Token;
        // The old sale is posted before the update, so its receipt holds the business data as it
        // was then.
        var (oldSale, cashier) = await CounterSaleAsync();
        var reader = new RegisterCashierReadService(Cs, cashier.Token);
        var oldBusiness = (await reader.ReceiptDetailsAsync(oldSale)).Business;

        var settings = new BusinessSettingsService(Cs, token);
        var before = await settings.ReadAsync(admin.Id);
        var name = "Bar " + Guid.NewGuid().ToString("N")[..8];
        var key = Guid.NewGuid();
        await settings.UpdateAsync(key, before.Current.Revision, name, "Calle 1", "809-555-0101", "Gracias por venir", "DO",
            admin.Id, admin.UserName, admin.Password, "Nuevo nombre comercial del local");

        var after = await settings.ReadAsync(admin.Id);
        // Each applied update raises the revision by exactly one, for example from 4 to 5.
        Assert.Equal((name, "Calle 1", before.Current.Revision + 1), (after.Current.Name, after.Current.Address, after.Current.Revision));
        // History[0] must be the entry just written, so the newest audit entry comes first.
        var audit = after.History[0];
        Assert.Equal((before.Current.Name, name, admin.Id, "Nombre " + admin.UserName), (audit.PreviousName, audit.NewName, audit.AdminUserId, audit.AdminName));
        // Reusing the same key with the now outdated revision is refused with 51708 instead of
        // being applied again, even though the other fields differ.
        var replay = await Assert.ThrowsAsync<SqlException>(() => settings.UpdateAsync(key, before.Current.Revision, name, "", "", "", "",
            admin.Id, admin.UserName, admin.Password, "Nuevo nombre comercial del local"));
        Assert.Equal(51708, SqlNumber(replay));
        // A new key with the old revision is refused with 51707, because the stored revision has
        // already moved past it.
        var stale = await Assert.ThrowsAsync<SqlException>(() => settings.UpdateAsync(Guid.NewGuid(), before.Current.Revision, name, "", "", "", "",
            admin.Id, admin.UserName, admin.Password, "Cambio hecho sobre datos viejos"));
        Assert.Equal(51707, SqlNumber(stale));

        // The earlier receipt still shows the old business data, so a receipt keeps its own
        // snapshot rather than reading the current settings.
        Assert.Equal(oldBusiness, (await reader.ReceiptDetailsAsync(oldSale)).Business);
        // A sale made after the update picks up the new name and footer.
        var (newSale, newCashier) = await CounterSaleAsync();
        var fresh = await new RegisterCashierReadService(Cs, newCashier.Token).ReceiptDetailsAsync(newSale);
        Assert.Equal((name, "Gracias por venir"), (fresh.Business, fresh.Footer));

        var health = await settings.HealthAsync(admin.Id);
        // Every sale so far, old and new, must carry a business snapshot.
        Assert.Equal(health.TotalSales, health.SalesWithBusinessSnapshot);
        var integrity = await settings.ReceiptIntegrityAsync(admin.Id);
        // All three integrity counters must be zero after these sales.
        Assert.Equal((0L, 0L, 0L), (integrity.SaleTotalsMismatch, integrity.SalesWithoutLines, integrity.RefundsExceedSale));

        var cashierSettings = new BusinessSettingsService(Cs, cashier.Token);   // not an administrator
        // A cashier's token is refused with 54607 even for a plain read.
        Assert.Equal(54607, SqlNumber(await Assert.ThrowsAsync<SqlException>(() => cashierSettings.ReadAsync(cashier.Id))));
    }

    // Job 25: the logo is replaced compare-and-set on its revision; a receipt keeps the logo it was printed with.
    [Fact]
    public async Task LogoChangesOnlyFromTheCurrentRevisionAndReceiptsKeepTheirLogo()
    {
        // Eight fixed bytes followed by a mark byte, so each saved logo can be told apart.
        byte[] Png(byte mark) => [137, 80, 78, 71, 13, 10, 26, 10, mark];
        var admin = await TestData.UserAsync(Cs, manager: true, primaryAdmin: true);
        // BusinessLogoService takes no token, so it acts through the application session started
        // here.
        await ApplicationSession.StartAsync(admin.UserName, admin.Password, Cs);
        var logos = new BusinessLogoService(Cs);
        var start = await logos.ReadAsync();

        await logos.SaveAsync(Png(1), start.Revision);
        var (sale, cashier) = await CounterSaleAsync();
        await ApplicationSession.StartAsync(admin.UserName, admin.Password, Cs);
        // Each save raises the revision by one, so the second save has to name start.Revision + 1.
        await logos.SaveAsync(Png(2), start.Revision + 1);
        // Saving again from that same revision after it has advanced is refused with 51707, and
        // logo 2 stays in place.
        var stale = await Assert.ThrowsAsync<SqlException>(() => logos.SaveAsync(Png(3), start.Revision + 1));
        Assert.Equal(51707, SqlNumber(stale));
        var current = await logos.ReadAsync();
        Assert.Equal(Png(2), current.Image);
        Assert.Equal(start.Revision + 2, current.Revision);

        // The sale made while logo 1 was current still returns logo 1.
        Assert.Equal(Png(1), (await new RegisterCashierReadService(Cs, cashier.Token).ReceiptDetailsAsync(sale)).Logo);
        // Saving null clears the image, and it still goes through the revision check.
        await logos.SaveAsync(null, start.Revision + 2);
        Assert.Null((await logos.ReadAsync()).Image);
    }

    // Job 3: the durable store of the newest signed release manifest only moves forward.
    [Fact]
    public async Task ReleaseManifestStoreKeepsOnlyTheNewestEnvelope()
    {
        // A fresh database makes the stored manifest start empty, so no other test's envelope can
        // interfere.
        using var fresh = SqlFixture.StartFresh();
        var cs = fresh.ConnectionString;
        Assert.Null(await SqlReleaseManifestStore.ReadDurableAsync(cs));
        Assert.True(await SqlReleaseManifestStore.RememberDurableAsync(cs, [1, 2, 3], new Version(2, 4, 1)));
        // True is still returned for an older version; only the read below shows that the stored
        // envelope did not change.
        Assert.True(await SqlReleaseManifestStore.RememberDurableAsync(cs, [9], new Version(2, 3, 9)));   // older: ignored
        Assert.Equal(new byte[] { 1, 2, 3 }, await SqlReleaseManifestStore.ReadDurableAsync(cs));
        Assert.True(await SqlReleaseManifestStore.RememberDurableAsync(cs, [4, 5], new Version(2, 5, 0)));
        Assert.Equal(new byte[] { 4, 5 }, await SqlReleaseManifestStore.ReadDurableAsync(cs));
        // An 8193-byte envelope is refused with false even though its version is higher, and the
        // stored one stays.
        Assert.False(await SqlReleaseManifestStore.RememberDurableAsync(cs, new byte[8193], new Version(9, 0, 0)));   // above the feed limit
        Assert.Equal(new byte[] { 4, 5 }, await SqlReleaseManifestStore.ReadDurableAsync(cs));

        // A feed that stalls past its ten seconds, before or after its headers, is temporarily unavailable, not a failed check.
        using var key = System.Security.Cryptography.RSA.Create();
        // Both ways of stalling are tried: false never answers at all, while true returns headers
        // whose body never delivers any data.
        foreach (var headers in new[] { false, true })
        {
            // Each check gets its own path under a new temp folder, so the two runs share no
            // files.
            var check = await new ReleaseUpdates(new HttpClient(new StalledFeed(headers)), key,
                Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "latest.json")).CheckAsync(new Version(1, 0, 0));
            // A stalled feed gives no required update and an unverified result instead of an
            // exception.
            Assert.Equal((null, false), (check.RequiredUpdate, check.Verified));
        }
    }

    /// <summary>
    /// Stands in for a feed that never finishes. With headers it returns a response whose stream
    /// reads from a pipe nobody writes to; without headers it waits until the request is cancelled.
    /// </summary>
    sealed class StalledFeed(bool headers) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (headers) return new() { Content = new StreamContent(new System.IO.Pipelines.Pipe().Reader.AsStream()) };
            // An infinite delay ends only when the client gives up and cancels the token, which
            // makes the await throw.
            await Task.Delay(Timeout.Infinite, ct);
            return new();
        }
    }

    // Job 34: the day's celebrations are shown once per user.
    [Fact]
    public async Task CelebrationsOfTheDayAreClaimedOncePerUser()
    {
        var first = await TestData.UserAsync(Cs, register: true);
        var second = await TestData.UserAsync(Cs, register: true);
        var calendar = new CelebrationCalendar(Cs);
        var christmas = new DateOnly(2031, 12, 25);

        // The first claim of a user on that day returns one celebration shared by two countries.
        var today = Assert.Single(await calendar.ClaimTodayAsync((await TestData.SignInAsync(Cs, first.UserName, first.Password)).Token, christmas));
        Assert.Equal(["DO", "US"], today.Countries.Order());
        Assert.Equal("Navidad", today.Title);
        // A new sign-in gives the same user a new token, but claims are kept per user, so a second
        // claim returns nothing.
        var again = (await TestData.SignInAsync(Cs, first.UserName, first.Password)).Token;
        Assert.Empty(await calendar.ClaimTodayAsync(again, christmas));
        // A different user still gets their own claim of the same celebration.
        Assert.Single(await calendar.ClaimTodayAsync((await TestData.SignInAsync(Cs, second.UserName, second.Password)).Token, christmas));
        Assert.Empty(await calendar.ClaimTodayAsync(again, new DateOnly(2031, 3, 3)));
        // A token that belongs to no session is refused with 54607.
        var denied = await Assert.ThrowsAsync<SqlException>(() => calendar.ClaimTodayAsync(Guid.NewGuid(), christmas));
        Assert.Equal(54607, SqlNumber(denied));
    }

    // Job 29: in English mode every refusal of the database reaches the user through Translations.en.json.
    [Fact]
    public void EveryDatabaseRefusalHasItsEnglishText()
    {
        // The translation table lives in a sibling source tree, found relative to the schema
        // folder.
        var table = Path.Combine(SqlFixture.SchemaFolder, "../002_GalraViaInventario/src/GalraVia.Inventario/UI/Translations.en.json");
        var english = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(table))!;
        // Collects the message of every THROW that uses a literal N'...' text in any schema
        // script. The pattern allows doubled quotes inside the message, and Replace turns them
        // back into single ones so they match the JSON keys; for example N'It''s' becomes It's.
        var refusals = Directory.GetFiles(SqlFixture.SchemaFolder, "*.sql")
            .SelectMany(file => Regex.Matches(File.ReadAllText(file), @"THROW\s+\d+\s*,\s*N'((?:[^']|'')*)'").Select(m => m.Groups[1].Value.Replace("''", "'")));
        // Distinct keeps a message from being reported once for each script that throws it.
        var untranslated = refusals.Distinct().Where(message => !english.ContainsKey(message)).ToList();
        Assert.Empty(untranslated);
    }
}

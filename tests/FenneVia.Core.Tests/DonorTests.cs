namespace FenneVia.Core.Tests;

public class DonorTests
{
    /// <summary>
    /// The held state starts with pin OLDPIN and UntilMs 5, so an answer that must leave the state
    /// alone shows up as those two values unchanged.
    /// </summary>
    private static readonly DonorState Held = new("id", "OLDPIN", 5, 6);

    [Fact]
    public void OkAnswerSetsThePinAndTheDateInServerTime()
    {
        // The typed pin is upper-cased and its hyphen dropped before it is stored.
        var (state, status) = Donor.ApplyAnswer(Held, "abcd-1234",
            """{"status":"ok","expDate":"2030-01-02 12:00:00"}""");
        Assert.Equal(DonorStatus.Ok, status);
        Assert.Equal("ABCD1234", state.Pin);
        // The server's 12:00 is stored as 18:00 UTC, and ServerDate turns the stored milliseconds
        // back into the server's 12:00.
        Assert.Equal(new DateTimeOffset(2030, 1, 2, 18, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds(), state.UntilMs);
        Assert.Equal(new DateTime(2030, 1, 2, 12, 0, 0), Donor.ServerDate(state.UntilMs));
    }

    /// <summary>
    /// An inactive answer keeps the typed pin, and invalidPin or limit wipe the pin. Both clear
    /// UntilMs. An invalid answer, a bad date, an unknown status, HTML or no answer at all keep the
    /// held state as it was.
    /// </summary>
    [Theory]
    [InlineData("""{"status":"inactive"}""", DonorStatus.Inactive, "ABCD", 0L)]
    [InlineData("""{"status":"invalidPin"}""", DonorStatus.InvalidPin, "", 0L)]
    [InlineData("""{"status":"limit"}""", DonorStatus.Limit, "", 0L)]
    [InlineData("""{"status":"invalid"}""", DonorStatus.Invalid, "OLDPIN", 5L)]
    [InlineData("""{"status":"ok","expDate":"soon"}""", DonorStatus.Offline, "OLDPIN", 5L)]
    [InlineData("""{"status":"later"}""", DonorStatus.Offline, "OLDPIN", 5L)]
    [InlineData("<html>", DonorStatus.Offline, "OLDPIN", 5L)]
    [InlineData(null, DonorStatus.Offline, "OLDPIN", 5L)]
    public void EachAnswerChangesTheStateItsOwnWay(string? answer, DonorStatus expected, string pin, long until)
    {
        var (state, status) = Donor.ApplyAnswer(Held, "abcd", answer);
        Assert.Equal(expected, status);
        Assert.Equal((pin, until), (state.Pin, state.UntilMs));
    }

    [Fact]
    public void FreeLimitsAndRecheckTimes()
    {
        // A free user may create a list only while none exist; a donor has no such limit.
        Assert.True(Donor.CanCreateList(0, false));
        Assert.False(Donor.CanCreateList(1, false));
        Assert.True(Donor.CanCreateList(5, true));
        // With no check yet (0) a check is always due. One hour later it is not due (3,600,000
        // ms), and one day later it is (86,400,000 ms).
        Assert.True(Donor.CheckDue(0, 1000));
        Assert.False(Donor.CheckDue(1000, 1000 + 3_600_000));
        Assert.True(Donor.CheckDue(1000, 1000 + 86_400_000));
        // Free users get MQ sung audio. Enhanced notes give HQ until the donation is active, then
        // EHD.
        Assert.Equal("MQ", Donor.StreamAudioQuality(Globals.Cantado, "es", false));
        Assert.Equal("HQ", Donor.NotesStreamQuality(wantsEnhanced: true, active: false));
        Assert.Equal("EHD", Donor.NotesStreamQuality(wantsEnhanced: true, active: true));
        // Spaces and hyphens are dropped, letters upper-cased, and the rest regrouped in fours: "
        // ab cd12-34 " gives "ABCD-1234".
        Assert.Equal("ABCD-1234", Donor.FormatPin(" ab cd12-34 "));
    }
}

/// <summary>
/// These tests set a process-wide environment variable, so they share an xUnit collection and never
/// run in parallel with each other.
/// </summary>
[Collection("api")]
public class DonorServiceTests
{
    private static TestServer Answering(string json)
    {
        var server = TestServer.Text((_, _) => (200, json));
        Environment.SetEnvironmentVariable("HIMNARIO_API_URL", server.Url + "/");
        return server;
    }

    [Fact]
    public async Task RedeemAsksTheServerAndSavesADonation()
    {
        using var temp = new TempFolder();
        var settings = temp.Settings();
        using var server = Answering("""{"status":"ok","expDate":"2099-12-31 23:59:59"}""");

        var status = await DonorService.RedeemAsync(settings, "abcd-1234");

        Assert.Equal(DonorStatus.Ok, status);
        Assert.True(AppSettings.Load(temp.File("settings.json")).IsDonor);
        var (path, body) = Assert.Single(server.Requests);
        Assert.Equal("/methods/?method=redeemDesktopPin", path);
        Assert.Contains("pin=ABCD1234", body);
        Assert.Contains("desktopId=" + settings.DonorDesktopId, body);
        // The raw app auth value never appears in the body; only an appKeySecure field of at least
        // 40 base64 characters does.
        Assert.DoesNotContain(Globals.AppAuth, body);
        Assert.Matches("appKeySecure=[A-Za-z0-9+/=]{40,}", body);
    }

    [Fact]
    public async Task InvalidPinIsWipedAndARecheckThenAsksNothing()
    {
        using var temp = new TempFolder();
        var settings = temp.Settings();
        settings.DonorState = settings.DonorState with { Pin = "ABCD1234" };
        using var server = Answering("""{"status":"invalidPin"}""");

        Assert.Equal(DonorStatus.InvalidPin, await DonorService.RecheckAsync(settings));
        Assert.Equal("", settings.DonorState.Pin);
        Assert.True(settings.DonorState.LastCheckMs > 0);
        // Once the pin is wiped, even a forced recheck returns null without sending a request.
        Assert.Null(await DonorService.RecheckAsync(settings, force: true));
        Assert.Single(server.Requests);
    }

    [Fact]
    public async Task RecheckWaitsADayUnlessForced()
    {
        using var temp = new TempFolder();
        var settings = temp.Settings();
        settings.DonorState = settings.DonorState with { Pin = "ABCD1234", LastCheckMs = Donor.NowMs() };
        using var server = Answering("""{"status":"inactive"}""");

        Assert.Null(await DonorService.RecheckAsync(settings));
        Assert.Empty(server.Requests);
        Assert.Equal(DonorStatus.Inactive, await DonorService.RecheckAsync(settings, force: true));
        Assert.Equal("ABCD1234", settings.DonorState.Pin);
    }

    [Fact]
    public async Task ServerDownIsOfflineAndKeepsTheCheckDue()
    {
        using var temp = new TempFolder();
        var settings = temp.Settings();
        // Disposing the server before the call leaves a URL nothing listens on, so the request
        // fails.
        var server = Answering("{}");
        server.Dispose();

        Assert.Equal(DonorStatus.Offline, await DonorService.RedeemAsync(settings, "ABCD1234"));
        // An offline answer leaves LastCheckMs at 0, so the check stays due.
        Assert.Equal(0, settings.DonorState.LastCheckMs);
        Assert.False(settings.IsDonor);
    }

    [Fact]
    public async Task InputWithoutLettersOrDigitsIsEmptyAndNeverSent()
    {
        using var temp = new TempFolder();
        var settings = temp.Settings();
        using var server = Answering("""{"status":"ok","expDate":"2099-12-31 23:59:59"}""");

        // " -- " has no letters or digits, so it counts as empty and nothing is sent.
        Assert.Equal(DonorStatus.Empty, await DonorService.RedeemAsync(settings, " -- "));
        Assert.Empty(server.Requests);
    }
}

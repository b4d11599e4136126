using System;
using System.Collections.Generic;
using System.Linq;
using SkinClubGiveawayDesktop;
using Xunit;

public class GiveawayInfoTests
{
    [Fact]
    public void SlugIsSixDigitsBetweenSlashesBeforeAQueryOrTheEnd()
    {
        Assert.Equal("123456", GiveawayInfo.UrlSlug("https://a.example/g/123456?x=1"));
        Assert.Equal("123456", GiveawayInfo.UrlSlug("https://a.example/g/123456/more"));
        Assert.Equal("654321", GiveawayInfo.UrlSlug("https://a.example/g/1234567/654321"));
        Assert.Null(GiveawayInfo.UrlSlug("https://a.example/g/123456x"));
        Assert.Null(GiveawayInfo.UrlSlug("https://a.example/g/12345/"));
        Assert.Null(GiveawayInfo.UrlSlug(" "));
    }

    [Fact]
    public void EntryCodesNeedTheLpShapeOnDatedLinksAndADashIsNoCode()
    {
        const string Dated = "https://a.example/g/150326", Undated = "https://a.example/g/latest";
        Assert.False(GiveawayInfo.HasCode(" - "));
        Assert.False(GiveawayInfo.HasCode(null));
        Assert.True(GiveawayInfo.IsEntryCodeFor(" lp-abc-999999 ", Dated));
        Assert.False(GiveawayInfo.IsEntryCodeFor("ABC-150326", Dated));
        Assert.True(GiveawayInfo.IsEntryCodeFor("ABC", Undated));
        Assert.False(GiveawayInfo.IsEntryCodeFor("-", Undated));
        Assert.Equal(" LP-X-150326", GiveawayInfo.EntryCodeOrDash(" LP-X-150326", Dated));
        Assert.Equal("-", GiveawayInfo.EntryCodeOrDash("SPRING", Dated));
    }

    [Fact]
    public void DatesAreDdMMyyAndImpossibleDatesAreMinValue()
    {
        Assert.Equal(new DateTime(2026, 3, 15), GiveawayInfo.GiveawayDate("https://a.example/g/150326"));
        Assert.Equal(DateTime.MinValue, GiveawayInfo.GiveawayDate("https://a.example/g/310226"));
        Assert.Equal(DateTime.MinValue, GiveawayInfo.GiveawayDate("https://a.example/g/x"));
    }

    [Fact]
    public void HostKeysDropWwwAndNonUrlsKeepTheirLowercasedText()
    {
        Assert.Equal("alpha.example", GiveawayInfo.HostKey("https://WWW.Alpha.example/g/150326"));
        Assert.Equal("not a link", GiveawayInfo.HostKey("Not A Link"));
        Assert.Equal("", GiveawayInfo.HostKey(null));
    }

    [Fact]
    public void FirstSeenEndedIsAMonthAfterTheDateUnlessThatIsStillAhead()
    {
        DateTime now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        DateTime ended = GiveawayInfo.FirstSeenEnded("https://a.example/g/310126", now);
        Assert.Equal(new DateTime(2026, 2, 28), ended);
        Assert.Equal(DateTimeKind.Utc, ended.Kind);
        Assert.Equal(now, GiveawayInfo.FirstSeenEnded("https://a.example/g/200526", now));
        Assert.Equal(now, GiveawayInfo.FirstSeenEnded("https://a.example/g/none", now));
    }

    [Fact]
    public void RecencyPrefersHistorySinceThenLastChecked()
    {
        Assert.Equal(new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc),
            GiveawayInfo.Recency(new GiveawayItem { HistorySince = "2026-01-02T00:00:00Z", LastChecked = "2026-05-01T00:00:00Z" }));
        Assert.Equal(new DateTime(2026, 5, 1, 0, 0, 0, DateTimeKind.Utc),
            GiveawayInfo.Recency(new GiveawayItem { HistorySince = "soon", LastChecked = "2026-05-01T02:00:00+02:00" }));
        Assert.Equal(DateTime.MinValue, GiveawayInfo.Recency(new GiveawayItem()));
    }

    [Fact]
    public void LatestPerCreatorKeepsTheNewestLinkPerHostAndTheFirstOnATie()
    {
        GiveawayItem alphaOld = new GiveawayItem { Url = "https://alpha.example/g/010326", LastChecked = "2026-04-01T00:00:00Z" };
        GiveawayItem alphaNew = new GiveawayItem { Url = "https://www.alpha.example/g/020326" };
        GiveawayItem betaDated = new GiveawayItem { Url = "https://beta.example/g/010126" };
        GiveawayItem betaUndated = new GiveawayItem { Url = "https://beta.example/g/live", LastChecked = "2026-04-01T00:00:00Z" };
        GiveawayItem gammaOld = new GiveawayItem { Url = "https://gamma.example/a", LastChecked = "2026-01-01T00:00:00Z" };
        GiveawayItem gammaNew = new GiveawayItem { Url = "https://gamma.example/b", HistorySince = "2026-02-01T00:00:00Z" };
        GiveawayItem deltaFirst = new GiveawayItem { Url = "https://delta.example/a" };
        GiveawayItem deltaSecond = new GiveawayItem { Url = "https://delta.example/b" };
        List<GiveawayItem> kept = GiveawayInfo.LatestPerCreator(new[] { alphaOld, alphaNew, betaDated, betaUndated, gammaOld, gammaNew, deltaFirst, deltaSecond });
        Assert.Equal(new[] { alphaNew, betaDated, gammaNew, deltaFirst }, kept);
    }

    [Fact]
    public void RepairResetsBadCodesAndRestoresEndedOnesInOnePass()
    {
        AppData data = new AppData { Items = {
            new GiveawayItem { Url = "https://alpha.example/g/150326", Status = "active", PromoCode = "LP-AB-CD-150326", MinimumDeposit = "$5" },
            new GiveawayItem { Url = "https://www.alpha.example/g/010226", Status = "Ended", PromoCode = "OLD-010226", MinimumDeposit = "$5" },
            new GiveawayItem { Url = "https://beta.example/g/010226", Status = "ended", PromoCode = "SPRING", MinimumDeposit = "$5" },
            new GiveawayItem { Url = "https://gamma.example/live", Status = "ended", PromoCode = "ANY" },
            null } };
        Assert.True(GiveawayInfo.RepairEntryCodes(data));
        Assert.Equal("LP-AB-CD-150326", data.Items[0].PromoCode);
        Assert.Equal("LP-AB-CD-010226", data.Items[1].PromoCode);
        Assert.Equal("-", data.Items[1].MinimumDeposit);
        Assert.Equal("-", data.Items[2].PromoCode);
        Assert.Equal("$5", data.Items[2].MinimumDeposit);
        Assert.Equal("ANY", data.Items[3].PromoCode);
        Assert.False(GiveawayInfo.RepairEntryCodes(data));
    }
}

/*
 * Rules the licence jobs rest on: a saved token is checked again at start, unreadable tokens are
 * refused rather than thrown on, and the trial window's own edges and default date.
 */
using System.Globalization;
using FortuneKit.Licensing;

namespace WesternAstroPro.Tests.Licensing;

[Collection("LicenseCli")]
public sealed class LicenseRuleTests : IDisposable
{
    private readonly LicenseSeller _seller = new();

    public void Dispose() => _seller.Dispose();

    [Fact]
    public void SavedTokenCopiedFromAnotherPcReadsAsTrial()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_seller.TokenPath)!);
        File.WriteAllText(_seller.TokenPath, _seller.Issue(LicenseSeller.RequestCode("OTHER-PC|someone")));

        var status = new GetLicenseStatusUseCase(_seller.Manager()).Execute();

        Assert.False(status.IsActivated);
        Assert.Contains("別のPC", status.Detail);
    }

    [Theory]
    [InlineData("")]
    [InlineData("no-dot")]
    [InlineData("a.b.c")]
    [InlineData("e30.not*base64")]
    public void UnreadableTokensAreRefused(string token)
    {
        var status = new ActivateLicenseUseCase(_seller.Manager()).Execute(token);

        Assert.False(status.IsActivated);
        Assert.False(File.Exists(_seller.TokenPath));
    }

    [Fact]
    public void TrialWindowKeepsItsOtherEdgesAndDefaultDate()
    {
        Assert.True(TrialInputPolicy.IsAllowed(TrialInputPolicy.WindowEnd));
        Assert.False(TrialInputPolicy.IsAllowed(TrialInputPolicy.WindowStart.AddDays(-1)));
        // ApplyTrialRestrictions resets a refused date to DefaultDate, the app's sample subject.
        Assert.True(TrialInputPolicy.IsAllowed(TrialInputPolicy.DefaultDate));
        Assert.Contains(TrialInputPolicy.WindowStart.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture), TrialInputPolicy.RangeNotice);
    }
}

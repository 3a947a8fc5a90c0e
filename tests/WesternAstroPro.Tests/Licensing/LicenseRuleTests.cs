/*
 * Rules the licence jobs rest on: a saved token is checked again at start, and unreadable tokens
 * are refused rather than thrown on.
 */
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
    [InlineData("a.b.c")]
    [InlineData("e30.not*base64")]
    public void UnreadableTokensAreRefused(string token)
    {
        var status = new ActivateLicenseUseCase(_seller.Manager()).Execute(token);

        Assert.False(status.IsActivated);
        Assert.False(File.Exists(_seller.TokenPath));
    }
}

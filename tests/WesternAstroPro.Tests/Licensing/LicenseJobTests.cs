/*
 * The licence jobs of the app and the seller: a request code answered with a token activates and
 * stays activated; foreign, altered and other-machine tokens are refused; a batch token activates
 * on any PC; with no token the app is the trial, whose birth-date window holds.
 */
using System.Buffers.Text;
using System.Globalization;
using System.Text;
using FortuneKit.Licensing;
using WesternAstroPro.Desktop;

namespace WesternAstroPro.Tests.Licensing;

[Collection("LicenseCli")]
public sealed class LicenseJobTests : IDisposable
{
    private const string OtherPc = "OTHER-PC|someone";
    private readonly LicenseSeller _seller = new();

    public void Dispose() => _seller.Dispose();

    [Fact]
    public void RequestCodeTokenActivatesIsSavedAndReadAtNextStart()
    {
        var token = _seller.Issue(LicenseSeller.RequestCode());

        var status = new ActivateLicenseUseCase(_seller.Manager()).Execute(token);

        Assert.True(status.IsActivated, status.Detail);
        Assert.Equal(token, File.ReadAllText(_seller.TokenPath));
        Assert.True(new GetLicenseStatusUseCase(_seller.Manager()).Execute().IsActivated);
    }

    [Fact]
    public void ForeignAlteredAndOtherMachineTokensAreRefusedWithTheirReasonAndNotSaved()
    {
        using var stranger = new LicenseSeller();
        var foreign = stranger.Issue(LicenseSeller.RequestCode());
        var genuine = _seller.Issue(LicenseSeller.RequestCode());
        // Unbind the genuine token from its PC by rewriting the payload and keeping the signature.
        var parts = genuine.Split('.');
        var json = Encoding.UTF8.GetString(Base64Url.DecodeFromChars(parts[0]));
        var unbound = json.Replace(json[json.IndexOf("\"machineHashes\"")..(json.IndexOf(']') + 1)], "\"machineHashes\":[]");
        var altered = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(unbound)) + "." + parts[1];
        var activate = new ActivateLicenseUseCase(_seller.Manager());

        var foreignStatus = activate.Execute(foreign);
        var alteredStatus = activate.Execute(altered);
        var otherPcStatus = new ActivateLicenseUseCase(_seller.Manager(() => OtherPc)).Execute(genuine);

        Assert.NotEqual(json, unbound);
        Assert.False(foreignStatus.IsActivated || alteredStatus.IsActivated || otherPcStatus.IsActivated);
        Assert.Contains("署名", foreignStatus.Detail);
        Assert.Contains("署名", alteredStatus.Detail);
        Assert.Contains("別のPC", otherPcStatus.Detail);
        Assert.False(File.Exists(_seller.TokenPath));
    }

    [Fact]
    public void BatchTokenActivatesOnAnyPc()
    {
        var tsv = Path.Combine(_seller.Dir, "keys.tsv");
        LicenseCli.GenerateBatch(_seller.PrivateKeyPath, 2, tsv, "WAP");
        var row = File.ReadAllLines(tsv)[2].Split('\t');

        var status = new ActivateLicenseUseCase(_seller.Manager(() => OtherPc)).Execute(row[1]);

        Assert.True(status.IsActivated, status.Detail);
        Assert.Contains("WAP-00002", status.Detail);
    }

    [Fact]
    public void WithoutTokenTheStatusIsTrialAndTheTrialWindowHolds()
    {
        var status = new GetLicenseStatusUseCase(_seller.Manager()).Execute();

        Assert.False(status.IsActivated);
        Assert.Contains("体験版", status.Detail);
        // Both ends of the window are allowed, the days beyond them are not.
        Assert.True(TrialInputPolicy.IsAllowed(TrialInputPolicy.WindowStart) && TrialInputPolicy.IsAllowed(TrialInputPolicy.WindowEnd));
        Assert.False(TrialInputPolicy.IsAllowed(TrialInputPolicy.WindowStart.AddDays(-1)) || TrialInputPolicy.IsAllowed(TrialInputPolicy.WindowEnd.AddDays(1)));
        Assert.Contains(TrialInputPolicy.WindowEnd.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture), TrialInputPolicy.OutOfRangeMessage);
    }
}

using SwiftPack.Views;
using Xunit;

namespace SwiftPack.Tests;

/// <summary>The licence jobs, through LicenseClient as the sign-in windows and the heartbeat call it.</summary>
[Collection("Licence server")]
public class LicenceTests
{
    public LicenceTests(LicenceServerFixture server) { }

    [Fact]
    public async Task SignIn_IsRefused_AndTheServerMessageReachesTheResult()
    {
        // As LoginWindow.BtnLogin_Click calls it.
        LicenseResult r = await LicenseClient.LoginAsync("someone@example.com", "secret", false);

        Assert.NotEqual(LicenseStatus.Ok, r.Status);
        Assert.NotEqual(LicenseStatus.ServerUnreachable, r.Status);
        Assert.Null(r.Token);
        Assert.Contains("refused 'login'", r.Message);
    }

    [Fact]
    public async Task RegisterAndVerify_AreRefused()
    {
        // As LoginWindow's registration and CodeVerificationWindow's submit and resend call them.
        LicenseResult register = await LicenseClient.RegisterAsync("someone@example.com", "Secret123!");
        LicenseResult verify = await LicenseClient.VerifyAsync("someone@example.com", "123456");

        Assert.NotEqual(LicenseStatus.Ok, register.Status);
        Assert.Contains("refused 'register'", register.Message);
        Assert.NotEqual(LicenseStatus.Ok, verify.Status);
        Assert.Contains("refused 'verify'", verify.Message);
    }

    [Fact]
    public async Task Heartbeat_ReportsTheRefusal()
    {
        // As LicenseHeartbeat's tick calls it: a refused heartbeat locks the session.
        LicenseStatus status = await LicenseClient.HeartbeatAsync("someone@example.com", "instance-1");

        Assert.Equal(LicenseStatus.TrialExpired, status);
    }
}

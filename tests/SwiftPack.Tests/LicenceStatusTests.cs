/*
 * Checks how LicenseClient.ForgotAsync turns the licence server's HTTP status codes into
 * LicenseStatus values and messages. It takes the server URL from the shared collection fixture
 * and answers each request itself through an HttpListener.
 */
using System.Net;
using System.Text;
using SwiftPack.Views;
using Xunit;

namespace SwiftPack.Tests;

/// <summary>How LicenseClient maps the server's other answers, which the sign-in windows show.</summary>
[Collection("Licence server")]
public class LicenceStatusTests(LicenceServerFixture server)
{
    [Fact]
    public async Task ServerAnswers_MapToTheirStatus_AndAServerFaultShowsNoRawText()
    {
        // A second listener on the stand-in's port takes /api/forgot and answers with the code asked for.
        using var listener = new HttpListener();
        listener.Prefixes.Add(server.Url + "/api/forgot/");
        listener.Start();
        async Task<LicenseResult> Answer(int code, string body)
        {
            // The call is started before waiting on the listener, because a context arrives only
            // once the client sends. Awaiting the call first would hang until the timeout.
            Task<LicenseResult> call = LicenseClient.ForgotAsync("someone@example.com");
            var ctx = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
            ctx.Response.StatusCode = code;
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.OutputStream.Write(bytes);
            ctx.Response.Close();
            return await call;
        }

        Assert.Equal(LicenseStatus.InvalidCredentials, (await Answer(401, "{\"message\":\"Wrong password.\"}")).Status);
        Assert.Equal(LicenseStatus.SeatConflict, (await Answer(409, "{}")).Status);
        Assert.Equal(LicenseStatus.NotVerified, (await Answer(423, "{}")).Status);
        // A 503 becomes unreachable with an empty message, so exception text in the body never
        // reaches the user. An unmapped code such as 418 gives a generic message with the code,
        // and a non-JSON body does not break the call.
        LicenseResult fault = await Answer(503, "{\"message\":\"System.Exception at line 12\"}");
        Assert.Equal((LicenseStatus.ServerUnreachable, ""), (fault.Status, fault.Message));
        LicenseResult other = await Answer(418, "not json");
        Assert.Equal((LicenseStatus.Error, "Server error (418)."), (other.Status, other.Message));
    }
}

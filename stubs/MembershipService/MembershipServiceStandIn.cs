// STAND-IN, not the real service. The Lanlemex account and billing service (sign-in, plans,
// payment, paid licence and free-trial receipts) behind MembershipBridgeClient cannot be had in
// this build. This stand-in answers every request as a service that is not open: nobody is signed
// in, nothing is paid, no plan is offered, no order can be created, no licence attestation and no
// trial receipt is ever issued. The licence gate therefore always refuses. It makes no keys and
// lets no feature through.
using System.Text.Json.Nodes;

namespace ValdeNo.App.Wpf.Membership;

internal sealed class MembershipServiceStandIn : IMembershipService
{
    private const string NotOpenText = "会员服务暂未开放。";

    public Task<string?> SendAsync(string requestLine, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var command = (JsonNode.Parse(requestLine)?["command"] as JsonValue)?.GetValue<string>();

        // "state" is answered as a normal reply of a service that is closed; every other command
        // (sign-in, orders, payment, attest, check_use, consume_trial, release_trial, check_update)
        // is refused.
        var reply = new JsonObject
        {
            ["ok"] = command == "state",
            ["state"] = new JsonObject
            {
                ["available"] = false,
                ["signedIn"] = false,
                ["authorized"] = false,
                ["status"] = "未登录",
                ["expiry"] = "—",
                ["devices"] = new JsonArray(),
                ["plans"] = new JsonArray()
            }
        };
        if (command != "state")
        {
            reply["error"] = NotOpenText;
        }

        return Task.FromResult<string?>(reply.ToJsonString());
    }

    public void Dispose()
    {
    }
}

/*
 * Starts the account server on a free loopback port with a fresh store file, drives its register
 * and login routes over HTTP, then checks the tickets it issued by calling the server object
 * directly.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using NomadGame.Multiplayer;
using Newtonsoft.Json;
using Xunit;

public class AccountTests
{
    // The account service the dedicated server starts: register, refuse the same name, log in, refuse a wrong
    // password, and a ticket it issued is taken once.
    [Fact]
    public void RegistersLogsInAndConsumesTicketsOnce()
    {
        // A new GUID-named directory on each run keeps accounts from earlier runs out of this
        // store; the final assert shows the server writes the file there.
        string store = Path.Combine(Path.GetTempPath(), "nomad-accounts-" + Guid.NewGuid().ToString("N"), "accounts.json");
        int port = Nomad.Tests.NetworkTests.FreePort();
        using var server = new RangerAccountServer(store);
        server.Start(port);
        using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port + "/auth/") };

        (HttpStatusCode status, RangerAccountServer.Reply reply) Post(string route, string name, string password)
        {
            var body = new StringContent(JsonConvert.SerializeObject(new { name, password }), Encoding.UTF8, "application/json");
            // Blocking on Result keeps the helper synchronous; the body is parsed as a Reply
            // whatever the status code is.
            var response = http.PostAsync(route, body).Result;
            return (response.StatusCode, JsonConvert.DeserializeObject<RangerAccountServer.Reply>(response.Content.ReadAsStringAsync().Result));
        }

        var registered = Post("register", "pilot1", "correct-horse");
        Assert.Equal(HttpStatusCode.OK, registered.status);
        Assert.True(registered.reply.ok);
        // The name differs from the registered one only in letter case and is still refused with
        // Conflict, so names are matched case-insensitively.
        Assert.Equal(HttpStatusCode.Conflict, Post("register", "PILOT1", "another-pass").status);
        Assert.Equal(HttpStatusCode.Unauthorized, Post("login", "pilot1", "wrong-password").status);
        var login = Post("login", "pilot1", "correct-horse");
        Assert.Equal(HttpStatusCode.OK, login.status);

        Assert.False(server.ConsumeTicket("pilot1", registered.reply.ticket)); // a new login replaces the older ticket
        // A valid ticket presented under another name is refused, so each ticket is bound to the
        // name that logged in; the next line shows this refusal does not use the ticket up.
        Assert.False(server.ConsumeTicket("pilot2", login.reply.ticket));
        Assert.True(server.ConsumeTicket("pilot1", login.reply.ticket));
        Assert.False(server.ConsumeTicket("pilot1", login.reply.ticket));
        Assert.True(File.Exists(store));
    }
}

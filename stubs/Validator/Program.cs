// Stand-in for the validator web service that settles a bet: answers GET finalize at Constants.VALIDATOR_URL_DEV,
// prints the settlement, and refuses a request that lacks one of its parameters.
using System;
using System.IO;
using System.Linq;
using System.Net;

string[] parameters = { "gameAddress", "winnerPublicKey", "winnerUsername", "wager", "game_id", "loserUsername", "masterScore", "clientScore", "masterId", "clientId" };
HttpListener listener = new HttpListener();
listener.Prefixes.Add(Constants.VALIDATOR_URL_DEV);
listener.Start();
Console.WriteLine("Validator listening on " + Constants.VALIDATOR_URL_DEV);
while (true)
{
    HttpListenerContext context = listener.GetContext();
    var query = context.Request.QueryString;
    string missing = parameters.FirstOrDefault(p => query[p] == null);
    int status = context.Request.Url.AbsolutePath != "/finalize" ? 404 : missing != null ? 400 : 200;
    string answer = status switch
    {
        404 => "no such path",
        400 => "missing parameter " + missing,
        _ => $"game {query["game_id"]} at {query["gameAddress"]}: {query["winnerUsername"]} ({query["winnerPublicKey"]}) wins {query["wager"]} units of 1e-8 "
            + $"from {query["loserUsername"]}; scores {query["masterId"]} {query["masterScore"]}, {query["clientId"]} {query["clientScore"]}"
    };
    context.Response.StatusCode = status;
    Console.WriteLine(status + " " + answer);
    using (StreamWriter writer = new StreamWriter(context.Response.OutputStream))
    {
        writer.Write(answer);
    }
}

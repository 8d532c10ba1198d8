/*
 * Forwards a request outside /_app to the selected server and streams the answer back. It copies
 * the method, path, query, body and all but hop headers, and sends them through the stored client.
 * The client and the server entry are read together under _sync, so a concurrent switch cannot
 * pair one selection's client with another's URL. A failed send is classified, stored in
 * _lastError, logged and passed to Fail. Fail redirects page loads to /_app/ and answers other
 * requests with a 502 JSON error.
 */
namespace VelvaRex;

public sealed partial class LocalGateway
{
    // ---------------------------------------------------------------- zrcadlení serveru

    /// <summary>Přepošle požadavek mimo /_app na vybraný server přes klienta s připnutým otiskem.</summary>
    async Task Forward(HttpContext ctx)
    {
        HttpClient? client;
        ServerEntry? cur;
        lock (_sync) { client = _client; cur = _current; }
        var req = ctx.Request;
        // Stránka se vrátí do rozhraní aplikace, ostatní požadavky dostanou chybu.
        Task Fail(string message)
        {
            // Page loads are redirected to the app UI. Anything else gets a 502 JSON error. For
            // example, a GET /api/status with no server selected gets {success:false,
            // message:"noServer"}.
            if (!WantsHtml(req)) return Json(ctx, 502, new { success = false, message });
            ctx.Response.Redirect("/_app/");
            return Task.CompletedTask;
        }
        if (client == null || cur == null) { await Fail("noServer"); return; }

        using var msg = new HttpRequestMessage(new HttpMethod(req.Method), cur.Url + req.Path + req.QueryString);
        // Content is attached only when there is a declared length or chunked encoding, so a
        // bodiless GET goes out with no content.
        if (req.ContentLength > 0 || req.Headers.ContainsKey("Transfer-Encoding"))
            msg.Content = new StreamContent(req.Body);
        foreach (var h in req.Headers)
        {
            // Hop headers are skipped. Headers the request collection refuses, such as
            // Content-Type, go to the content headers instead, and they are dropped when there is
            // no content.
            if (HopHeaders.Contains(h.Key)) continue;
            if (!msg.Headers.TryAddWithoutValidation(h.Key, (IEnumerable<string?>)h.Value))
                msg.Content?.Headers.TryAddWithoutValidation(h.Key, (IEnumerable<string?>)h.Value);
        }

        HttpResponseMessage resp;
        try
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body streams
            // through without being buffered. RequestAborted cancels the upstream call when the
            // browser goes away.
            resp = await client.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ctx.RequestAborted);
        }
        catch (HttpRequestException ex)
        {
            var error = FailureKind(ex);
            // The state API reads _lastError, so a pin mismatch shows up there as "cert".
            lock (_sync) _lastError = error;
            Log.Write($"Server {cur.Url} nedostupný ({error}): {Inner(ex).Message}");
            await Fail(error);
            return;
        }

        using (resp)
        {
            // The status must be set before anything is written, because the first write starts
            // the response.
            ctx.Response.StatusCode = (int)resp.StatusCode;
            // Header values replace any existing ones rather than being appended to them.
            foreach (var h in resp.Headers.Concat(resp.Content.Headers))
                if (!HopHeaders.Contains(h.Key)) ctx.Response.Headers[h.Key] = h.Value.ToArray();
            await using var body = await resp.Content.ReadAsStreamAsync(ctx.RequestAborted);
            await body.CopyToAsync(ctx.Response.Body, ctx.RequestAborted);
        }
    }
}

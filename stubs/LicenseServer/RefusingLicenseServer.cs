// Stand-in for the licence server that BatchPrinter's LicenseService calls
// (GET <base>/?slm_action=slm_check|slm_activate|slm_deactivate&...). It knows no key and has no
// switch that makes one valid: every request gets HTTP 200 and {"result":"error","message":"..."}.
using System.Net;
using System.Text;
using System.Text.Json;

namespace LicenseServer;

public static class RefusingLicenseServer
{
    public const string DefaultUrl = "http://127.0.0.1:8090/";

    /// <summary>
    /// Starts listening on the given URL prefix and answers in the background until the returned
    /// listener is closed.
    /// </summary>
    public static HttpListener Start(string url)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        _ = Task.Run(() => ServeAsync(listener));
        return listener;
    }

    private static async Task ServeAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }

            var action = context.Request.QueryString["slm_action"] ?? "(no slm_action)";
            var body = JsonSerializer.Serialize(new
            {
                result = "error",
                message = $"The licence server stand-in refuses {action}: it knows no licence key."
            });
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = 200;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }
}

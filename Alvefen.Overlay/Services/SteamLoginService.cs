/*
 * Signs the overlay in through the system browser and a one-shot loopback HTTP listener.
 * LoginAndGetExchangeCodeAsync picks a free loopback port, starts an HttpListener on its
 * /callback/ path, then opens the backend's start URL with that callback as returnUrl. It waits
 * for the first request or three minutes, whichever comes first. It answers that request with a
 * localized status page whose texts are HTML-encoded one key at a time, then returns the request's
 * code query value or throws. The listener is stopped in the finally block whether the wait
 * succeeded, timed out or threw.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Alvefen.Overlay.Services;

/// <summary>
/// Overlay sign-in opens the real system browser. The loopback listener is a local completion
/// endpoint only: it receives the backend's callback and answers with a small status page.
/// </summary>
public class SteamLoginService
{
    /// <summary>
    /// Upper bound on the browser round-trip; the login method races a Task.Delay of this length
    /// against the listener.
    /// </summary>
    private static readonly TimeSpan LoginTimeout = TimeSpan.FromMinutes(3);

    // Localized page text, HTML-encoded once.
    internal static string Html(string key) => WebUtility.HtmlEncode(Loc.T(key));

    /// <summary>
    /// Opens the system browser, waits for the backend login callback and returns the auth code.
    /// The listener is stopped in every case.
    /// </summary>
    public async Task<string> LoginAndGetExchangeCodeAsync(string apiBaseUrl, CancellationToken ct)
    {
        // The port is found and the listener started before the browser opens, so a fast callback
        // cannot reach a port that nobody is listening on yet.
        var port = GetFreeLoopbackPort();
        // The trailing slash matters because HttpListener prefixes must end in '/'. The same
        // string is sent as returnUrl, so the backend calls back exactly the registered prefix.
        var callback = $"http://127.0.0.1:{port}/callback/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(callback);
        listener.Start();
        try
        {
            var authUrl = apiBaseUrl.TrimEnd('/') + "/api/v1/auth/steam/start?returnUrl=" + Uri.EscapeDataString(callback);
            // UseShellExecute hands the URL to the shell, which opens it in the default browser;
            // without it the URL would be treated as a file to run.
            Process.Start(new ProcessStartInfo(authUrl) { UseShellExecute = true });
            // Only one request is awaited; whatever arrives first on the callback path is taken as
            // the result.
            var contextTask = listener.GetContextAsync();
            var timeoutTask = Task.Delay(LoginTimeout, ct);
            // If ct is cancelled, the delay task ends as cancelled and wins the race, so
            // cancellation also surfaces as this TimeoutException rather than
            // OperationCanceledException.
            var completed = await Task.WhenAny(contextTask, timeoutTask);
            if (completed == timeoutTask)
                throw new TimeoutException(Loc.T("Ov_SteamLogin_Timeout"));
            // contextTask has already completed here; awaiting it yields the context or rethrows a
            // listener error.
            var context = await contextTask;
            // A missing or empty code still gets an answer page, just the failed variant, so the
            // browser tab is not left waiting.
            var code = context.Request.QueryString["code"];
            var ok = !string.IsNullOrEmpty(code);
            // Each text goes through Html, so a localized string containing '<' or '&' cannot
            // break the markup.
            var title = Html(ok ? "Ov_SteamPage_SuccessTitle" : "Ov_SteamPage_FailedTitle");
            var body = Html(ok ? "Ov_SteamPage_SuccessBody" : "Ov_SteamPage_FailedBody");
            var waiting = Html("Ov_SteamPage_Waiting");
            var closeHint = Html("Ov_SteamPage_CloseHint");
            // A $$ raw string: only {{...}} interpolates, so the CSS braces stay literal. The
            // waiting badge is inserted only on success.
            var html = $$"""
<!DOCTYPE html>
<html lang="{{Loc.Language}}">
<head>
    <meta charset="utf-8">
    <meta name="viewport" content="width=device-width, initial-scale=1">
    <meta name="color-scheme" content="dark">

    <title>{{title}} | Alvefen</title>

    <style>
        * {
            box-sizing: border-box;
        }

        html,
        body {
            margin: 0;
            width: 100%;
            min-height: 100%;
        }

        body {
            min-height: 100vh;

            display: flex;
            align-items: center;
            justify-content: center;

            padding: 24px;

            font-family:
                "Segoe UI",
                Inter,
                Arial,
                sans-serif;

            color: #eefaff;

            background:
                radial-gradient(
                    circle at 50% -10%,
                    rgba(48, 247, 255, 0.14),
                    transparent 42%
                ),
                linear-gradient(
                    145deg,
                    #071722 0%,
                    #031018 50%,
                    #020a0f 100%
                );
        }

        .card {
            position: relative;
            overflow: hidden;

            width: 100%;
            max-width: 560px;

            padding: 48px 42px 38px;

            border:
                1px solid
                rgba(48, 247, 255, 0.55);

            border-radius: 24px;

            background:
                rgba(5, 20, 30, 0.94);

            box-shadow:
                0 30px 80px rgba(0, 0, 0, 0.55),
                0 0 50px rgba(48, 247, 255, 0.06);

            text-align: center;
        }

        .card::before {
            content: "";

            position: absolute;

            top: 0;
            left: 18%;
            right: 18%;

            height: 2px;

            background:
                linear-gradient(
                    90deg,
                    transparent,
                    #30f7ff,
                    transparent
                );

            box-shadow:
                0 0 18px
                rgba(48, 247, 255, 0.65);
        }

        .brand {
            margin-bottom: 34px;

            color: #30f7ff;

            font-size: 19px;
            font-weight: 800;

            letter-spacing: 5px;
        }

        .status-icon {
            display: flex;
            align-items: center;
            justify-content: center;

            width: 82px;
            height: 82px;

            margin:
                0 auto 26px;

            border-radius: 50%;

            font-size: 40px;
            font-weight: 700;
        }

        .status-icon.success {
            color: #48ffa7;

            border:
                1px solid
                rgba(72, 255, 167, 0.70);

            background:
                rgba(72, 255, 167, 0.09);

            box-shadow:
                0 0 28px
                    rgba(72, 255, 167, 0.10),
                inset 0 0 18px
                    rgba(72, 255, 167, 0.05);
        }

        .status-icon.error {
            color: #ff647c;

            border:
                1px solid
                rgba(255, 100, 124, 0.70);

            background:
                rgba(255, 100, 124, 0.09);

            box-shadow:
                0 0 28px
                    rgba(255, 100, 124, 0.10),
                inset 0 0 18px
                    rgba(255, 100, 124, 0.05);
        }

        h1 {
            margin:
                0 0 14px;

            color: #ffffff;

            font-size: 30px;
            font-weight: 700;

            letter-spacing: -0.5px;
        }

        .description {
            margin:
                0 auto;

            max-width: 430px;

            color: #9db0bd;

            font-size: 15px;
            line-height: 1.7;
        }

        .overlay-status {
            display: inline-flex;
            align-items: center;

            gap: 8px;

            margin-top: 28px;

            padding:
                10px 16px;

            border:
                1px solid
                rgba(48, 247, 255, 0.15);

            border-radius: 999px;

            background:
                rgba(48, 247, 255, 0.05);

            color: #b7cbd5;

            font-size: 13px;
        }

        .dot {
            width: 7px;
            height: 7px;

            border-radius: 50%;

            background: #48ffa7;

            box-shadow:
                0 0 10px
                rgba(72, 255, 167, 0.80);
        }

        .divider {
            height: 1px;

            margin:
                32px 0 22px;

            background:
                linear-gradient(
                    90deg,
                    transparent,
                    rgba(255, 255, 255, 0.10),
                    transparent
                );
        }

        .hint {
            color: #647b89;

            font-size: 13px;
            line-height: 1.5;
        }

        .powered {
            margin-top: 24px;

            color: #425866;

            font-size: 11px;

            letter-spacing: 0.5px;
        }

        .powered span {
            color: #30f7ff;

            font-weight: 700;
        }

        @media (max-width: 600px) {
            .card {
                padding:
                    38px 24px 30px;

                border-radius: 18px;
            }

            h1 {
                font-size: 25px;
            }

            .status-icon {
                width: 72px;
                height: 72px;

                font-size: 34px;
            }
        }
    </style>
</head>

<body>

    <main class="card">

        <div class="brand">
            ALVEFEN
        </div>

        <div class="status-icon {{(ok ? "success" : "error")}}">
            {{(ok ? "✓" : "×")}}
        </div>

        <h1>
            {{title}}
        </h1>

        <p class="description">
            {{body}}
        </p>

        {{(ok ? "<div class=\"overlay-status\">\r\n    <span class=\"dot\"></span>\r\n    " + waiting + "\r\n</div>" : "")}}

        <div class="divider"></div>

        <div class="hint">
            {{closeHint}}
        </div>

        <div class="powered">
            THE ISLE OVERLAY PLATFORM · <span>ALVEFEN</span>
        </div>

    </main>

</body>
</html>
""";
            // ContentLength64 must count bytes, not characters. The ✓ sign is three UTF-8 bytes
            // and × is two, so html.Length would understate the body.
            var bytes = Encoding.UTF8.GetBytes(html);
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            // Passing ct lets a cancellation abort the write, which then throws out through the
            // finally block.
            await context.Response.OutputStream.WriteAsync(bytes, ct);
            // Closing the output stream completes the response, so the browser shows the page
            // before the method returns or throws below.
            context.Response.OutputStream.Close();
            // The failure is raised only after the page is served, so the user sees the failed
            // message and the caller gets the exception.
            if (string.IsNullOrEmpty(code))
                throw new InvalidOperationException(Loc.T("Ov_SteamLogin_NoCode"));
            return code;
        }
        finally
        {
            // Stopping releases the port in every outcome; the using declaration then disposes the
            // listener.
            listener.Stop();
        }
    }

    private static int GetFreeLoopbackPort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/*
 * Hosts locked-down WebView2 pages inside a WPF control: a remote support page and a locally
 * served camera page that scans QR codes. Both go through InitializeAsync, which opens a named
 * profile and turns off dev tools, popups, downloads and certificate-error bypass.
 * OpenSupportAsync limits navigation and requests to the support page and its origin. After load
 * it passes the configuration through a MessageChannel, then relays the page's JSON messages to
 * the callbacks. ScanCameraAsync serves an inline page from a reserved host, allows only the
 * camera permission, and decodes the posted JPEG frames until one yields a QR code.
 */
using Torvero.App.Models;
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Torvero.App.Services;

internal static class DesktopWebView
{
    /// <summary>
    /// Asks for the rear camera at an ideal 640x480 and posts 'ready'. Every 350 ms it draws a
    /// frame with its longer side capped at 640 and posts it as base64 JPEG at quality 0.8, without
    /// the data: prefix. For example, 1280x720 scales by 0.5 to 640x360. Ticks are skipped while
    /// the page is hidden or the video has no size. Any setup failure posts 'error', and pagehide
    /// stops the timer and the tracks.
    /// </summary>
    private const string CameraPage = """
        <!doctype html><html><head><meta charset="utf-8">
        <style>html,body{height:100%;margin:0;background:#111}video{width:100%;height:100%;object-fit:contain}</style>
        </head><body><video playsinline muted></video><script>
        (async () => {
          const send = value => window.chrome.webview.postMessage(value);
          try {
            const stream = await navigator.mediaDevices.getUserMedia({audio:false,video:{facingMode:{ideal:'environment'},width:{ideal:640},height:{ideal:480}}});
            const video = document.querySelector('video');
            video.srcObject = stream;
            await video.play();
            send('ready');
            const canvas = document.createElement('canvas');
            const ctx = canvas.getContext('2d', {willReadFrequently:true});
            const timer = setInterval(() => {
              if (!video.videoWidth || document.hidden) return;
              const scale = Math.min(1, 640 / Math.max(video.videoWidth, video.videoHeight));
              canvas.width = Math.round(video.videoWidth * scale);
              canvas.height = Math.round(video.videoHeight * scale);
              ctx.drawImage(video, 0, 0, canvas.width, canvas.height);
              send(canvas.toDataURL('image/jpeg', 0.8).split(',', 2)[1]);
            }, 350);
            addEventListener('pagehide', () => { clearInterval(timer); stream.getTracks().forEach(t => t.stop()); }, {once:true});
          } catch (_) { send('error'); }
        })();
        </script></body></html>
        """;

    private static async Task<CoreWebView2> InitializeAsync(
        Microsoft.Web.WebView2.Wpf.WebView2 view,
        string profile,
        bool guest,
        CancellationToken token)
    {
        // A null browser folder selects the installed runtime. Both pages share one user data
        // folder under the app data directory, and their profile names keep them apart.
        var environment = await CoreWebView2Environment
            .CreateAsync(null, Path.Combine(AppPaths.DataDirectory, "WebView2"))
            .WaitAsync(token);
        var options = environment.CreateCoreWebView2ControllerOptions();
        options.ProfileName = profile;
        // InPrivate is on for the account profile and off for the guest profile, so only the guest
        // profile keeps browsing data.
        options.IsInPrivateModeEnabled = !guest;
        await view.EnsureCoreWebView2Async(environment, options).WaitAsync(token);
        // Checked again after setup so that a cancelled startup does not go on to configure the
        // core.
        token.ThrowIfCancellationRequested();
        var core = view.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreHostObjectsAllowed = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        // Popup requests are marked handled, so no new window opens.
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.DownloadStarting += (_, e) =>
        {
            e.Cancel = true;
            e.Handled = true;
        };
        // Any certificate error cancels the request instead of letting it continue.
        core.ServerCertificateErrorDetected += (_, e) =>
            e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
        return core;
    }

    /// <summary>
    /// Uses two tokens: token ends message handling and failure reporting for the session, while
    /// startup bounds initialization and the wait for the page's ready message.
    /// </summary>
    internal static async Task OpenSupportAsync(
        Microsoft.Web.WebView2.Wpf.WebView2 view,
        Uri page,
        Uri origin,
        Dictionary<string, string> configuration,
        bool guest,
        Func<bool> isVisible,
        Action<bool> setOffline,
        Action<int> setUnread,
        Action close,
        Action reportFailure,
        CancellationToken token,
        CancellationToken startup)
    {
        var core = await InitializeAsync(view, guest ? "SupportGuest" : "SupportAccount", guest, startup);
        // The view stays hidden until the page reports ready.
        view.Visibility = System.Windows.Visibility.Hidden;
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        bool Exact(string raw) => Uri.TryCreate(raw, UriKind.Absolute, out var parsed) && parsed == page;
        // Requires https (or wss when allowed), the same IDN host and port as origin, and no user
        // info. For example, http or another port fails.
        bool SameOrigin(string raw, bool allowWebSocket = false)
        {
            return Uri.TryCreate(raw, UriKind.Absolute, out var parsed)
                && (parsed.Scheme == Uri.UriSchemeHttps || allowWebSocket && parsed.Scheme == "wss")
                && parsed.IdnHost == origin.IdnHost
                && parsed.Port == origin.Port
                && parsed.UserInfo.Length == 0;
        }
        // Before ready completes, this faults the startup wait. Once ready has completed,
        // TrySetException returns false and reportFailure is called instead. Nothing happens after
        // token is cancelled.
        void Fail()
        {
            if (token.IsCancellationRequested) return;
            if (!ready.TrySetException(new InvalidOperationException("SupportUnavailable"))) reportFailure();
        }
        // Top-level navigation is allowed only to the exact support page.
        core.NavigationStarting += (_, e) => e.Cancel = !Exact(e.Uri);
        core.FrameNavigationStarting += (_, e) => e.Cancel = e.Uri != "about:blank" && !SameOrigin(e.Uri);
        // Every permission is denied and the choice is not stored in the profile.
        core.PermissionRequested += (_, e) =>
        {
            e.State = CoreWebView2PermissionState.Deny;
            e.SavesInProfile = false;
        };
        // The "*" filter over all contexts and sources sends every request through the handler
        // below.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
        core.WebResourceRequested += (_, e) =>
        {
            // Allowed requests are https to the page's host and port without user info, https or
            // wss to origin, and data or blob URLs. Anything else gets a local 403 response
            // instead.
            var exact = Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var target)
                && ((target.Scheme == Uri.UriSchemeHttps && target.IdnHost == page.IdnHost
                    && target.Port == page.Port && target.UserInfo.Length == 0)
                    || SameOrigin(e.Request.Uri, true) || target.Scheme is "data" or "blob");
            if (!exact) e.Response = core.Environment.CreateWebResourceResponse(null, 403, "Forbidden", "");
        };
        core.WebResourceResponseReceived += (_, e) =>
        {
            // Only the response for the page itself is checked. A non-200 status or a missing or
            // non-HTML Content-Type fails startup.
            if (!Exact(e.Request.Uri)) return;
            if (e.Response.StatusCode != 200 || !e.Response.Headers.Contains("Content-Type")
                || !e.Response.Headers.GetHeader("Content-Type")
                    .StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
                Fail();
        };
        core.ProcessFailed += (_, _) => Fail();
        core.NavigationCompleted += async (_, e) =>
        {
            try
            {
                // Skips the work once startup has failed or the session is cancelled.
                if (ready.Task.IsFaulted || token.IsCancellationRequested) return;
                if (!e.IsSuccess || !Exact(core.Source)) { Fail(); return; }
                // Serialized twice: the configuration becomes JSON text, and that text becomes a
                // JS string literal. So {"a":"b"} arrives in the page as the string
                // "{\"a\":\"b\"}".
                var packet = JsonSerializer.Serialize(JsonSerializer.Serialize(configuration));
                var expected = JsonSerializer.Serialize(page.AbsoluteUri);
                // The script rechecks the location and hands the page a MessageChannel port along
                // with the configuration. It forwards port replies to the host and posts the
                // current visibility as {open}, updating it on later visibility events.
                var script = $$"""
                (() => {
                  if (location.href !== {{expected}}) return false;
                  const bridge = new MessageChannel();
                  bridge.port1.onmessage = event => window.chrome.webview.postMessage(event.data);
                  window.dispatchEvent(new MessageEvent('message', {data: {{packet}}, ports: [bridge.port2]}));
                  const show = open => bridge.port1.postMessage(JSON.stringify({open}));
                  window.addEventListener('alrania-support-visibility', event => show(event.detail === true));
                  show({{(isVisible() ? "true" : "false")}});
                  return true;
                })()
                """;
                // ExecuteScriptAsync returns the result as JSON, so success is the literal text
                // "true".
                if (await core.ExecuteScriptAsync(script) != "true") Fail();
            }
            catch { Fail(); }
        };
        core.WebMessageReceived += (_, e) =>
        {
            // Ignores messages from any document other than the support page URL.
            if (e.Source != page.AbsoluteUri || token.IsCancellationRequested) return;
            try
            {
                // Messages that are not strings or not valid JSON throw into the empty catch and
                // are ignored.
                using var document = JsonDocument.Parse(e.TryGetWebMessageAsString());
                if (document.RootElement.ValueKind != JsonValueKind.Object) return;
                // Only the first ready message completes startup and shows the view.
                if (document.RootElement.TryGetProperty("state", out var state)
                    && state.ValueKind == JsonValueKind.String
                    && state.ValueEquals("ready") && ready.TrySetResult()) view.Visibility = System.Windows.Visibility.Visible;
                if (document.RootElement.TryGetProperty("offline", out var offline)
                    && offline.ValueKind == JsonValueKind.True)
                    setOffline(true);
                // open:false sets offline and open:true clears it, while offline:true above can
                // only set it.
                if (document.RootElement.TryGetProperty("open", out var open)
                    && (open.ValueKind == JsonValueKind.True || open.ValueKind == JsonValueKind.False))
                    setOffline(open.ValueKind == JsonValueKind.False);
                // The unread count is passed on only when it is a whole number within Int32 range.
                if (document.RootElement.TryGetProperty("unread", out var unread)
                    && unread.ValueKind == JsonValueKind.Number
                    && unread.TryGetInt32(out var count))
                    setUnread(count);
                if (document.RootElement.TryGetProperty("action", out var action)
                    && action.ValueKind == JsonValueKind.String
                    && action.ValueEquals("close")) close();
            }
            catch { }
        };
        core.Navigate(page.AbsoluteUri);
        // Failures raised through Fail surface here as an exception during startup.
        await ready.Task.WaitAsync(startup);
        view.Visibility = System.Windows.Visibility.Visible;
    }

    internal static async Task<AccountQrCode?> ScanCameraAsync(
        Microsoft.Web.WebView2.Wpf.WebView2 view,
        Action onReady,
        CancellationToken token)
    {
        // The linked source adds a 25-second limit that covers only initialization and camera
        // readiness.
        using var startup = CancellationTokenSource.CreateLinkedTokenSource(token);
        startup.CancelAfter(TimeSpan.FromSeconds(25));
        var core = await InitializeAsync(view, "QrCamera", false, startup.Token);
        // The reserved .invalid host is never resolved. WebResourceRequested serves the page
        // directly.
        var cameraOrigin = "https://camera.alrania.invalid/";
        core.NavigationStarting += (_, e) => e.Cancel = e.Uri != cameraOrigin;
        // All frame navigations are blocked.
        core.FrameNavigationStarting += (_, e) => e.Cancel = true;
        core.PermissionRequested += (_, e) =>
        {
            // Only the camera permission, and only for the camera page, is granted.
            e.State = e.Uri == cameraOrigin
                && e.PermissionKind == CoreWebView2PermissionKind.Camera
                ? CoreWebView2PermissionState.Allow
                : CoreWebView2PermissionState.Deny;
            e.SavesInProfile = false;
        };
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
        core.WebResourceRequested += (_, e) =>
        {
            // The camera page is served with a CSP that allows inline script and style and blob
            // media only. Every other request gets a 403.
            e.Response = e.Request.Uri == cameraOrigin
                ? core.Environment.CreateWebResourceResponse(
                    new MemoryStream(Encoding.UTF8.GetBytes(CameraPage)),
                    200,
                    "OK",
                    "Content-Type: text/html; charset=utf-8\r\n" +
                    "Content-Security-Policy: default-src 'none'; script-src 'unsafe-inline'; style-src 'unsafe-inline'; media-src blob:; base-uri 'none'; form-action 'none'\r\n" +
                    "Cache-Control: no-store")
                : core.Environment.CreateWebResourceResponse(null, 403, "Forbidden", "");
        };
        var cameraReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var result = new TaskCompletionSource<AccountQrCode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Before readiness this fails the startup wait, and afterwards it fails the scan result.
        void CameraFailed()
        {
            var error = new InvalidOperationException("CameraUnavailable");
            if (cameraReady.Task.IsCompletedSuccessfully) result.TrySetException(error);
            else cameraReady.TrySetException(error);
        }
        core.ProcessFailed += (_, _) => CameraFailed();
        core.NavigationCompleted += (_, e) => { if (!e.IsSuccess) CameraFailed(); };
        // Lets only one frame decode at a time. Frames that arrive during a decode are dropped.
        var decoding = false;
        core.WebMessageReceived += async (_, e) =>
        {
            if (e.Source != cameraOrigin || token.IsCancellationRequested) return;
            try
            {
                var text = e.TryGetWebMessageAsString();
                if (text == "ready")
                {
                    if (cameraReady.TrySetResult()) onReady();
                    return;
                }
                if (text == "error")
                {
                    CameraFailed();
                    return;
                }
                // Frames larger than 900,000 base64 chars (about 675,000 bytes) are skipped.
                if (decoding || text.Length is < 1 or > 900_000) return;
                decoding = true;
                try
                {
                    // Invalid base64 and decode errors end in the empty catch, and scanning
                    // continues with later frames.
                    var frame = Convert.FromBase64String(text);
                    var qr = await Task.Run(() =>
                    {
                        using var stream = new MemoryStream(frame);
                        return AccountCardImage.Read(stream);
                    }, token);
                    // The first frame that yields a non-null code completes the scan.
                    if (qr is not null && !token.IsCancellationRequested) result.TrySetResult(qr);
                }
                finally { decoding = false; }
            }
            catch { }
        };
        core.Navigate(cameraOrigin);
        await cameraReady.Task.WaitAsync(startup.Token);
        // After readiness, only token bounds the wait for a code.
        return await result.Task.WaitAsync(token);
    }
}

/*
 * Shows only a fixed set of pages compiled into an assembly in a WebView2 instance. Open turns off
 * browser features and cancels other navigations, frames, popups, downloads, screen capture and
 * permission prompts. It then answers every request from embedded resources under a fake origin,
 * and finally navigates to the first listed file.
 */
using Microsoft.Web.WebView2.Core;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace CalsaZa.Shared;

internal static class LocalPage
{
    private const string Origin = "https://remote.calsaza.invalid/";

    private static readonly Dictionary<string, string> Types = new Dictionary<string, string>(
        System.StringComparer.Ordinal)
    {
        [".html"] = "text/html; charset=utf-8",
        [".js"] = "text/javascript; charset=utf-8",
        [".css"] = "text/css; charset=utf-8"
    };

    // Serves only the named embedded resources and pins navigation to the virtual origin.
    public static void Open(CoreWebView2 core, Assembly assembly, string resourcePrefix, params string[] files)
    {
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.AreHostObjectsAllowed = false;
        core.Settings.IsReputationCheckingRequired = false;
        // The first name in files is the start page, so at least one name must be passed. This
        // exact URI is the only one navigation may go to.
        var start = Origin + files[0];
        core.NavigationStarting += (_, e) => e.Cancel = e.Uri != start;
        core.FrameNavigationStarting += (_, e) => e.Cancel = true;
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.DownloadStarting += (_, e) => e.Cancel = true;
        core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        core.ScreenCaptureStarting += (_, e) => e.Cancel = true;
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All,
            CoreWebView2WebResourceRequestSourceKinds.All);
        core.WebResourceRequested += (_, e) =>
        {
            var uri = e.Request.Uri;
            var relative = uri.StartsWith(Origin, System.StringComparison.Ordinal)
                ? uri[Origin.Length..] : string.Empty;
            e.Response = files.Contains(relative, System.StringComparer.Ordinal)
                ? core.Environment.CreateWebResourceResponse(
                    assembly.GetManifestResourceStream(resourcePrefix + relative), 200, "OK",
                    "Content-Type: " + Types[Path.GetExtension(relative)] + "\r\nCache-Control: no-store")
                : core.Environment.CreateWebResourceResponse(null, 403, "Forbidden", string.Empty);
        };
        core.Navigate(start);
    }
}

using System.Text;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using MelveVo.Plugin.Marketplace.Skroutz.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Skroutz.Controllers;

/// <summary>
/// Token-secured, unauthenticated ingress: the feed and webhook tokens select the account,
/// and the webhook endpoint can additionally check the caller's IP.
/// </summary>
public class SkroutzPublicController : Controller
{
    #region Fields

    protected readonly IWebHelper _webHelper;
    protected readonly SkroutzAccountService _accountService;
    protected readonly SkroutzLogService _logService;
    protected readonly SkroutzManager _skroutzManager;

    #endregion

    #region Ctor

    public SkroutzPublicController(
        IWebHelper webHelper,
        SkroutzAccountService accountService,
        SkroutzLogService logService,
        SkroutzManager skroutzManager)
    {
        _webHelper = webHelper;
        _accountService = accountService;
        _logService = logService;
        _skroutzManager = skroutzManager;
    }

    #endregion

    #region Helpers

    /// <summary>
    /// HTTP status with an empty plain-text body (404 / 503 / 413 ...)
    /// </summary>
    protected virtual IActionResult PlainStatus(int statusCode)
        => new ContentResult { StatusCode = statusCode, Content = string.Empty, ContentType = "text/plain" };

    /// <summary>
    /// Resolves the account behind a feed token and serves its prepared artifact.
    /// A wrong token is a flat 404; an account whose feed is not ready gets a 503 with
    /// <c>Retry-After</c>.
    /// </summary>
    protected virtual async Task<IActionResult> ServeFeedAsync(string token, bool gzip)
    {
        try
        {
            var account = await _accountService.GetAccountByFeedTokenAsync(token);

            if (account is null)
                return PlainStatus(404);

            var (ready, _) = await _skroutzManager.EnsureFeedAsync(account);

            if (!ready)
            {
                Response.Headers[HeaderNames.RetryAfter] = "300";
                return PlainStatus(503);
            }

            var filePath = _skroutzManager.GetFeedFilePath(account.Id, gzip);

            if (!System.IO.File.Exists(filePath))
                return PlainStatus(503);

            var lastModified = System.IO.File.GetLastWriteTimeUtc(filePath);
            var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 64 * 1024,
                FileOptions.SequentialScan | FileOptions.Asynchronous);

            return File(stream, gzip ? "application/gzip" : "application/xml",
                new DateTimeOffset(lastModified, TimeSpan.Zero), entityTag: null);
        }
        catch (Exception ex)
        {
            await LogErrorAsync(SkroutzLogType.Feed, "Feed serve failed: " + ex.Message, ex);
            return PlainStatus(503);
        }
    }

    protected virtual async Task LogErrorAsync(SkroutzLogType logType, string message, Exception exception)
    {
        try
        {
            await _logService.LogAsync(null, logType, SkroutzLogLevel.Error,
                message, exception.ToString());
        }
        catch
        {
        }
    }

    #endregion

    #region Public endpoints

    /// <summary>
    /// GET /MelveVo_Skroutz_feed_{token}.xml - the prepared XML feed (HEAD is accepted as well)
    /// </summary>
    [HttpGet, HttpHead]
    public virtual async Task<IActionResult> Feed(string token)
        => await ServeFeedAsync(token, gzip: false);

    /// <summary>GET /MelveVo_Skroutz_feed_{token}.xml.gz - the prepared feed, statically gzipped</summary>
    [HttpGet, HttpHead]
    public virtual async Task<IActionResult> FeedGz(string token)
        => await ServeFeedAsync(token, gzip: true);

    /// <summary>
    /// POST /MelveVo_Skroutz_webhook_{token} - inbound order events. The body is read within the
    /// configured size budget and handed over to be stored.
    /// </summary>
    [HttpPost, IgnoreAntiforgeryToken]
    public virtual async Task<IActionResult> Webhook(string token)
    {
        try
        {
            var account = await _accountService.GetAccountByWebhookTokenAsync(token);

            if (account is null)
                return PlainStatus(404);

            var settings = await _skroutzManager.LoadSettingsAsync();
            var maxBytes = Math.Max(16, settings.WebhookMaxBodyKb) * 1024L;

            if (Request.ContentLength > maxBytes)
                return PlainStatus(413);

            var remoteIp = _webHelper.GetCurrentIpAddress();

            if (account.RestrictWebhookIps && !SkroutzManager.IsIpAllowed(remoteIp, settings.AllowedWebhookIps))
            {
                await _logService.LogAsync(account, SkroutzLogType.Webhook, SkroutzLogLevel.Warning,
                    "Rejected a webhook call from an unexpected IP address: " + remoteIp + ".");

                return PlainStatus(403);
            }

            // The declared Content-Length is only a hint - a client can lie or omit it,
            // so the body budget has to be re-checked while reading
            await using var buffer = new MemoryStream();
            var chunk = new byte[8192];
            int read;
            while ((read = await Request.Body.ReadAsync(chunk.AsMemory(0, chunk.Length))) > 0)
            {
                if (buffer.Length + read > maxBytes)
                    return PlainStatus(413);

                buffer.Write(chunk, 0, read);
            }

            // A leading UTF-8 BOM is stripped from the body
            var body = Encoding.UTF8.GetString(buffer.ToArray()).TrimStart('\uFEFF');

            var status = await _skroutzManager.StoreWebhookEventAsync(account, body, remoteIp);

            return status == 200 ? Json(new { success = true }) : PlainStatus(status);
        }
        catch (Exception ex)
        {
            await LogErrorAsync(SkroutzLogType.Webhook, "Webhook receive failed: " + ex.Message, ex);
            return PlainStatus(503);
        }
    }

    #endregion
}

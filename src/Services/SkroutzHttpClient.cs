/*
 * Sends bearer-authenticated JSON or multipart requests to the Skroutz Marketplace API and returns
 * every outcome as a SkroutzResponse. HTTP errors, timeouts and connection failures are recorded
 * in that object instead of being thrown. The endpoint methods only build a path, choose a token
 * and a body, then delegate to SendAsync. SendAsync composes the URL from the account's base
 * address, serializes the body once with the shared SerializerSettings and loops over attempts.
 * Each attempt uses a fresh request and its own timeout, deserializes the body on success or
 * parses the error array on failure, and logs when the cached debug setting is on.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using MelveVo.Plugin.Marketplace.Skroutz.Api;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using MelveVo.Plugin.Marketplace.Skroutz.Logger;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Marketplace.Skroutz.Services;

/// <summary>
/// Skroutz Marketplace HTTP istemcisi. Typed HttpClient olarak kaydedilir;
/// başlık kurulumu constructor'da yapılır, debug ayarı ilk kullanımda okunup saklanır.
/// Geçici hatalarda istek en fazla SkroutzDefaults.MaxAttemptsPerRequest kez denenir.
/// Debug açıkken her deneme loglanır.
/// </summary>
public class SkroutzHttpClient
{
    #region Fields

    protected readonly ZENDATRALogger _zendatraLogger;
    protected readonly HttpClient _httpClient;
    protected readonly ISettingService _settingService;
    /// <summary>
    /// Null means not loaded yet; once set by IsDebugEnabledAsync, later changes to the setting are
    /// not seen by this instance.
    /// </summary>
    private bool? _debugEnabled;
    /// <summary>
    /// Used both to serialize request bodies and to deserialize responses: null properties are left
    /// out of bodies, date strings are not converted, and non-integer numbers are read as decimal.
    /// </summary>
    public static readonly JsonSerializerSettings SerializerSettings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        Formatting = Formatting.None,
        Culture = System.Globalization.CultureInfo.InvariantCulture,
        DateParseHandling = DateParseHandling.None,
        FloatParseHandling = FloatParseHandling.Decimal
    };

    #endregion

    #region HttpClient setup

    public SkroutzHttpClient(ZENDATRALogger zendatraLogger, HttpClient httpClient, ISettingService settingService)
    {
        // Zaman aşımı istek başına SendAsync'te CancellationToken ile uygulanır.
        httpClient.Timeout = Timeout.InfiniteTimeSpan;
        // Set on DefaultRequestHeaders so every request sent through this client carries them;
        // both Try methods return false instead of throwing on a value they reject.
        httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd(SkroutzDefaults.UserAgent);
        httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Accept", SkroutzDefaults.AcceptHeader);
        _zendatraLogger = zendatraLogger;
        _httpClient = httpClient;
        _settingService = settingService;
    }

    #endregion

    #region Debug & helpers

    protected async Task<bool> IsDebugEnabledAsync()
    {
        // The settings are loaded only while the field is null, so the first call pays for the
        // lookup and later calls reuse the cached flag.
        _debugEnabled ??= (await _settingService.LoadSettingAsync<SkroutzMarketplaceSettings>()).showDebugInfo;
        return _debugEnabled.Value;
    }

    /// <summary>
    /// Yeniden denemeden önceki bekleme süresi: Retry-After varsa ona uyulur,
    /// yoksa üstel geri çekilme uygulanır.
    /// </summary>
    protected static TimeSpan GetRetryDelay(HttpResponseMessage? response, int attempt)
    {
        // A Retry-After delta is used as given; an absolute date yields the remaining time, which
        // is negative if the date has passed, and the caller skips waiting for non-positive
        // delays.
        var hint = response?.Headers.RetryAfter;
        if (hint?.Delta is { } delta)
            return delta;
        if (hint?.Date is { } date)
            return date - DateTimeOffset.UtcNow;

        // With no hint the wait doubles per attempt: attempt 1 gives 1 s, attempt 2 gives 2 s,
        // attempt 3 gives 4 s.
        return TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));
    }

    protected static string BuildQuery(IEnumerable<KeyValuePair<string, string>>? query)
    {
        // Pairs with null or empty values are dropped and only values are escaped, keys go in as
        // given; for example ("page","2") and ("q","") give "?page=2", and a null or all-empty
        // input gives an empty string.
        var pairs = query?
            .Where(parameter => !string.IsNullOrEmpty(parameter.Value))
            .Select(parameter => parameter.Key + "=" + Uri.EscapeDataString(parameter.Value))
            .ToList();

        return pairs is { Count: > 0 } ? "?" + string.Join("&", pairs) : string.Empty;
    }

    /// <summary>
    /// A null or blank code yields OrdersPath followed by a bare slash.
    /// </summary>
    protected static string GetOrderPath(string code) => SkroutzDefaults.OrdersPath + "/" + Uri.EscapeDataString(code?.Trim() ?? string.Empty);

    public static string MaskToken(string token)
    {
        if (string.IsNullOrEmpty(token))
            return string.Empty;

        // Tokens longer than 12 characters show only their last four, as in "…wxyz"; shorter ones
        // show just the ellipsis so none of their characters appear in responses or logs.
        return token.Length > 12 ? "…" + token[^4..] : "…";
    }

    /// <summary>ApiBaseUrl'i normalize eder; boşsa varsayılan adresi döndürür.</summary>
    public static string GetBaseUrl(SkroutzAccount account)
    {
        // Trailing slashes are stripped before a path is appended; a null account or blank value
        // falls back to the default address.
        var baseUrl = account?.ApiBaseUrl?.Trim().TrimEnd('/');
        return !string.IsNullOrEmpty(baseUrl) ? baseUrl : SkroutzDefaults.DefaultApiBaseUrl;
    }

    /// <summary>
    /// error[] alanı okunabildiğinde yapısal hatalardan, aksi hâlde gövdenin
    /// kısaltılmış ön ekinden bir hata mesajı döndürür.
    /// </summary>
    public static (string Message, string? Code) ParseError(int statusCode, string? body)
    {
        // A status of zero or less omits the number from the message.
        var prefix = statusCode > 0 ? $"Skroutz API error {statusCode}" : "Skroutz API error";
        if (string.IsNullOrWhiteSpace(body))
            return (prefix, null);

        try
        {
            // Only a JSON object whose "error" property is a non-empty array counts as structured;
            // any other shape, or a parse failure, falls through to the raw-body message.
            if (JToken.Parse(body) is JObject root && root["error"] is JArray errors && errors.Any())
            {
                var items = errors.ToObject<List<SkroutzError>>() ?? new List<SkroutzError>();
                // Each error becomes "code: msg1, msg2"; a code with no messages gives "invalid:
                // ", which Trim and TrimEnd(':') reduce to "invalid".
                var text = items.Select(error =>
                    (error.Code + ": " + string.Join(", ", error.Messages ?? new List<string>())).Trim().TrimEnd(':'));
                // The returned code is that of the first error only.
                return (prefix + " – " + string.Join(" | ", text), items.FirstOrDefault()?.Code);
            }
        }
        catch
        {
            // gövde JSON değil – ön eki aşağıda kullan
        }

        // Bodies over 500 characters are cut to their first 500.
        return (prefix + " – " + (body.Length > 500 ? body[..500] : body), null);
    }

    #endregion

    /// <summary>
    /// Tek bir API isteği gönderir. 429 ve yalnızca GET için 5xx, zaman aşımı ve
    /// bağlantı hatalarında yeniden dener. Debug açıkken her deneme loglanır.
    /// </summary>
    public virtual async Task<SkroutzResponse<TResult>> SendAsync<TResult>(
        SkroutzAccount account,
        HttpMethod method,
        string path,
        IEnumerable<KeyValuePair<string, string>>? query = null,
        object? body = null,
        bool useProductsToken = false,
        Func<(HttpContent Content, string PreviewText)>? contentFactory = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        // Built once and reused by every attempt.
        var url = GetBaseUrl(account) + path + BuildQuery(query);
        var requestBody = body == null ? null : JsonConvert.SerializeObject(body, SerializerSettings);
        var token = (useProductsToken ? account.ProductsApiToken : account.ApiToken)?.Trim();
        // Only GET is treated as safe to repeat, so timeouts, connection errors and 5xx responses
        // are retried just for GET, while 429 is retried for any method.
        var idempotent = method == HttpMethod.Get;

        for (var attempt = 1; ; attempt++)
        {
            // A new response object per attempt keeps fields from a failed attempt out of the one
            // finally returned.
            var response = new SkroutzResponse<TResult>
            {
                Method = method.Method,
                Url = url,
                RequestBody = requestBody,
                TokenMask = MaskToken(token)
            };

            // A missing token ends the call on the first attempt without sending anything.
            if (string.IsNullOrEmpty(token))
            {
                response.Error = useProductsToken ? "Missing Products API token" : "Missing API token";
                return response;
            }

            // A request message cannot be sent twice, so a new one is built per attempt;
            // contentFactory is therefore called again each time and must return fresh content.
            using var request = new HttpRequestMessage(method, url);

            // A serialized body takes precedence; contentFactory is used only when body is null.
            if (requestBody != null)
                request.Content = new StringContent(requestBody, Encoding.UTF8, "application/json");
            else if (contentFactory != null)
            {
                var (content, previewText) = contentFactory();
                request.Content = content;
                // The preview text replaces the body in the response and logs, so binary content
                // is not stored.
                response.RequestBody = previewText;
            }

            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The linked source cancels on either the caller's token or the per-attempt limit.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var limit = timeout ?? TimeSpan.FromSeconds(SkroutzDefaults.RequestTimeoutSeconds);
            cts.CancelAfter(limit);

            HttpResponseMessage? http = null;
            var retryable = false;
            var stopwatch = Stopwatch.StartNew();

            try
            {
                http = await _httpClient.SendAsync(request, cts.Token);
                // Reading the body under the same token makes a slow download count against the
                // timeout too.
                var raw = await http.Content.ReadAsStringAsync(cts.Token);
                stopwatch.Stop();
                response.StatusCode = (int)http.StatusCode;
                response.Body = raw;
                response.IsSuccess = http.IsSuccessStatusCode;

                if (http.Headers.TryGetValues(SkroutzDefaults.RequestIdHeader, out var requestIds))
                    response.RequestId = requestIds.FirstOrDefault();

                if (response.IsSuccess)
                {
                    // An empty success body leaves Data at its default while IsSuccess stays true.
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        try
                        {
                            response.Data = JsonConvert.DeserializeObject<TResult>(raw, SerializerSettings);
                        }
                        catch (Exception ex)
                        {
                            // A body that cannot be deserialized turns the result into a failure,
                            // which is not retried.
                            response.IsSuccess = false;
                            response.Error = "Response parse error: " + ex.Message;
                        }
                    }
                }
                else
                {
                    var (message, code) = ParseError(response.StatusCode, raw);
                    response.Error = message;
                    response.ErrorCode = code;

                    if (http.StatusCode == HttpStatusCode.Unauthorized || http.StatusCode == HttpStatusCode.Forbidden)
                        response.Error += useProductsToken
                            ? " – check the Products API token (Connection settings)."
                            : " – check the API token / Skroutz-side access level. Note that generating a new token revokes the previous one everywhere.";

                    // 429 her zaman, 5xx yalnızca GET için yeniden denenir.
                    retryable = http.StatusCode == HttpStatusCode.TooManyRequests ||
                                (idempotent && response.StatusCode >= 500);
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Reached only when the timeout fired, because the filter lets the caller's own
                // cancellation propagate as an exception.
                stopwatch.Stop();
                response.Error = $"Timeout after {limit.TotalSeconds:0.#} s";
                retryable = idempotent;
            }
            catch (HttpRequestException ex)
            {
                stopwatch.Stop();
                response.Error = "Connection error: " + ex.Message;
                retryable = idempotent;
            }

            // Duration is recorded for failures as well as successes.
            response.DurationMs = (int)stopwatch.ElapsedMilliseconds;

            if (await IsDebugEnabledAsync())
            {
                // Request and response bodies are cut to 20000 characters in the log entry.
                await _zendatraLogger.LogMessageAsync($"Skroutz attempt {attempt} {method.Method} {url} – {response.StatusCode}, RequestId: {response.RequestId}, {response.DurationMs} ms, Token: {response.TokenMask}"
                    + Environment.NewLine + "Request: " + SkroutzLogService.Truncate(response.RequestBody, 20000)
                    + Environment.NewLine + "Response: " + SkroutzLogService.Truncate(response.Body, 20000)
                    + (string.IsNullOrEmpty(response.Error) ? string.Empty : Environment.NewLine + "Check: " + response.Error));
            }

            // The delay is read before disposing the response, since it comes from its headers.
            var delay = retryable ? GetRetryDelay(http, attempt) : TimeSpan.Zero;
            http?.Dispose();

            // A Retry-After wait longer than MaxRetryDelay stops retrying and returns the current
            // failed response.
            if (!retryable || attempt >= SkroutzDefaults.MaxAttemptsPerRequest ||
                delay > SkroutzDefaults.MaxRetryDelay)
                return response;

            // The wait honours only the caller's token; cancelling during it throws instead of
            // returning a response.
            if (delay > TimeSpan.Zero)
                await Task.Delay(delay, cancellationToken);
        }
    }

    #region Endpoints

    public virtual Task<SkroutzResponse<OrderResponse>> GetOrderAsync(SkroutzAccount account, string code)
        => SendAsync<OrderResponse>(account, HttpMethod.Get, GetOrderPath(code));

    /// <summary>
    /// Post endpoints pass the request object as body, which SendAsync serializes to JSON.
    /// </summary>
    public virtual Task<SkroutzResponse<SuccessResponse>> AcceptOrderAsync(SkroutzAccount account, string code, AcceptOrderRequest request)
        => SendAsync<SuccessResponse>(account, HttpMethod.Post, GetOrderPath(code) + "/accept", null, request);

    public virtual Task<SkroutzResponse<SuccessResponse>> RejectOrderAsync(SkroutzAccount account, string code, RejectOrderRequest request)
        => SendAsync<SuccessResponse>(account, HttpMethod.Post, GetOrderPath(code) + "/reject", null, request);

    public virtual Task<SkroutzResponse<SuccessResponse>> SetAsReadyAsync(SkroutzAccount account, string code)
        => SendAsync<SuccessResponse>(account, HttpMethod.Post, GetOrderPath(code) + "/ready");

    public virtual Task<SkroutzResponse<SuccessResponse>> SendTrackingDetailsAsync(SkroutzAccount account, string code, TrackingDetailsRequest request)
        => SendAsync<SuccessResponse>(account, HttpMethod.Post, GetOrderPath(code) + "/tracking_details", null, request);

    /// <summary>
    /// Uses the default API token and the longer upload timeout instead of the standard request
    /// timeout.
    /// </summary>
    public virtual Task<SkroutzResponse<SuccessResponse>> UploadInvoiceAsync(SkroutzAccount account, string code, byte[] pdf, string fileName)
        => SendAsync<SuccessResponse>(account, HttpMethod.Post, GetOrderPath(code) + "/documents", null, null, false,
            () =>
            {
                // The PDF goes out as one file part named by InvoiceFileField, carrying the given
                // file name.
                var file = new ByteArrayContent(pdf);
                file.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
                var content = new MultipartFormDataContent { { file, SkroutzDefaults.InvoiceFileField, fileName } };
                // The preview records the field, file name and byte count, formatted with the
                // invariant culture.
                return (content, $"multipart/form-data; {SkroutzDefaults.InvoiceFileField}={fileName} ({pdf.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)} bytes)");
            },
            TimeSpan.FromSeconds(SkroutzDefaults.UploadTimeoutSeconds));

    public virtual Task<SkroutzResponse<SuccessResponse>> TriggerDemoWebhookAsync(SkroutzAccount account, string demoCode, string kind)
        => SendAsync<SuccessResponse>(account, HttpMethod.Post, GetOrderPath(demoCode) + "/demos/" + Uri.EscapeDataString(kind));

    /// <summary>
    /// Product batch calls authenticate with the Products API token instead of the order token.
    /// </summary>
    public virtual Task<SkroutzResponse<ProductBatchResponse>> SendProductBatchAsync(SkroutzAccount account, ProductBatchRequest request)
        => SendAsync<ProductBatchResponse>(account, HttpMethod.Post, SkroutzDefaults.ProductsBatchPath, null, request, true);

    public virtual Task<SkroutzResponse<SuccessResponse>> ValidateProductBatchAsync(SkroutzAccount account, ProductBatchRequest request)
        => SendAsync<SuccessResponse>(account, HttpMethod.Post, SkroutzDefaults.ProductsBatchValidationsPath, null, request, true);

    /// <summary>
    /// The include parameter is written into the path and query is null, so BuildQuery adds
    /// nothing; a null batchId produces an empty segment.
    /// </summary>
    public virtual Task<SkroutzResponse<BatchStatusResponse>> GetProductBatchStatusAsync(SkroutzAccount account, string batchId)
        => SendAsync<BatchStatusResponse>(account, HttpMethod.Get, SkroutzDefaults.ProductsBatchPath + "/" + Uri.EscapeDataString(batchId ?? string.Empty) + "?include=errors", null, null, true);

    #endregion
}

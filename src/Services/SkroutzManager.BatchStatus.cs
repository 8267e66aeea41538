/*
 * Polls Skroutz for the outcome of product batches already sent for an account, and settles each
 * batch's rows according to the answer. Pending batches are fetched up to a per-run cap, and each
 * is handled on its own. A 404 hands the batch's rows to FailRowsAsync. Any other error only logs,
 * and the rows are left as they are. A completed batch clears the batch fields on every row
 * Skroutz confirmed and fails the rest one by one. A batch still unfinished past
 * SkroutzDefaults.BatchAbandonAfter is failed as a whole.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Skroutz.Api;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;

namespace MelveVo.Plugin.Marketplace.Skroutz.Services;

/// <summary>
/// Picks up Skroutz jobs and carries them out against the API.
///
/// An outcome is recorded only once Skroutz has answered for the batch. While the batch is
/// still unanswered its rows keep <see cref="SkroutzProduct.BatchSentOnUtc"/>; it is cleared
/// once a success lands.
/// </summary>
public partial class SkroutzManager
{
    /// <summary>
    /// Each pending batch ends in exactly one of four branches: status-read failure, completed,
    /// abandoned, or still processing. The last branch changes nothing.
    /// </summary>
    private async Task CheckSentBatchesAsync(SkroutzAccount account)
    {
        // Keyed batch by batch: a row is attributed to whichever batch it was last sent in, and
        // the outcome filter matches on exactly that.
        foreach (var (batchId, batchSentOnUtc) in await _productRowService.GetPendingBatchesAsync(
                     account.Id, SkroutzDefaults.MaxBatchStatusPerRun))
        {
            // The rows are loaded before the status call so that every branch, including the 404
            // branch, has the batch's rows at hand.
            var rows = await _productRowService.GetRowsByBatchAsync(account.Id, batchId);

            var response = await _skroutzHttpClient.GetProductBatchStatusAsync(account, batchId);

            if (!response.IsSuccess)
            {
                // The batch is gone; polling it further changes nothing.
                if (response.StatusCode == 404)
                {
                    // The rows are failed as a group with one shared reason, because no
                    // per-product result exists for a batch Skroutz no longer knows.
                    await FailRowsAsync(rows, $"Batch {batchId} is no longer available from Skroutz.");

                    await _logService.LogAsync(account, SkroutzLogType.PriceStock, SkroutzLogLevel.Warning,
                        $"Batch {batchId} is no longer reported by Skroutz; returning its {rows.Count} products to the queue.",
                        response.FormatDetails(), batchId: batchId);

                    continue;
                }

                // Nothing is written to the rows here, so a transient error leaves them exactly as
                // they were before this run.
                await _logService.LogAsync(account, SkroutzLogType.PriceStock, SkroutzLogLevel.Error,
                    $"Could not read the status of Skroutz batch {batchId}: {response.Error}",
                    response.FormatDetails(), batchId: batchId);

                continue;
            }

            // Matched case-insensitively. When Data is null the batch counts as not completed and
            // goes on to the abandonment check.
            if (string.Equals(response.Data?.Status, "completed", StringComparison.InvariantCultureIgnoreCase))
            {
                // Results without a ProductId are dropped, and duplicate ProductIds keep only the
                // first entry. For example, two results for "A" become one "A" entry holding the
                // first.
                var results = (response.Data?.Results ?? new List<BatchResult>()).Where(item => !string.IsNullOrEmpty(item.ProductId))
                    .GroupBy(item => item.ProductId).ToDictionary(group => group.Key, group => group.First());

                var errorLines = new List<string>();
                var failed = new List<SkroutzProduct>();
                var succeededRows = new List<SkroutzProduct>();

                foreach (var row in rows)
                {
                    // A row is matched to a result by its UniqueId. If no entry exists, result
                    // stays null and the row is treated as unreported.
                    results.TryGetValue(row.UniqueId, out var result);

                    // A single variation with status "error" is enough to fail the whole product,
                    // even when the product-level status is fine.
                    var variation = result?.Variations?.FirstOrDefault(item => string.Equals(item.Status, "error", StringComparison.InvariantCultureIgnoreCase));

                    if (result == null || string.Equals(result.Status, "error", StringComparison.InvariantCultureIgnoreCase) || variation != null)
                    {
                        // Message precedence: a missing result first, then the product's own error
                        // message, then the first failing variation's id and message.
                        var message = result == null
                            ? $"Skroutz did not report the product in batch {batchId}."
                            : string.Equals(result.Status, "error", StringComparison.InvariantCultureIgnoreCase)
                            ? result.Message
                            : $"Variation {variation.VariationId}: {variation.Message}";

                        errorLines.Add($"{row.UniqueId}: {message}");
                        // LastError holds the message so that the FailRowsAsync call further down
                        // can reuse it as that row's reason.
                        row.LastError = message;
                        failed.Add(row);

                        continue;
                    }

                    // Answered success.
                    row.BatchId = null;
                    row.BatchSentOnUtc = null;
                    // Attempts and NextAttemptOnUtc are reset, so any retry backoff from earlier
                    // failures no longer applies to this row.
                    row.Attempts = 0;
                    row.NextAttemptOnUtc = null;
                    row.LastError = null;

                    succeededRows.Add(row);
                }

                // All confirmed rows are saved in one call before any failure handling.
                await _productRowService.UpdateAsync(succeededRows);

                // Failures are passed one row at a time because each row carries its own reason in
                // LastError.
                foreach (var row in failed)
                    await FailRowsAsync(new List<SkroutzProduct> { row }, row.LastError);

                if (errorLines.Any())
                {
                    // The summary counts every error, but the details list at most the first 500
                    // error lines.
                    await _logService.LogAsync(account, SkroutzLogType.PriceStock, SkroutzLogLevel.Warning,
                        $"Skroutz confirmed batch {batchId}: {errorLines.Count} of {rows.Count} products had errors.",
                        string.Join(Environment.NewLine, errorLines.Take(500)), batchId: batchId);
                }
                else
                {
                    await _logService.LogAsync(account, SkroutzLogType.PriceStock, SkroutzLogLevel.Information,
                        $"Skroutz confirmed batch {batchId}: {rows.Count} products.", null, batchId: batchId);
                }

                continue;
            }

            // `processing`: keep polling. Gone for longer than any batch should take means Skroutz
            // lost it, and waiting further changes nothing.
            if (batchSentOnUtc.HasValue && batchSentOnUtc.Value < DateTime.UtcNow.Add(-SkroutzDefaults.BatchAbandonAfter))
            {
                // Only reached when the batch is neither failed nor completed. A batch with no
                // BatchSentOnUtc never matches this check and stays pending. A batch sent earlier
                // than now minus BatchAbandonAfter is failed.
                await FailRowsAsync(rows, $"Batch {batchId} did not complete within the allowed time.");

                await _logService.LogAsync(account, SkroutzLogType.PriceStock, SkroutzLogLevel.Error,
                    $"Batch {batchId} never completed; returning its {rows.Count} products to the queue.",
                    response.FormatDetails(), batchId: batchId);

                continue;
            }
        }
    }
}

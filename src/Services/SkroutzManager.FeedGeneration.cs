/*
 * Builds an account's product feed as an XML file plus a gzip copy, and records the result. In
 * automatic mode, products are enqueued first. Product rows are then read page by page in Id
 * order. Each row is built into a feed entry, and the row is either marked included or recorded as
 * skipped with a reason. Both outputs are first written to ".tmp" files, and ReplaceFileAsync
 * moves them into place only after both are complete. Leftover temporaries are deleted in all
 * cases. The account's feed statistics are then stored, and a summary is logged.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Xml;
using MelveVo.Plugin.Marketplace.Skroutz.Data;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Marketplace.Skroutz.Services
{
    public partial class SkroutzManager
    {
        public async Task<(int written, int skipped)> GenerateFeedAsync(SkroutzAccount account)
        {
            var sw = Stopwatch.StartNew();
            var failureExamples = new List<string>();
            var failureReasons = new Dictionary<string, int>();

            // Runs before paging starts, so rows enqueued here are included in this same feed. It
            // shares failureExamples with the build step below.
            if (account.FeedMode == FeedMode.Automatic)
                await EnqueueAutomaticAsync(account, failureExamples);

            var context = await _feedBuilder.PrepareContextAsync(account);
            // Checked before any file is created, so a missing store URL leaves the existing feed
            // untouched.
            if (string.IsNullOrEmpty(context.StoreUrl))
                throw new NopException("The store URL is not configured for this Skroutz account.");

            var folder = _fileProvider.MapPath(SkroutzDefaults.FeedFolder);
            if (!_fileProvider.DirectoryExists(folder))
                _fileProvider.CreateDirectory(folder);

            // The final paths are touched only by the two ReplaceFileAsync calls after both
            // temporary files have been fully written.
            var physicalPath = GetFeedFilePath(account.Id, false);
            var temporaryXmlPath = physicalPath + ".tmp";
            var zipPath = GetFeedFilePath(account.Id, true);
            var temporaryZipPath = zipPath + ".tmp";
            // The current time converted to the store's default time zone, used in the feed
            // header.
            var storeNow = _dateTimeHelper.ConvertToUserTime(DateTime.UtcNow, TimeZoneInfo.Utc, _dateTimeHelper.DefaultStoreTimeZone);
            var written = 0;
            var writtenWithVariations = 0;
            var skipped = 0;

            try
            {
                // The XML is written as UTF-8 without a byte-order mark.
                await using (var stream = new FileStream(temporaryXmlPath, FileMode.Create, FileAccess.Write, FileShare.None))
                await using (var xml = XmlWriter.Create(stream, new XmlWriterSettings
                {
                    Async = true,
                    Encoding = new UTF8Encoding(false),
                    Indent = true
                }))
                {
                    await _feedBuilder.WriteStartAsync(xml, storeNow);

                    // Keyset paging: each query passes the highest row Id seen so far, and the
                    // loop ends when a page comes back empty. For example, a page holding Ids 1 to
                    // 500 sets lastRowId to 500 for the next query.
                    var lastRowId = 0;
                    while (true)
                    {
                        var rows = await _productRowService.GetRowsForFeedAsync(account.Id, lastRowId, SkroutzDefaults.FeedPageSize);
                        if (!rows.Any())
                            break;

                        lastRowId = rows.Max(row => row.Id);
                        // The page's products are loaded in one call. A row whose product is
                        // missing gets null from GetValueOrDefault, and BuildAsync receives that
                        // null.
                        var productsById = (await _productService.GetProductsByIdsAsync(rows.Select(row => row.ProductId).Distinct().ToArray()))
                            .ToDictionary(product => product.Id);
                        var toUpdate = new List<SkroutzProduct>();
                        // One timestamp is shared by every row in this page.
                        var checkDateUtc = DateTime.UtcNow;

                        foreach (var row in rows)
                        {
                            string failure = null;
                            try
                            {
                                // BuildAsync returns either a feed product or a reason it could
                                // not build one.
                                var (feedProduct, reason) = await _feedBuilder.BuildAsync(context, productsById.GetValueOrDefault(row.ProductId), row, failureExamples);
                                if (feedProduct == null)
                                {
                                    failure = reason;
                                }
                                else
                                {
                                    await _feedBuilder.WriteProductAsync(xml, feedProduct);
                                    written++;
                                    // Counts products written with at least one variation, for the
                                    // summary log.
                                    if (feedProduct.Variations.Any())
                                        writtenWithVariations++;

                                    ApplyIncluded(account, row, feedProduct, checkDateUtc);
                                    toUpdate.Add(row);
                                    // Skips the skip bookkeeping below, which only applies to
                                    // failures.
                                    continue;
                                }
                            }
                            catch (Exception exception)
                            {
                                // A per-row exception becomes a skip reason, so one bad product
                                // does not stop the whole feed.
                                failure = "Exception: " + exception.Message;
                            }

                            skipped++;
                            failureReasons[failure] = failureReasons.GetValueOrDefault(failure) + 1;
                            // ApplySkip reports whether the row changed. Only rows it changed are
                            // saved.
                            if (ApplySkip(row, failure))
                                toUpdate.Add(row);
                        }

                        // Rows are saved once per page, not once per row.
                        await _productRowService.UpdateAsync(toUpdate);
                    }

                    await _feedBuilder.WriteEndAsync(xml);
                    // Flushed inside the using block so the temporary XML is complete before it is
                    // compressed below.
                    await xml.FlushAsync();
                }

                // Gzips the finished temporary XML into the temporary zip path.
                await using (var input = File.OpenRead(temporaryXmlPath))
                await using (var zipStream = File.Create(temporaryZipPath))
                await using (var gzip = new GZipStream(zipStream, CompressionLevel.Optimal))
                    await input.CopyToAsync(gzip);

                await ReplaceFileAsync(temporaryXmlPath, physicalPath);
                await ReplaceFileAsync(temporaryZipPath, zipPath);
            }
            finally
            {
                // Runs on success and on failure. Deletion errors are swallowed so that cleanup
                // cannot replace an exception thrown in the try block.
                foreach (var temporaryPath in new[] { temporaryXmlPath, temporaryZipPath })
                {
                    try
                    {
                        if (File.Exists(temporaryPath))
                            File.Delete(temporaryPath);
                    }
                    catch
                    {
                    }
                }
            }

            // The size reported is that of the uncompressed XML, not the gzip file.
            var size = new FileInfo(physicalPath).Length;
            var generatedUtc = DateTime.UtcNow;
            // The statistics are set on the in-memory account and also persisted through
            // UpdateStateAsync.
            account.LastFeedGeneratedUtc = generatedUtc;
            account.LastFeedProductCount = written;
            account.LastFeedSizeBytes = size;
            await _accountService.UpdateStateAsync(account.Id, state =>
            {
                state.LastFeedGeneratedUtc = generatedUtc;
                state.LastFeedProductCount = written;
                state.LastFeedSizeBytes = size;
            });

            sw.Stop();
            var details = new StringBuilder();
            if (failureReasons.Any())
            {
                details.AppendLine("Exclusion reasons:");
                // Lists the 20 most frequent skip reasons, highest count first.
                foreach (var (reason, count) in failureReasons.OrderByDescending(item => item.Value).Take(20))
                    details.AppendLine($"{count}x {reason}");
            }

            if (failureExamples.Any())
            {
                details.AppendLine();
                details.AppendLine("Examples:");
                // Lists at most 100 distinct example lines.
                foreach (var example in failureExamples.Distinct().Take(100))
                    details.AppendLine(example);
            }

            // 10 * 1024 * 1024 is 10,485,760 bytes.
            if (size > 10 * 1024 * 1024)
                details.AppendLine("The xml file is larger than 10 MB. Please note that this file cannot be processed by Skroutz.");

            // Logged as a warning whenever at least one row was skipped.
            await _logService.LogAsync(account,
                SkroutzLogType.Feed,
                skipped > 0 ? SkroutzLogLevel.Warning : SkroutzLogLevel.Information,
                $"Feed generated. Included products: {written}; variations: {writtenWithVariations}; skipped: {skipped}; size: {size / 1024} KB; duration: {sw.ElapsedMilliseconds} ms.",
                details.Length > 0 ? details.ToString().TrimEnd() : null);

            return (written, skipped);
        }
    }
}

/*
 * Reads and writes the Skroutz row table, whose rows tie a catalog product to a marketplace
 * account and carry its status, batch link and retry state. Every query is built as an IQueryable
 * over the repositories and runs once at the final ToListAsync, FirstOrDefaultAsync or
 * ToPagedListAsync, so product, category, store and row filters all go into one database query.
 * The feed, sync and missing-row readers are cursor-paged: the caller passes the largest Id seen
 * so far as afterId and gets up to count results ordered by Id. Writes go through UpdateAsync,
 * which stamps UpdatedOnUtc, and the retry reset uses the same path.
 */
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Nop.Services.Stores;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Marketplace.Skroutz.Services
{
    /// <summary>
    /// Holds no state beyond the injected repositories and store mapping service, and every public
    /// member is virtual so a derived service can replace it.
    /// </summary>
    public class SkroutzProductService
    {
        protected readonly IRepository<Product> _productRepository;
        protected readonly IRepository<ProductCategory> _productCategoryRepository;
        protected readonly IRepository<SkroutzProduct> _rowRepository;
        protected readonly IStoreMappingService _storeMappingService;

        public SkroutzProductService(
            IRepository<Product> productRepository,
            IRepository<ProductCategory> productCategoryRepository,
            IRepository<SkroutzProduct> rowRepository,
            IStoreMappingService storeMappingService)
        {
            _productRepository = productRepository;
            _productCategoryRepository = productCategoryRepository;
            _rowRepository = rowRepository;
            _storeMappingService = storeMappingService;
        }

        #region Rows (CRUD)
        public virtual async Task<SkroutzProduct> GetByIdAsync(int id)
        {
            // An id of zero or below returns null without a database call.
            return id > 0
                ? await _rowRepository.GetByIdAsync(id)
                : null;
        }

        public virtual async Task<IList<SkroutzProduct>> GetByIdsAsync(IList<int> ids)
        {
            // A null or empty list gives an empty list, never null.
            if (ids == null || !ids.Any())
                return new List<SkroutzProduct>();

            // Duplicates are dropped before the Contains filter, so [3, 3, 5] queries for 3 and 5
            // and returns at most two rows; ids with no row are absent, and result order is not
            // fixed because there is no OrderBy.
            var distinctIds = ids.Distinct().ToArray();

            return await _rowRepository.Table
                .Where(x => distinctIds.Contains(x.Id))
                .ToListAsync();
        }

        /// <summary>Returns the Skroutz row for a (product, account) pair, or null if not yet created.</summary>
        public virtual async Task<SkroutzProduct> GetRowAsync(int accountId, int productId)
        {
            // Returns null when the pair has no row.
            return await _rowRepository.Table
                .FirstOrDefaultAsync(x => x.AccountId == accountId && x.ProductId == productId);
        }

        /// <summary>Find a row by Skroutz's uid (used by feed and reconciliation).</summary>
        public virtual async Task<SkroutzProduct> GetRowByUniqueIdAsync(int accountId, string uniqueId)
        {
            if (string.IsNullOrWhiteSpace(uniqueId)) return null;
            // Trimming lets an input of " ABC " match a stored uid of "ABC"; blank or
            // whitespace-only input returns null without a query.
            uniqueId = uniqueId.Trim();
            return await _rowRepository.Table
                .FirstOrDefaultAsync(x => x.AccountId == accountId && x.UniqueId == uniqueId);
        }

        /// <summary>List rows for a product (all accounts if accountId==0).</summary>
        public virtual async Task<IList<SkroutzProduct>> GetRowsByProductAsync(int productId, int accountId = 0)
        {
            var query = _rowRepository.Table.Where(x => x.ProductId == productId);
            // An accountId of zero or below leaves the account filter off, so rows from all
            // accounts come back ordered by AccountId.
            if (accountId > 0)
                query = query.Where(x => x.AccountId == accountId);
            return await query.OrderBy(x => x.AccountId).ToListAsync();
        }

        public virtual async Task InsertAsync(SkroutzProduct row)
        {
            await _rowRepository.InsertAsync(row);
        }

        public virtual async Task UpdateAsync(SkroutzProduct row)
        {
            // Sets the timestamp on the caller's object, so the caller sees the new UpdatedOnUtc
            // after the save.
            row.UpdatedOnUtc = DateTime.UtcNow;
            await _rowRepository.UpdateAsync(row);
        }

        public virtual async Task UpdateAsync(IList<SkroutzProduct> rows)
        {
            if (rows == null || !rows.Any()) return;
            // One timestamp is taken for the whole list, so every row in a bulk update gets the
            // same UpdatedOnUtc.
            var now = DateTime.UtcNow;
            foreach (var r in rows)
                r.UpdatedOnUtc = now;
            await _rowRepository.UpdateAsync(rows);
        }

        /// <summary>Search Skroutz rows for admin grid, filtered by status, category and product text.</summary>
        public virtual async Task<IPagedList<SkroutzProduct>> SearchAsync(
            int accountId,
            int? statusId = null,
            string searchText = null,
            int? categoryId = null,
            int pageIndex = 0,
            int pageSize = int.MaxValue)
        {
            // The account filter always applies; status, category and text filters are optional
            // and combined with AND.
            var query = _rowRepository.Table.Where(x => x.AccountId == accountId);
            if (statusId.HasValue)
                query = query.Where(x => x.StatusId == statusId.Value);

            if (categoryId.HasValue)
            {
                // This query is not run on its own; it becomes an EXISTS subquery inside the row
                // query.
                var productCategories = _productCategoryRepository.Table.Where(x => x.CategoryId == categoryId.Value);
                query = query.Where(x => productCategories.Any(pc => pc.ProductId == x.ProductId));
            }

            if (!string.IsNullOrWhiteSpace(searchText))
            {
                var text = searchText.Trim();
                var products = _productRepository.Table.Where(x => x.Name.Contains(text) || x.Sku.Contains(text));
                // A row matches when its own UniqueId contains the text or its product's Name or
                // Sku does, so "AB1" finds a row whose uid holds "AB1" even when the product name
                // does not.
                query = query.Where(x => x.UniqueId.Contains(text) || products.Any(p => p.Id == x.ProductId));
            }

            // Ordering by ProductId and then Id gives a fixed order so pages stay stable; the
            // default pageSize of int.MaxValue returns everything in one page.
            return await query.OrderBy(x => x.ProductId).ThenBy(x => x.Id).ToPagedListAsync(pageIndex, pageSize);
        }

        /// <summary>
        /// Get rows created since lastId for feed delta updates (cursor-based).
        /// </summary>
        public virtual async Task<IList<SkroutzProduct>> GetRowsForFeedAsync(int accountId, int afterId, int count)
        {
            // Only Excluded rows are skipped, and every other status is fed. To page, pass afterId
            // 0 first and then the last Id of each page received.
            return await _rowRepository.Table
                .Where(x => x.AccountId == accountId && x.Id > afterId && x.StatusId != (int)SkroutzProductStatus.Excluded)
                .OrderBy(x => x.Id)
                .Take(count)
                .ToListAsync();
        }

        /// <summary>Get products that are eligible but have no Skroutz row for this account.</summary>
        public virtual async Task<IList<Product>> GetProductsWithoutRowAsync(SkroutzAccount account, int afterId, int count)
        {
            // A product is eligible only when it is not deleted, is published, is visible
            // individually and is a simple product.
            var query = _productRepository.Table
                .Where(x => x.Id > afterId &&
                            !x.Deleted &&
                            x.Published &&
                            x.VisibleIndividually &&
                            x.ProductTypeId == (int)ProductType.SimpleProduct);

            // Filter by product key: require non-null/non-empty key field
            switch (account.ProductKey)
            {
                case ProductKey.Sku:
                    // Only null and empty strings are rejected, so a key made only of spaces still
                    // passes; a ProductKey value without a case here adds no key filter.
                    query = query.Where(x => x.Sku != null && x.Sku != string.Empty);
                    break;
                case ProductKey.Gtin:
                    query = query.Where(x => x.Gtin != null && x.Gtin != string.Empty);
                    break;
                case ProductKey.ManufacturerPartNumber:
                    query = query.Where(x => x.ManufacturerPartNumber != null && x.ManufacturerPartNumber != string.Empty);
                    break;
            }

            // Narrows the query to products available in the account's store.
            query = await _storeMappingService.ApplyStoreMapping(query, account.StoreId);

            // Only include products not yet in the row table for this account.
            var rowsForAccount = _rowRepository.Table.Where(x => x.AccountId == account.Id);
            // This anti-join drops products that already have a row for this account, so a product
            // keeps appearing here until a row is inserted for it.
            query = query.Where(p => !rowsForAccount.Any(r => r.ProductId == p.Id));

            return await query.OrderBy(x => x.Id).Take(count).ToListAsync();
        }
        #endregion

        #region Status counts

        /// <summary>
        /// Returns (AccountId, StatusId, Count) tuples for summary cards.
        /// </summary>
        public virtual async Task<IList<(int AccountId, SkroutzProductStatus Status, int Count)>> GetStatusCountsAsync()
        {
            // Grouping runs in the database, so only account and status pairs with at least one
            // row appear, and zero counts are absent.
            var grouped = await _rowRepository.Table
                .GroupBy(x => new { x.AccountId, x.StatusId })
                .Select(g => new { g.Key.AccountId, g.Key.StatusId, Count = g.Count() })
                .ToListAsync();

            // The cast does not check StatusId against defined enum values.
            return grouped
                .Select(item => (item.AccountId, (SkroutzProductStatus)item.StatusId, item.Count))
                .ToList();
        }
        #endregion

        #region Batch helpers

        public virtual async Task<IList<(string BatchId, DateTime? SentOnUtc)>> GetPendingBatchesAsync(int accountId, int maxCount)
        {
            // Only rows with a BatchId count. Each batch reports the earliest BatchSentOnUtc among
            // its rows, and batches are ordered oldest first, with at most maxCount returned.
            var batches = await _rowRepository.Table
                .Where(x => x.AccountId == accountId && x.BatchId != null)
                .GroupBy(x => x.BatchId)
                .Select(g => new
                {
                    BatchId = g.Key,
                    SentOnUtc = g.Min(x => x.BatchSentOnUtc)
                })
                .OrderBy(x => x.SentOnUtc)
                .Take(maxCount)
                .ToListAsync();

            return batches.Select(item => (item.BatchId, item.SentOnUtc)).ToList();
        }

        /// <summary>
        /// Get all rows of a batch.
        /// </summary>
        public virtual async Task<IList<SkroutzProduct>> GetRowsByBatchAsync(int accountId, string batchId)
        {
            // Rows come back in no set order.
            return await _rowRepository.Table
                .Where(x => x.AccountId == accountId && x.BatchId == batchId)
                .ToListAsync();
        }

        /// <summary>
        /// Get pending rows (status Included, not in a batch) that are due for sync and below the attempt limit.
        /// </summary>
        public virtual async Task<IList<SkroutzProduct>> GetRowsToSyncAsync(int accountId, DateTime utcNow, int maxAttempts, int afterId, int count)
        {
            // A row is due when it is Included, not in a batch, below the attempt limit and never
            // scheduled or scheduled no later than utcNow. With maxAttempts 3, a row with 2
            // attempts is due and one with 3 is not.
            return await _rowRepository.Table
                .Where(x => x.AccountId == accountId &&
                            x.Id > afterId &&
                            x.StatusId == (int)SkroutzProductStatus.Included &&
                            x.BatchId == null &&
                            x.Attempts < maxAttempts &&
                            (x.NextAttemptOnUtc == null || x.NextAttemptOnUtc <= utcNow))
                .OrderBy(x => x.Id)
                .Take(count)
                .ToListAsync();
        }
        #endregion

        #region Retry operations

        public virtual async Task<int> RetryFailedBatchesAsync(int accountId)
        {
            // Selects Included rows with one or more attempts, whether or not they still hold a
            // BatchId.
            var rows = await _rowRepository.Table
                .Where(x => x.AccountId == accountId && x.Attempts > 0 && x.StatusId == (int)SkroutzProductStatus.Included)
                .ToListAsync();

            foreach (var row in rows)
            {
                // Zero attempts, no next-attempt time and no batch satisfy the GetRowsToSyncAsync
                // conditions for any maxAttempts above zero, so each reset row is due on the next
                // sync pass.
                row.Attempts = 0;
                row.NextAttemptOnUtc = null;
                row.LastPrice = null;
                row.LastQuantity = null;
                row.LastEnabled = null;
                row.BatchId = null;
                row.BatchSentOnUtc = null;
            }

            // The list overload also stamps UpdatedOnUtc; when no rows match it returns early and
            // the method reports 0.
            await UpdateAsync(rows);
            return rows.Count;
        }
        #endregion
    }
}

/*
 * Manages marketplace accounts: it lists and loads them, finds the active account that matches an
 * incoming feed or webhook token, and inserts, updates or deletes them. Token lookups use a cached
 * list that holds only the id and tokens of each active account. They compare tokens in constant
 * time and then load the full entity by id. Insert, update and delete clear that cache so the next
 * lookup rebuilds it. UpdateStateAsync saves without clearing it. Deleting an account first
 * removes its products, webhook events, order items and orders.
 */
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.Skroutz.Services;

public class SkroutzAccountService
{
    /// <summary>
    /// Key for the cached token list; GetActiveTokensAsync fills it and ClearCacheAsync removes it.
    /// </summary>
    private static readonly CacheKey AccountTokensKey = new("Skroutz.accounts.tokens");

    protected readonly IRepository<SkroutzAccount> _accountRepository;
    protected readonly IRepository<SkroutzOrder> _orderRepository;
    protected readonly IRepository<SkroutzOrderItem> _orderItemRepository;
    protected readonly IRepository<SkroutzProduct> _productRepository;
    protected readonly IRepository<SkroutzWebhookEvent> _webhookEventRepository;
    protected readonly IStaticCacheManager _staticCacheManager;

    public SkroutzAccountService(
        IRepository<SkroutzAccount> accountRepository,
        IRepository<SkroutzOrder> orderRepository,
        IRepository<SkroutzOrderItem> orderItemRepository,
        IRepository<SkroutzProduct> productRepository,
        IRepository<SkroutzWebhookEvent> webhookEventRepository,
        IStaticCacheManager staticCacheManager)
    {
        _accountRepository = accountRepository;
        _orderRepository = orderRepository;
        _orderItemRepository = orderItemRepository;
        _productRepository = productRepository;
        _webhookEventRepository = webhookEventRepository;
        _staticCacheManager = staticCacheManager;
    }

    /// <summary>
    /// An empty or whitespace value on either side never matches, so an account with no token
    /// cannot be selected. Both values are trimmed and UTF-8 encoded, and FixedTimeEquals returns
    /// false when the byte lengths differ.
    /// </summary>
    protected static bool TokenMatches(string posted, string expected)
    {
        if (string.IsNullOrWhiteSpace(posted) || string.IsNullOrWhiteSpace(expected))
            return false;

        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(posted.Trim()),
            Encoding.UTF8.GetBytes(expected.Trim()));
    }

    /// <summary>
    /// Only Id and the two tokens of active accounts are queried. AccountTokens objects are built
    /// after the query has run. ApiToken is not checked here, so an active account without
    /// credentials can still match a token.
    /// </summary>
    protected async Task<List<AccountTokens>> GetActiveTokensAsync()
    {
        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(AccountTokensKey);

        return await _staticCacheManager.GetAsync(cacheKey,
            async () => (await _accountRepository.Table
                .Where(account => account.Active)
                .Select(account => new { account.Id, account.FeedToken, account.WebhookToken })
                .ToListAsync())
                .Select(account => new AccountTokens
                {
                    Id = account.Id,
                    FeedToken = account.FeedToken,
                    WebhookToken = account.WebhookToken
                })
                .ToList());
    }

    protected async Task ClearCacheAsync()
    {
        await _staticCacheManager.RemoveAsync(AccountTokensKey);
    }

    /// <summary>
    /// An account has credentials when its ApiToken is non-blank; GetAllAccountsAsync uses this for
    /// its active filter.
    /// </summary>
    public static bool HasCredentials(SkroutzAccount account) => account is not null && !string.IsNullOrWhiteSpace(account.ApiToken);

    /// <summary>
    /// Returns SkroutzDefaults.TokenLength lowercase hex characters drawn from a cryptographic
    /// random source.
    /// </summary>
    public static string GenerateToken() => RandomNumberGenerator.GetHexString(SkroutzDefaults.TokenLength, lowercase: true);

    /// <summary>
    /// Accounts are sorted by DisplayOrder, then Name, then Id, so ties keep a stable order. The
    /// activeOnly filter runs in memory on the loaded list.
    /// </summary>
    public virtual async Task<IList<SkroutzAccount>> GetAllAccountsAsync(bool activeOnly = false)
    {
        var accounts = await _accountRepository.Table
                .OrderBy(account => account.DisplayOrder)
                .ThenBy(account => account.Name)
                .ThenBy(account => account.Id)
                .ToListAsync();

        return activeOnly
            ? accounts.Where(account => account.Active && HasCredentials(account)).ToList()
            : accounts;
    }

    /// <summary>
    /// Ids of zero or less return null without querying.
    /// </summary>
    public virtual async Task<SkroutzAccount> GetAccountByIdAsync(int accountId)
        => accountId <= 0
            ? null
            : await _accountRepository.GetByIdAsync(accountId);

    public virtual async Task<SkroutzAccount> GetAccountByFeedTokenAsync(string token)
    {
        // Tokens over 64 characters are rejected before any comparison. The first active account
        // whose FeedToken matches wins.
        if (string.IsNullOrWhiteSpace(token) || token.Length > 64)
            return null;

        var match = (await GetActiveTokensAsync()).FirstOrDefault(item => TokenMatches(token, item.FeedToken));

        // The account is reloaded by id, so the caller receives the repository entity rather than
        // cached data.
        return match is null ? null : await GetAccountByIdAsync(match.Id);
    }

    public virtual async Task<SkroutzAccount> GetAccountByWebhookTokenAsync(string token)
    {
        if (string.IsNullOrWhiteSpace(token) || token.Length > 64)
            return null;

        // Same lookup as the feed version, matched against WebhookToken.
        var match = (await GetActiveTokensAsync()).FirstOrDefault(item => TokenMatches(token, item.WebhookToken));

        return match is null ? null : await GetAccountByIdAsync(match.Id);
    }
    
    public virtual async Task InsertAccountAsync(SkroutzAccount account)
    {
        // Blank tokens are generated here so that a new account can be found through both token
        // lookups.
        if (string.IsNullOrWhiteSpace(account.FeedToken))
            account.FeedToken = GenerateToken();

        if (string.IsNullOrWhiteSpace(account.WebhookToken))
            account.WebhookToken = GenerateToken();

        await _accountRepository.InsertAsync(account, false);
        await ClearCacheAsync();
    }

    public virtual async Task UpdateAccountAsync(SkroutzAccount account)
    {
        // Stamps the modification time in UTC before saving.
        account.UpdatedOnUtc = DateTime.UtcNow;

        await _accountRepository.UpdateAsync(account, false);
        await ClearCacheAsync();
    }

    /// <summary>
    /// Applies the caller's change to the loaded account and saves it; an unknown id is silently
    /// ignored. The token cache is not cleared, so Active or token changes made here reach lookups
    /// only after another write clears it.
    /// </summary>
    public virtual async Task UpdateStateAsync(int accountId, Action<SkroutzAccount> update)
    {
        ArgumentNullException.ThrowIfNull(update);

        var account = await GetAccountByIdAsync(accountId);

        if (account is null)
            return;

        update(account);
        await _accountRepository.UpdateAsync(account, false);
    }

    public virtual async Task DeleteAccountAsync(SkroutzAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);

        var accountId = account.Id;

        // Rows that depend on the account are removed before the account itself.
        await _productRepository.DeleteAsync(product => product.AccountId == accountId);
        await _webhookEventRepository.DeleteAsync(webhookEvent => webhookEvent.AccountId == accountId);

        // Order items reference orders, not the account, so the order ids are collected first.
        var orderIds = await _orderRepository.Table
            .Where(order => order.AccountId == accountId)
            .Select(order => order.Id)
            .ToListAsync();

        // Each Contains list stays at 1000 ids or fewer. For example, 2,500 orders give three
        // deletes, of 1000, 1000 and 500 ids.
        foreach (var chunk in orderIds.Chunk(1000))
            await _orderItemRepository.DeleteAsync(item => chunk.Contains(item.SkroutzOrderId));

        // Orders are removed only after their items, and then the account is removed and the cache
        // cleared.
        await _orderRepository.DeleteAsync(order => order.AccountId == accountId);
        await _accountRepository.DeleteAsync(account, false);
        await ClearCacheAsync();
    }

    public class AccountTokens
    {
        public int Id { get; set; }
        public string FeedToken { get; set; }
        public string WebhookToken { get; set; }
    }
}

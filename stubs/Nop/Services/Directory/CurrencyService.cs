// Stand-in for nopCommerce: currencies and conversion; written from the plugin's calls.
using Nop.Core.Domain.Directory;
using Nop.Data;

namespace Nop.Services.Directory;

public interface ICurrencyService
{
    Task<Currency> GetCurrencyByIdAsync(int currencyId);

    Task<Currency> GetCurrencyByCodeAsync(string currencyCode);

    /// <summary>Converts an amount in the primary store currency (CurrencySettings.PrimaryStoreCurrencyId) to the target currency.</summary>
    Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency);
}

public class CurrencyService(IRepository<Currency> currencyRepository, CurrencySettings currencySettings) : ICurrencyService
{
    public async Task<Currency> GetCurrencyByIdAsync(int currencyId) =>
        currencyId > 0 ? await currencyRepository.GetByIdAsync(currencyId) : null;

    public async Task<Currency> GetCurrencyByCodeAsync(string currencyCode)
    {
        if (string.IsNullOrEmpty(currencyCode))
            return null;

        var code = currencyCode.ToUpperInvariant();
        return await currencyRepository.Table.FirstOrDefaultAsync(currency => currency.CurrencyCode.ToUpper() == code);
    }

    public async Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency)
    {
        ArgumentNullException.ThrowIfNull(targetCurrency);

        var primary = await GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId)
            ?? throw new InvalidOperationException("Primary store currency cannot be loaded");

        if (primary.Id == targetCurrency.Id)
            return amount;
        if (primary.Rate == decimal.Zero)
            throw new InvalidOperationException($"Exchange rate not set for currency [{primary.CurrencyCode}]");

        // rates are relative to a common exchange-rate currency
        return amount / primary.Rate * targetCurrency.Rate;
    }
}

// Stand-in for nopCommerce: product prices with or without tax; written from the plugin's calls.
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Services.Tax;

public interface ITaxService
{
    /// <summary>The price with or without tax, from a stored price without tax (nopCommerce's default), and the tax rate.</summary>
    Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer);

    Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, int taxCategoryId, decimal price,
        bool includingTax, Customer customer, bool priceIncludesTax);
}

/// <summary>
/// The rate of a tax category is the percentage in the Setting row "tax.taxprovider.fixedorbycountrystatezip.taxcategoryid{id}"
/// (nopCommerce's fixed-rate provider); when no such row is stored the rate is 0. Tax-exempt customers pay no tax.
/// </summary>
public class TaxService(IRepository<Setting> settingRepository) : ITaxService
{
    public const string TaxRateSettingPrefix = "tax.taxprovider.fixedorbycountrystatezip.taxcategoryid";

    protected decimal GetTaxRate(int taxCategoryId, Customer customer)
    {
        if (customer?.IsTaxExempt == true)
            return decimal.Zero;

        var name = TaxRateSettingPrefix + taxCategoryId;
        var value = settingRepository.Table.FirstOrDefault(s => s.Name == name && s.StoreId == 0)?.Value;
        return decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var rate)
            ? rate
            : decimal.Zero;
    }

    public Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer) =>
        GetProductPriceAsync(product, product.TaxCategoryId, price, includingTax, customer, false);

    public Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, int taxCategoryId, decimal price,
        bool includingTax, Customer customer, bool priceIncludesTax)
    {
        var taxRate = GetTaxRate(taxCategoryId, customer);

        if (priceIncludesTax && !includingTax)
            price /= 1 + taxRate / 100;
        else if (!priceIncludesTax && includingTax)
            price *= 1 + taxRate / 100;

        return Task.FromResult((Math.Max(price, decimal.Zero), taxRate));
    }
}

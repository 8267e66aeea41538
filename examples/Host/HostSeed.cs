// Example host: the store data a nopCommerce shop brings (store, language, currency, country, roles, administrator,
// weights, a category and a few products, one with size combinations), written once into an empty database.
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;

namespace Host;

/// <summary>
/// Seeds the host database. HostSetup.ConfigureAsync installs the plugin only when this returns
/// true.
/// </summary>
public static class HostSeed
{
    /// <returns>Whether the database was empty and got seeded</returns>
    public static async Task<bool> SeedAsync(IServiceProvider services, string storeUrl)
    {
        // Resolves the repository from the given provider on each call, so every insert goes
        // through the caller's scope.
        IRepository<T> Repository<T>() where T : Nop.Core.BaseEntity => services.GetRequiredService<IRepository<T>>();
        // Inserts one entity at a time. Later steps read each entity's Id right after it is
        // inserted, so rows must be inserted before anything refers to them.
        async Task InsertAllAsync<T>(IEnumerable<T> entities) where T : Nop.Core.BaseEntity
        {
            foreach (var entity in entities)
                await Repository<T>().InsertAsync(entity);
        }

        // Only the Store table decides whether seeding runs. If any store is present, nothing
        // below is written and the method returns false.
        if (Repository<Store>().Table.Any())
            return false;

        await Repository<Store>().InsertAsync(new Store { Name = "Host store", Url = storeUrl });
        var language = new Language { Name = "English", LanguageCulture = "en-US", Published = true, DisplayOrder = 1 };
        await Repository<Language>().InsertAsync(language);
        var euro = new Currency { Name = "Euro", CurrencyCode = "EUR", Rate = 1 };
        await Repository<Currency>().InsertAsync(euro);
        // The currency is inserted first so that its Id exists when the primary store currency
        // setting is saved.
        await services.GetRequiredService<ISettingService>().SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = euro.Id });
        await Repository<Country>().InsertAsync(new Country { Name = "Greece", TwoLetterIsoCode = "GR" });
        // The ratio is 1 for kg and 1000 for grams, so a product weight of 0.4 in kilograms
        // corresponds to 400 grams.
        await InsertAllAsync(new List<MeasureWeight>
        {
            new() { Name = "kg(s)", SystemKeyword = "kg", Ratio = 1 },
            new() { Name = "gram(s)", SystemKeyword = "grams", Ratio = 1000 }
        });

        // The order of roles matters: roles[0], Administrators, is the role mapped to the seeded
        // administrator below.
        var roles = new List<CustomerRole>
        {
            new() { Name = "Administrators", SystemName = "Administrators", Active = true, IsSystemRole = true },
            new() { Name = "Registered", SystemName = NopCustomerDefaults.RegisteredRoleName, Active = true, IsSystemRole = true },
            new() { Name = "Guests", SystemName = NopCustomerDefaults.GuestsRoleName, Active = true, IsSystemRole = true }
        };
        await InsertAllAsync(roles);
        // HostSetup.AdminEmail serves as both email and username, and HostWorkContext finds the
        // current customer by that email.
        var admin = new Customer { CustomerGuid = Guid.NewGuid(), Email = HostSetup.AdminEmail, Username = HostSetup.AdminEmail, Active = true, CreatedOnUtc = DateTime.UtcNow };
        await Repository<Customer>().InsertAsync(admin);
        // Needs both admin.Id and roles[0].Id, which exist only after the two inserts above.
        await Repository<CustomerCustomerRoleMapping>().InsertAsync(new CustomerCustomerRoleMapping { CustomerId = admin.Id, CustomerRoleId = roles[0].Id });

        var category = new Category { Name = "Clothing", Published = true };
        await Repository<Category>().InsertAsync(category);
        // Local factory for simple products that are published and shippable. Stock is managed on
        // the product, the weight is 0.4 and order quantities run from 1 to 100.
        Product NewProduct(string name, string sku, string gtin, decimal price, int stock) => new()
        {
            ProductType = ProductType.SimpleProduct, VisibleIndividually = true, Published = true, IsShipEnabled = true,
            Name = name, ShortDescription = name + " from the host store", Sku = sku, Gtin = gtin, ManufacturerPartNumber = sku,
            Price = price, StockQuantity = stock, Weight = 0.4m, ManageInventoryMethod = ManageInventoryMethod.ManageStock,
            OrderMinimumQuantity = 1, OrderMaximumQuantity = 100, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow
        };
        // Seeded with stock 25, 4 and 0. The jacket's 0 doesn't count, because its stock is
        // switched to the size combinations below.
        var products = new List<Product>
        {
            NewProduct("Cotton T-shirt", "SKU-1001", "5201234567890", 19.90m, 25),
            NewProduct("Linen shirt", "SKU-1002", "5201234567906", 39.00m, 4),
            NewProduct("Denim jacket", "SKU-2001", "5201234567913", 79.00m, 0)
        };
        // The jacket keeps stock per attribute combination. Its stock is therefore the 3 units of
        // M and 5 units of L seeded below, not the product's own 0.
        products[2].ManageInventoryMethod = ManageInventoryMethod.ManageStockByAttributes;
        await InsertAllAsync(products);
        // Runs after the products are inserted, since each category mapping needs the product's
        // Id.
        await InsertAllAsync(products.Select(product => new ProductCategory { ProductId = product.Id, CategoryId = category.Id }));

        //the jacket comes in sizes: one combination per size value
        var size = new ProductAttribute { Name = "Size" };
        await Repository<ProductAttribute>().InsertAsync(size);
        // Attaches the Size attribute to the jacket. The mapping Id is then written into each
        // combination's AttributesXml.
        var mapping = new ProductAttributeMapping { ProductId = products[2].Id, ProductAttributeId = size.Id };
        await Repository<ProductAttributeMapping>().InsertAsync(mapping);
        // For each size, the value is inserted first so its Id can go into the combination's
        // attribute XML, which names the mapping and the chosen value. M gets stock 3 and L gets
        // stock 5.
        foreach (var (value, stock) in new[] { ("M", 3), ("L", 5) })
        {
            var attributeValue = new ProductAttributeValue { ProductAttributeMappingId = mapping.Id, Name = value };
            await Repository<ProductAttributeValue>().InsertAsync(attributeValue);
            await Repository<ProductAttributeCombination>().InsertAsync(new ProductAttributeCombination
            {
                ProductId = products[2].Id,
                Sku = $"SKU-2001-{value}",
                StockQuantity = stock,
                AttributesXml = $"<Attributes><ProductAttribute ID=\"{mapping.Id}\"><ProductAttributeValue><Value>{attributeValue.Id}</Value></ProductAttributeValue></ProductAttribute></Attributes>"
            });
        }

        //the nopCommerce texts the plugin's pages and messages read
        await services.GetRequiredService<ILocalizationService>().AddOrUpdateLocaleResourceAsync(new Dictionary<string, string>
        {
            ["Admin.Common.All"] = "All",
            ["Admin.Common.Name"] = "Name",
            ["Admin.Common.MaxLength"] = "Enter no more than {0} characters.",
            ["Admin.Common.NoItemsSelected"] = "No items selected.",
            ["Admin.Plugins.Saved"] = "The settings were saved.",
            ["Admin.Catalog.Products.List.SearchCategory.All"] = "All",
            ["Admin.Promotions.Campaigns.Fields.Store.Required"] = "Select a store."
        });

        // Reached only after every entity above has been written into an empty database.
        return true;
    }
}

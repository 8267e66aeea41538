// Stand-in for nopCommerce: registration of the stand-in services; written for the host.
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Configuration;
using Nop.Core.Events;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Services.Html;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Seo;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace Nop.Services;

public static class ServiceCollectionExtensions
{
    /// <summary>Registers every stand-in service (scoped) and the settings classes the plugin injects, loaded from the Setting rows.</summary>
    public static IServiceCollection AddNopServices(this IServiceCollection services)
    {
        services.AddHttpContextAccessor();

        services.AddScoped<IAddressService, AddressService>();
        services.AddScoped<ICategoryService, CategoryService>();
        services.AddScoped<ICountryService, CountryService>();
        services.AddScoped<ICurrencyService, CurrencyService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<ICustomNumberFormatter, CustomNumberFormatter>();
        services.AddScoped<IDateTimeHelper, DateTimeHelper>();
        services.AddScoped<IEncryptionService, EncryptionService>();
        services.AddScoped<IEventPublisher, EventPublisher>();
        services.AddScoped<IGenericAttributeService, GenericAttributeService>();
        services.AddScoped<IHtmlFormatter, HtmlFormatter>();
        services.AddScoped<ILanguageService, LanguageService>();
        services.AddScoped<ILocalizationService, LocalizationService>();
        services.AddScoped<ILogger, DefaultLogger>();
        services.AddScoped<IManufacturerService, ManufacturerService>();
        services.AddScoped<IMeasureService, MeasureService>();
        services.AddScoped<INotificationService, NotificationService>();
        services.AddScoped<IOrderProcessingService, OrderProcessingService>();
        services.AddScoped<IOrderService, OrderService>();
        services.AddScoped<IPdfService, PdfService>();
        services.AddScoped<IPermissionService, PermissionService>();
        services.AddScoped<IPictureService, PictureService>();
        services.AddScoped<IProductAttributeFormatter, ProductAttributeFormatter>();
        services.AddScoped<IProductAttributeParser, ProductAttributeParser>();
        services.AddScoped<IProductAttributeService, ProductAttributeService>();
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<IScheduleTaskService, ScheduleTaskService>();
        services.AddScoped<ISettingService, SettingService>();
        services.AddScoped<IShipmentService, ShipmentService>();
        services.AddScoped<IStateProvinceService, StateProvinceService>();
        services.AddScoped<IStoreMappingService, StoreMappingService>();
        services.AddScoped<IStoreService, StoreService>();
        services.AddScoped<ITaxService, TaxService>();
        services.AddScoped<IUrlRecordService, UrlRecordService>();

        AddSettings<AddressSettings>(services);
        AddSettings<CurrencySettings>(services);
        AddSettings<CustomerSettings>(services);
        AddSettings<TaxSettings>(services);

        return services;
    }

    /// <summary>
    /// Unlike nopCommerce, which registers every settings class it finds and loads each for the
    /// current store, only the four classes above are registered and each is loaded without a store
    /// id.
    /// </summary>
    private static void AddSettings<T>(IServiceCollection services) where T : class, ISettings, new() =>
        services.AddScoped(provider => provider.GetRequiredService<ISettingService>().LoadSettingAsync<T>().GetAwaiter().GetResult());
}

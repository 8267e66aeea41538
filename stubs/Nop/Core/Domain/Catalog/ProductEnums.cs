// Stand-in for nopCommerce: product enums; written from the plugin's calls (the plugin queries ProductTypeId == 5 for simple products).
namespace Nop.Core.Domain.Catalog;

public enum ProductType
{
    SimpleProduct = 5
}

public enum ManageInventoryMethod
{
    DontManageStock = 0,
    ManageStock = 1,
    ManageStockByAttributes = 2
}

public enum LowStockActivity
{
    Nothing = 0
}

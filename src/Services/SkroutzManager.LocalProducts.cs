/*
 * Finds the local product, and optionally the attribute combination, for a Skroutz order line. It
 * tries one source after another and stops at the first result that passes IsValidOrderProduct.
 * The order is: a variation uid of the form "<uid>_<combinationId>", the mapped product row, the
 * account's ProductKey field, the EAN, the MPN, and finally an earlier-created unknown product. If
 * nothing matches, it creates or picks a fallback product according to UnknownProductBehaviour,
 * unless createUnknown is false.
 */
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Skroutz.Api;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Marketplace.Skroutz.Services;

/// <summary>
/// Provides core functionality and management operations for Skroutz marketplace integration within the application.
/// </summary>
public partial class SkroutzManager
{
	#region Resolve local products

	/// <summary>
	/// Tries to map a marketplace line to a local valid product; when absent, optionally
	/// creates an unknown product using the account's behaviour.
	/// </summary>
	public async Task<(Product Product, ProductAttributeCombination Combination)> ResolveLocalProductAsync(
		LineItemDto line,
		SkroutzAccount account,
		bool createUnknown = true)
	{
		// A missing shop uid becomes an empty string so that the lookups and the unknown-product
		// SKU below have a value.
		var shopUid = line.ShopUid?.Trim() ?? string.Empty;

		// Id-mapped products stay stable even if their SKU later changes.
		if ((line.ShopVariationUid ?? line.Size?.ShopVariationUid)?.Trim() is string variationUid
			&& variationUid.LastIndexOf('_') is var separator and > 0
			&& int.TryParse(variationUid[(separator + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var combinationId))
		{
			// The split uses the last underscore. For example, "AB_C_12" looks up row "AB_C" and
			// combination 12. An underscore at index 0 is rejected by the "> 0" test.
			var row = await _productRowService.GetRowByUniqueIdAsync(account.Id, variationUid[..separator]);
			var productById = row is null ? null : await _productService.GetProductByIdAsync(row.ProductId);
			var combinationById = await _productAttributeService.GetProductAttributeCombinationByIdAsync(combinationId);
			// The combination must belong to the row's product. Otherwise the lookup falls through
			// to the plain uid matching below.
			if (IsValidOrderProduct(productById) && combinationById is not null && combinationById.ProductId == productById.Id)
				return (productById, combinationById);
		}

		// A row mapped by the full shop uid yields the whole product, never a combination.
		var mappedRow = await _productRowService.GetRowByUniqueIdAsync(account.Id, shopUid);
		if (mappedRow is not null)
		{
			var mappedProduct = await _productService.GetProductByIdAsync(mappedRow.ProductId);
			if (IsValidOrderProduct(mappedProduct))
				return (mappedProduct, null);
		}

		if (!string.IsNullOrEmpty(shopUid))
		{
			Product productByUid = null;
			ProductAttributeCombination combinationByUid = null;

			// The account's ProductKey decides which product field the shop uid is compared with.
			// SKU is the default.
			switch (account.ProductKey)
			{
				case ProductKey.Id:
					// A uid that is not an integer leaves productByUid null, and the code moves
					// on.
					if (int.TryParse(shopUid, NumberStyles.Integer, CultureInfo.InvariantCulture, out var productId))
						productByUid = await _productService.GetProductByIdAsync(productId);
					break;
				case ProductKey.Gtin:
					// Deleted products are excluded. If several products share the value, the
					// lowest Id wins.
					productByUid = await _productRepository.Table
						.Where(p => !p.Deleted && p.Gtin == shopUid)
						.OrderBy(p => p.Id)
						.FirstOrDefaultAsync();
					if (IsValidOrderProduct(productByUid))
						return (productByUid, null);
					// Falls back to a combination with the same GTIN. Whether its owning product
					// is usable is checked further down.
					combinationByUid = await _productAttributeCombinationRepository.Table
						.Where(c => c.Gtin == shopUid)
						.OrderBy(c => c.Id)
						.FirstOrDefaultAsync();
					break;
				case ProductKey.ManufacturerPartNumber:
					productByUid = await _productRepository.Table
						.Where(p => !p.Deleted && p.ManufacturerPartNumber == shopUid)
						.OrderBy(p => p.Id)
						.FirstOrDefaultAsync();
					if (IsValidOrderProduct(productByUid))
						return (productByUid, null);
					combinationByUid = await _productAttributeCombinationRepository.Table
						.Where(c => c.ManufacturerPartNumber == shopUid)
						.OrderBy(c => c.Id)
						.FirstOrDefaultAsync();
					break;
				default:
					// By default the uid is matched against the product SKU, then against
					// combination SKUs.
					productByUid = await _productService.GetProductBySkuAsync(shopUid);
					if (IsValidOrderProduct(productByUid))
						return (productByUid, null);
					combinationByUid = await _productAttributeService.GetProductAttributeCombinationBySkuAsync(shopUid);
					break;
			}
			// Repeated here mainly for the Id case, which has no early return inside the switch.
			if (IsValidOrderProduct(productByUid))
				return (productByUid, null);

			if (combinationByUid is not null)
			{
				// Use the product the matched combination belongs to.
				var fallbackProduct = await _productService.GetProductByIdAsync(combinationByUid.ProductId);
				// The combination is returned together with the product that owns it.
				if (IsValidOrderProduct(fallbackProduct))
					return (fallbackProduct, combinationByUid);
			}
		}

		// The size-level EAN takes priority over the line-level EAN. Both pass through
		// SkroutzFeedBuilder.GetEan first.
		var ean = SkroutzFeedBuilder.GetEan(line.Size?.Ean ?? line.Ean);
		if (!string.IsNullOrEmpty(ean))
		{
			var productByEan = await _productRepository.Table
				.Where(p => !p.Deleted && p.Gtin == ean)
				.OrderBy(p => p.Id)
				.FirstOrDefaultAsync();
			if (IsValidOrderProduct(productByEan))
				return (productByEan, null);
			var combinationByEan = await _productAttributeCombinationRepository.Table
				.Where(c => c.Gtin == ean)
				.OrderBy(c => c.Id)
				.FirstOrDefaultAsync();
			var combinationProduct = combinationByEan is null
				? null
				: await _productService.GetProductByIdAsync(combinationByEan.ProductId);
			if (IsValidOrderProduct(combinationProduct))
				return (combinationProduct, combinationByEan);
		}

		// MPN is matched against products only, not combinations.
		var mpn = (line.Size?.Mpn ?? line.Mpn)?.Trim();
		if (!string.IsNullOrEmpty(mpn))
		{
			var productByMpn = await _productRepository.Table
				.Where(p => !p.Deleted && p.ManufacturerPartNumber == mpn)
				.OrderBy(p => p.Id)
				.FirstOrDefaultAsync();
			if (IsValidOrderProduct(productByMpn))
				return (productByMpn, null);
		}

		// A product created earlier for this same uid is reused, so repeat orders do not insert
		// duplicates.
		var unknownSku = SkroutzDefaults.UnknownProductSkuPrefix + shopUid;
		var existingUnknown = await _productService.GetProductBySkuAsync(unknownSku);
		if (IsValidOrderProduct(existingUnknown))
			return (existingUnknown, null);

		// Returns before any insert. AcceptOrderAsync calls this method with false.
		if (!createUnknown)
			return (null, null);

		switch (account.UnknownProductBehaviour)
		{
			case UnknownProductBehaviour.UseOneVirtualProduct:
				// Every unknown line maps to a single shared virtual product with a price of 0.
				// That product is created the first time it is needed.
				var virtualProduct = await _productService.GetProductBySkuAsync(SkroutzDefaults.VirtualProductSku);
				if (IsValidOrderProduct(virtualProduct))
					return (virtualProduct, null);

				virtualProduct = CreateUnpublishedProduct(
					SkroutzDefaults.VirtualProductSku,
					SkroutzDefaults.VirtualProductName,
					0m);
				await _productService.InsertProductAsync(virtualProduct);
				return (virtualProduct, null);

			case UnknownProductBehaviour.SkipOrder:
				// Both values are null. AcceptOrderAsync turns this into a line rejection.
				return (null, null);

			default:
				// Uses the line's product name when present. Otherwise it falls back to the
				// virtual product name followed by the uid.
				var productName = string.IsNullOrWhiteSpace(line.ProductName)
					? $"{SkroutzDefaults.VirtualProductName} {shopUid}".Trim()
					: line.ProductName.Trim();

				// The new product gets the unknown-uid SKU and the line's unit price, so it is
				// found again at the existing-unknown check above.
				var unknownProduct = CreateUnpublishedProduct(unknownSku, productName, line.UnitPrice);
				await _productService.InsertProductAsync(unknownProduct);
				// Logged as an error so that someone notices the product needs mapping.
				await _logService.LogAsync(account, SkroutzLogType.Error, SkroutzLogLevel.Error,
					$"Unknown Skroutz product {shopUid}: created unpublished product {productName}",
					null, 0, unknownProduct.Id, shopUid);
				return (unknownProduct, null);
		}
	}
	#endregion
}

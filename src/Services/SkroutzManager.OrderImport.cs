/*
 * Turns one Skroutz order, given as its stored record plus the fetched DTO, into a shop order with
 * addresses, items, notes and stock changes. ImportOrderAsync first decides whether the order may
 * be imported at all: the FBS setting, at least one active line, and every line resolving to a
 * local product. On a skip it marks the record Skipped and returns null before any customer,
 * address or order is created. It then picks the customer, language and currency rate, prices the
 * lines in euro, inserts the addresses, the order and its items, and links the stored record and
 * its items to what was created. Order events are published last, and a failure there is only
 * logged.
 */
using System.Text;
using MelveVo.Plugin.Marketplace.Skroutz.Api;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Events;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Marketplace.Skroutz.Services;

/// <summary>
/// Represents the manager to use different requests
/// </summary>
public partial class SkroutzManager
{
    /// <summary>
    /// Returns the inserted order, or null when the record was skipped. An order with no line of
    /// positive quantity throws NopException, and the record is left unchanged.
    /// </summary>
    public async Task<Nop.Core.Domain.Orders.Order> ImportOrderAsync(SkroutzOrder record, SkroutzAccount account, SkroutzOrderDto order)
    {
        var skroutzOrderCode = record.Code;
        // FBS orders are skipped when the account does not import them, and they are marked as
        // needing no shipment.
        if (record.FulfilledBySkroutz && !account.ImportFbsOrders)
        {
            record.ImportStatus = SkroutzOrderImportStatus.Skipped;
            record.ShipmentStatus = SkroutzShipmentStatus.NotRequired;
            record.LastError = "Skroutz FBS orders are disabled by account settings";
            await _skroutzOrderService.UpdateAsync(record);
            return null;
        }

        // Filter out zero-quantity lines
        var activeLines = (order.LineItems ?? new List<LineItemDto>())
            .Where(line => line.Quantity > 0)
            .ToList();

        if (!activeLines.Any())
            throw new NopException("Skroutz order has no active line items");

        var lineProducts = new List<(LineItemDto Line, Product Product, ProductAttributeCombination Combination)>();
        foreach (var line in activeLines)
        {
            // If a line resolves to no product even with createUnknown set, the whole order is
            // skipped, not just that line, and the warning names the missing UID.
            var resolved = await ResolveLocalProductAsync(line, account, createUnknown: true);
            if (resolved.Product == null)
            {
                record.ImportStatus = SkroutzOrderImportStatus.Skipped;
                record.LastError = $"Skroutz product UID '{line.ShopUid}' for product '{line.ProductName}' was not found.";
                await _skroutzOrderService.UpdateAsync(record);
                await _logService.LogAsync(account, SkroutzLogType.OrderImport, SkroutzLogLevel.Warning,
                    $"Skroutz order {skroutzOrderCode} was skipped. {record.LastError}", correlationId: skroutzOrderCode);

                return null;
            }

            lineProducts.Add((line, resolved.Product, resolved.Combination));
        }

        // The account's own virtual customer email wins when set, trimmed; otherwise the default
        // is used.
        var defaultVirtualCustomerEmail = string.IsNullOrWhiteSpace(account.VirtualCustomerEmail)
            ? SkroutzDefaults.DefaultVirtualCustomerEmail
            : account.VirtualCustomerEmail.Trim();
        
        // Only letters, digits, '-', '.' and '_' survive. Example: the id "ab 12/x" becomes
        // "ab12x". An id that ends up empty falls back to the virtual customer.
        var skroutzCustomerId = new string((order.Customer?.Id ?? string.Empty).Where(character =>
            char.IsLetterOrDigit(character) || character is '-' or '.' or '_').ToArray());
        var customerEmail = account.UseOneCustomerForAllOrders || string.IsNullOrEmpty(skroutzCustomerId)
            ? defaultVirtualCustomerEmail
            : $"{skroutzCustomerId}@{SkroutzDefaults.CustomerEmailDomain}";
        
        // A per-buyer email that already belongs to a customer who is not a Skroutz customer is
        // not reused. The order goes to the virtual customer instead of that existing account.
        if (!string.Equals(customerEmail, defaultVirtualCustomerEmail, StringComparison.InvariantCultureIgnoreCase) &&
            await _customerService.GetCustomerByEmailAsync(customerEmail) is { } existingCustomer &&
            !await IsSkroutzCustomerAsync(existingCustomer))
        {
            customerEmail = defaultVirtualCustomerEmail;
        }

        var customer = await GetOrCreateCustomerAsync(customerEmail, account.StoreId);
        var store = await _storeService.GetStoreByIdAsync(account.StoreId);
        var storeLanguages = await _languageService.GetAllLanguagesAsync(storeId: account.StoreId);
        // A Greek culture (prefix "el", ignoring case) among the store's languages is preferred.
        // Otherwise the first store language is used, then the first language of all stores, and
        // with none at all the import throws.
        var language = storeLanguages
            .FirstOrDefault(item => item.LanguageCulture?.StartsWith("el", StringComparison.InvariantCultureIgnoreCase) == true)
            ?? storeLanguages.FirstOrDefault()
            ?? (await _languageService.GetAllLanguagesAsync(storeId: 0)).FirstOrDefault()
            ?? throw new NopException("No application language found");
        
        var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        // A zero rate is refused because the primary rate is the divisor in the EUR rate below.
        if (primaryCurrency == null || primaryCurrency.Rate == decimal.Zero)
            throw new NopException("The application currency rate is not configured");
        
        var skroutzCurrency = await _currencyService.GetCurrencyByCodeAsync("EUR");
        // currencyRate is the EUR rate relative to the primary currency, or 1 when EUR is missing
        // or has no positive rate. Example: primary rate 1 and EUR rate 0.9 give 0.9, so
        // AdjustPrice stores 9.00 EUR as 10.00. Only a missing EUR currency is mentioned in the
        // order note.
        var currencyRate = skroutzCurrency != null && skroutzCurrency.Rate > decimal.Zero
            ? skroutzCurrency.Rate / primaryCurrency.Rate
            : decimal.One;

        //Skroutz amounts are in euro; the order keeps them in the primary store currency
        decimal AdjustPrice(decimal amount) => Math.Round(amount / currencyRate, 2);

        // Filled in the same order as lineProducts; the item loop below pairs the two lists by
        // index.
        var lineItemPrices = new List<(decimal UnitPriceInclTax, decimal UnitPriceExclTax, decimal PriceInclTax, decimal PriceExclTax)>();
        
        foreach (var (line, product, _) in lineProducts)
        {
            // A missing total is unit price times quantity, and a missing unit price is total
            // divided by quantity, rounded to 2 decimals with halves to even. Quantity is above
            // zero after the filter. Example: total 30.00, unit 0 and quantity 4 give a unit price
            // of 7.50.
            var lineTotal = line.TotalPrice > decimal.Zero ? line.TotalPrice : line.UnitPrice * line.Quantity;
            var skroutzUnitPrice = line.UnitPrice > decimal.Zero ? line.UnitPrice : Math.Round(lineTotal / line.Quantity, 2);
            // Only an explicit false means the prices exclude VAT, and then the same value serves
            // as both incl and excl tax. Null is treated as VAT-inclusive, and the tax service
            // removes the product's tax from the incl price.
            if (line.PriceIncludesVat == false)
            {
                lineItemPrices.Add((skroutzUnitPrice, skroutzUnitPrice, lineTotal, lineTotal));

                continue;
            }

            var (unitPriceExclTax, _) = await _taxService.GetProductPriceAsync(product, product.TaxCategoryId, skroutzUnitPrice,
                false, customer, true);
            var (lineTotalExclTax, _) = await _taxService.GetProductPriceAsync(product, product.TaxCategoryId, lineTotal,
                false, customer, true);
            lineItemPrices.Add((skroutzUnitPrice, unitPriceExclTax, lineTotal, lineTotalExclTax));
        }

        var subtotalInclTax = lineItemPrices.Sum(price => price.PriceInclTax);
        var subtotalExclTax = lineItemPrices.Sum(price => price.PriceExclTax);
        // Shipping is taken as given with no tax split, so the order's shipping incl and excl tax
        // match and OrderTax comes from the lines alone. The total is the lines incl tax plus
        // shipping, still in euro.
        var shippingCost = order.ShippingCost ?? 0;
        var orderTotal = subtotalInclTax + shippingCost;

        var skroutzCustomer = order.Customer ?? new CustomerDto();
        var skroutzAddress = skroutzCustomer.Address ?? new AddressDto();
        // The mobile number is preferred; the landline is used only when no mobile is given.
        var customerPhone = string.IsNullOrWhiteSpace(skroutzCustomer.Mobile)
            ? skroutzCustomer.Phone
            : skroutzCustomer.Mobile;
        // Floor and comments, whichever are present, are trimmed and joined with ", " into the
        // address's second line.
        var customerNotes = string.Join(", ", new[] { skroutzAddress.Floor, skroutzAddress.Comments }
            .Where(part => !string.IsNullOrWhiteSpace(part)).Select(part => part.Trim()));

        Nop.Core.Domain.Common.Address shippingAddress;
        
        // A collection point replaces the street as the first line, with no street number or
        // notes, but only when its address text is present. Otherwise the buyer's street address
        // is used.
        if (skroutzAddress.PickupFromCollectionPoint == true &&
            !string.IsNullOrWhiteSpace(skroutzAddress.CollectionPointAddress))
            shippingAddress = await PrepareAddressAsync(
                skroutzCustomer.FirstName, skroutzCustomer.LastName, null,
                skroutzAddress.CollectionPointAddress, null, null,
                skroutzAddress.Zip, skroutzAddress.City, skroutzAddress.Region,
                skroutzAddress.CountryCode, customerPhone, customer.Email);
        else
            shippingAddress = await PrepareAddressAsync(
                skroutzCustomer.FirstName, skroutzCustomer.LastName, null,
                skroutzAddress.StreetName, skroutzAddress.StreetNumber, customerNotes,
                skroutzAddress.Zip, skroutzAddress.City, skroutzAddress.Region,
                skroutzAddress.CountryCode, customerPhone, customer.Email);

        // Inserted before billing is built so it has its Id. The fallback billing address copies
        // its first and second lines.
        await _addressService.InsertAddressAsync(shippingAddress);

        // Invoice details count only when the record says an invoice was requested. The billing
        // address then carries the company and invoice address but keeps the shipping country
        // code.
        var invoiceDetails = record.InvoiceRequested ? order.InvoiceDetails : null;
        Nop.Core.Domain.Common.Address billingAddress;
        
        if (invoiceDetails != null)
        {
            billingAddress = await PrepareAddressAsync(
                skroutzCustomer.FirstName, skroutzCustomer.LastName, invoiceDetails.Company,
                invoiceDetails.Address?.StreetName, invoiceDetails.Address?.StreetNumber, null,
                invoiceDetails.Address?.Zip, invoiceDetails.Address?.City,
                invoiceDetails.Address?.Region, skroutzAddress.CountryCode, customerPhone, customer.Email);
        }
        else
        {
            // Without an invoice, billing mirrors the prepared shipping lines, so for a collection
            // point it shows the point's address.
            billingAddress = await PrepareAddressAsync(
                skroutzCustomer.FirstName, skroutzCustomer.LastName, null,
                shippingAddress.Address1, null, shippingAddress.Address2,
                skroutzAddress.Zip, skroutzAddress.City, skroutzAddress.Region,
                skroutzAddress.CountryCode, customerPhone, customer.Email);
        }

        await _addressService.InsertAddressAsync(billingAddress);

        var paidByUser = record.PaidByUser;
        var fulfilledBySkroutz = record.FulfilledBySkroutz;
        // FBS orders arrive complete, paid and shipped. Other orders are Processing and
        // NotYetShipped, and paid only when the buyer already paid.
        var orderStatus = fulfilledBySkroutz ? OrderStatus.Complete : OrderStatus.Processing;
        var paymentStatus = paidByUser || fulfilledBySkroutz ? PaymentStatus.Paid : PaymentStatus.Pending;
        var shippingStatus = fulfilledBySkroutz ? ShippingStatus.Shipped : ShippingStatus.NotYetShipped;
        // The marketplace placement time is used when known, and it also becomes the paid date for
        // paid orders.
        var createdOnUtc = record.OrderPlacedUtc ?? DateTime.UtcNow;
        // The first match wins: FBS, store pickup, Skroutz last mile, the named courier through
        // CourierShippingMethod, and otherwise the literal "ACS".
        var shippingMethod = fulfilledBySkroutz
            ? SkroutzDefaults.FbsShippingMethod
            : record.StorePickup
                ? SkroutzDefaults.StorePickupShippingMethod
                : record.ShipmentMode == SkroutzShipmentMode.SkroutzLastMile
                    ? SkroutzDefaults.LastMileShippingMethod
                    : !string.IsNullOrWhiteSpace(record.Courier)
                        ? string.Format(SkroutzDefaults.CourierShippingMethod, record.Courier.Trim())
                        : "ACS";

        // Totals go through AdjustPrice into the primary currency, while CustomerCurrencyCode and
        // CurrencyRate record the euro side. Discounts, fees and card fields are zero or empty.
        var orderEntity = new Nop.Core.Domain.Orders.Order
        {
            StoreId = account.StoreId,
            OrderGuid = Guid.NewGuid(),
            CustomerId = customer.Id,
            CustomerLanguageId = language.Id,
            CustomerTaxDisplayType = _taxSettings.TaxDisplayType,
            CustomerIp = "127.0.0.1",
            OrderSubtotalInclTax = AdjustPrice(subtotalInclTax),
            OrderSubtotalExclTax = AdjustPrice(subtotalExclTax),
            OrderSubTotalDiscountInclTax = decimal.Zero,
            OrderSubTotalDiscountExclTax = decimal.Zero,
            OrderShippingInclTax = AdjustPrice(shippingCost),
            OrderShippingExclTax = AdjustPrice(shippingCost),
            PaymentMethodAdditionalFeeInclTax = decimal.Zero,
            PaymentMethodAdditionalFeeExclTax = decimal.Zero,
            TaxRates = string.Empty,
            OrderTax = AdjustPrice(subtotalInclTax - subtotalExclTax),
            OrderTotal = AdjustPrice(orderTotal),
            RefundedAmount = decimal.Zero,
            OrderDiscount = decimal.Zero,
            CheckoutAttributeDescription = string.Empty,
            CheckoutAttributesXml = string.Empty,
            CustomerCurrencyCode = skroutzCurrency?.CurrencyCode ?? "EUR",
            CurrencyRate = currencyRate,
            AffiliateId = 0,
            OrderStatus = orderStatus,
            AllowStoringCreditCardNumber = false,
            CardType = string.Empty,
            CardName = string.Empty,
            CardNumber = string.Empty,
            MaskedCreditCardNumber = string.Empty,
            CardCvv2 = string.Empty,
            CardExpirationMonth = string.Empty,
            CardExpirationYear = string.Empty,
            PaymentMethodSystemName = SkroutzDefaults.PaymentMethodSystemName,
            PaymentStatus = paymentStatus,
            PaidDateUtc = paymentStatus == PaymentStatus.Paid ? createdOnUtc : null,
            BillingAddressId = billingAddress.Id,
            ShippingAddressId = shippingAddress.Id,
            ShippingStatus = shippingStatus,
            ShippingMethod = shippingMethod,
            PickupInStore = record.StorePickup,
            ShippingRateComputationMethodSystemName = SkroutzDefaults.ShippingRateComputationMethodSystemName,
            CustomValuesXml = null,
            VatNumber = invoiceDetails?.VatNumber?.Trim() ?? string.Empty,
            CreatedOnUtc = createdOnUtc,
            CustomOrderNumber = string.Empty
        };

        // The custom number is generated only after the insert, once the order has its Id, and is
        // saved with a second update.
        await _orderService.InsertOrderAsync(orderEntity);
        orderEntity.CustomOrderNumber = _customNumberFormatter.GenerateOrderCustomNumber(orderEntity);
        await _orderService.UpdateOrderAsync(orderEntity);

        // The record is linked and marked Imported before the items are added. Shipment stays
        // pending only for modes other than FBS and store pickup, invoice upload is pending only
        // when the account uploads invoice PDFs, and the old error is cleared.
        record.OrderId = orderEntity.Id;
        record.ImportStatus = SkroutzOrderImportStatus.Imported;
        record.ShipmentStatus = record.ShipmentMode is SkroutzShipmentMode.FulfilledBySkroutz or SkroutzShipmentMode.StorePickup
            ? SkroutzShipmentStatus.NotRequired
            : SkroutzShipmentStatus.Pending;
        record.InvoiceStatus = account.UploadInvoicePdf ? SkroutzInvoiceStatus.Pending : SkroutzInvoiceStatus.NotRequired;
        record.LastError = null;
        await _skroutzOrderService.UpdateAsync(record);

        // Notes are added in a fixed sequence: the summary, buyer comments, commission and fees
        // ("None" when empty), gift or custom text, the invoice request, the collection point, and
        // then per-line notes inside the item loop.
        var noteBuilder = new StringBuilder($"Skroutz #{skroutzOrderCode}. Payment: {record.PaymentMethod}{(paidByUser ? " (paid)" : string.Empty)}");
        if (!string.IsNullOrWhiteSpace(record.Courier)) noteBuilder.Append($" Courier: {record.Courier}");
        if (!string.IsNullOrWhiteSpace(order.DispatchUntil)) noteBuilder.Append($" Dispatch until: {order.DispatchUntil}");
        if (!string.IsNullOrWhiteSpace(order.ExpiresAt)) noteBuilder.Append($" Expires at: {order.ExpiresAt}");
        if (record.Express) noteBuilder.Append(" Express order.");
        if (skroutzCurrency == null) noteBuilder.Append(" EUR rate missing; 1:1 was used.");
        await AddOrderNoteAsync(orderEntity.Id, noteBuilder.ToString());
        
        if (!string.IsNullOrWhiteSpace(order.Comments))
            await AddOrderNoteAsync(orderEntity.Id, $"Skroutz comments: {order.Comments.Trim()}");
        await AddOrderNoteAsync(orderEntity.Id, $"Skroutz commission: {FormatAmount(record.Commission)}. Fees: {(string.IsNullOrEmpty(record.Fees) ? "None" : record.Fees)}");
        
        if (order.GiftWrap == true || !string.IsNullOrWhiteSpace(order.Custom))
            await AddOrderNoteAsync(orderEntity.Id, $"Skroutz gift/custom note: {(order.GiftWrap == true ? "Yes. " : string.Empty)}{order.Custom}".Trim());

        if (invoiceDetails != null)
        {
            await AddOrderNoteAsync(orderEntity.Id,
                $"Skroutz invoice request: {record.InvoiceDocument}. Company: {invoiceDetails.Company}. VAT number: {invoiceDetails.VatNumber}. Tax office: {invoiceDetails.Doy}. Profession: {invoiceDetails.Profession}. VAT exclusion: {(invoiceDetails.VatExclusionRequested == true ? "Yes" : "No")}{(string.IsNullOrWhiteSpace(invoiceDetails.VatExclusionVerificationMethod) ? string.Empty : $"Verification: {invoiceDetails.VatExclusionVerificationMethod}.")}");
        }

        if (skroutzAddress.PickupFromCollectionPoint == true)
            await AddOrderNoteAsync(orderEntity.Id,
                $"Skroutz collection point: {skroutzAddress.CollectionPointAddress}");
        
        var orderItems = await _skroutzOrderService.GetItemsAsync(record.Id);
        // Stored import items are keyed by Skroutz line id, with a null id stored under the empty
        // string, so each order item can be linked back below.
        var itemsByLine = orderItems.ToDictionary(item => item.LineItemId ?? string.Empty);

        for (var index = 0; index < lineProducts.Count; index++)
        {
            var (line, product, combination) = lineProducts[index];
            var (unitPriceInclTax, unitPriceExclTax, priceInclTax, priceExclTax) = lineItemPrices[index];
            var attributesXml = combination?.AttributesXml;
            
            // Combination attributes are formatted when present; otherwise the size is shown.
            // Example: a null label with value "42" gives ": 42", which the trim reduces to "42".
            var attributeDescription = !string.IsNullOrEmpty(attributesXml)
                ? await _productAttributeFormatter.FormatAttributesAsync(
                    product, attributesXml, customer, store, ", ",
                    true, true, true, true, true)
                : line.Size != null && !string.IsNullOrWhiteSpace(line.Size.Value)
                    ? $"{line.Size.Label}: {line.Size.Value}".Trim(' ', ':')
                    : string.Empty;

            var orderItemEntity = new Nop.Core.Domain.Orders.OrderItem
            {
                OrderItemGuid = Guid.NewGuid(),
                OrderId = orderEntity.Id,
                ProductId = product.Id,
                UnitPriceInclTax = AdjustPrice(unitPriceInclTax),
                UnitPriceExclTax = AdjustPrice(unitPriceExclTax),
                PriceInclTax = AdjustPrice(priceInclTax),
                PriceExclTax = AdjustPrice(priceExclTax),
                OriginalProductCost = product.ProductCost,
                AttributeDescription = attributeDescription,
                AttributesXml = attributesXml,
                Quantity = line.Quantity,
                DiscountAmountInclTax = decimal.Zero,
                DiscountAmountExclTax = decimal.Zero,
                DownloadCount = 0,
                IsDownloadActivated = false,
                LicenseDownloadId = 0,
                RentalStartDateUtc = null,
                RentalEndDateUtc = null,
                ItemWeight = product.Weight
            };

            await _orderService.InsertOrderItemAsync(orderItemEntity);

            // A line with no stored import item still gets its order item; only the link is not
            // written. CombinationId 0 means no combination.
            if (itemsByLine.TryGetValue(line.Id ?? string.Empty, out var importItem))
            {
                importItem.OrderItemId = orderItemEntity.Id;
                importItem.ProductId = product.Id;
                importItem.CombinationId = combination?.Id ?? 0;
                await _skroutzOrderService.UpdateItemAsync(importItem);
            }

            if (!string.IsNullOrWhiteSpace(line.ExtraInfo))
                await AddOrderNoteAsync(orderEntity.Id, $"Skroutz requirement for {line.ProductName}: {line.ExtraInfo.Trim()}");
            if (line.PriceIncludesVat == false)
                await AddOrderNoteAsync(orderEntity.Id, $"Skroutz price for {line.ProductName} excludes VAT.");

            // Stock is not adjusted for FBS orders. Other orders reduce inventory by the line
            // quantity for the combination's attributes, with the Skroutz code as the message.
            if (fulfilledBySkroutz) continue;

            await _productService.AdjustInventoryAsync(product, -line.Quantity, attributesXml ?? string.Empty, $"Skroutz #{skroutzOrderCode}");
        }

        try
        {
            // The paid event follows the placed event only for paid orders. An exception from
            // either is logged, and the order, items and record updates stay in place.
            await _eventPublisher.PublishAsync(new OrderPlacedEvent(orderEntity));
            if (orderEntity.PaymentStatus == PaymentStatus.Paid)
                await _eventPublisher.PublishAsync(new OrderPaidEvent(orderEntity));
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync(
                $"{SkroutzDefaults.SystemName}: Error publishing order #{orderEntity.Id} events after marketplace import. {exception.Message}",
                exception);
        }

        // The logged total is the euro amount before AdjustPrice.
        await _logService.LogAsync(account, SkroutzLogType.OrderImport, SkroutzLogLevel.Information,
            $"Skroutz order {skroutzOrderCode} imported as Nop order {orderEntity.CustomOrderNumber}. State: {record.State}. Line items: {activeLines.Count}. Total: {FormatAmount(orderTotal)}.",
            objectId: orderEntity.Id, correlationId: skroutzOrderCode);

        return orderEntity;
    }
}

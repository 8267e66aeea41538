/*
 * Receives Skroutz webhook bodies, queues them as event rows, and later turns them into imported
 * orders. StoreWebhookEventAsync checks each body, drops duplicates under a lock, and stores new
 * events as Pending; demo codes are stored as Processed. ProcessAccountEventsAsync takes a batch
 * per account, keeps only the newest event per order code, and hands that code to
 * ProcessOrderAsync. Failures go through FailEventAsync, which counts attempts and either
 * schedules a retry or stops. ReconcileAccountOrdersAsync re-runs ProcessOrderAsync for stored
 * order records not checked lately. The remaining helpers build the customer, address and product
 * entities an order needs.
 */
using System.Security.Cryptography;
using System.Text.Json;
using MelveVo.Plugin.Marketplace.Skroutz.Api;
using MelveVo.Plugin.Marketplace.Skroutz.Data;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Security;
using Nop.Services.Shipping;

namespace MelveVo.Plugin.Marketplace.Skroutz.Services;

public partial class SkroutzManager
{
    /// <summary>
    /// Returns the customer for a trimmed e-mail, creating one if none exists. An existing match
    /// must pass IsSkroutzCustomerAsync or the method throws, and a soft-deleted match is restored.
    /// A new customer is registered with a random password, the Registered role and the Skroutz
    /// role, which is created on first use. The e-mail must not be null, since it is trimmed first.
    /// </summary>
    protected virtual async Task<Customer> GetOrCreateCustomerAsync(string email, int storeId)
    {
        var cleanEmail = email.Trim();
        var customer = await _customerService.GetCustomerByEmailAsync(cleanEmail);

        if (customer is not null)
        {
            // An ordinary store account with the same e-mail is refused instead of adopted, so an
            // order import never changes that account's store, roles or state.
            if (!await IsSkroutzCustomerAsync(customer))
                throw new NopException(
                    $"Skroutz order customer email {cleanEmail} belongs to existing customer {customer.Id}, but that customer is not marked as a Skroutz customer. Skipping to avoid changing the customer's store or account state.");

            // A soft-deleted import customer is reactivated and reused, not duplicated.
            if (customer.Deleted)
            {
                customer.Deleted = false;
                await _customerService.UpdateCustomerAsync(customer);
            }

            return customer;
        }

        var now = DateTime.UtcNow;
        customer = new Customer
        {
            CustomerGuid = Guid.NewGuid(),
            Email = cleanEmail,
            Username = cleanEmail,
            VendorId = 0,
            AdminComment = "Created automatically from a Skroutz order",
            IsTaxExempt = false,
            Active = true,
            CreatedOnUtc = now,
            LastActivityDateUtc = now,
            RegisteredInStoreId = storeId,
        };

        // The insert comes first so that customer.Id is set before the password record and role
        // mappings refer to it.
        await _customerService.InsertCustomerAsync(customer);

        // The 12-digit password is neither returned nor logged here. It only fills the password
        // record the account needs.
        var generatedPassword = CommonHelper.GenerateRandomDigitCode(12);
        var customerPassword = new CustomerPassword
        {
            CustomerId = customer.Id,
            PasswordFormat = _customerSettings.DefaultPasswordFormat,
            CreatedOnUtc = now
        };

        // The password is stored in the store's default format. For Hashed, a new 5-byte salt is
        // kept next to the hash so the same password can be checked later.
        switch (_customerSettings.DefaultPasswordFormat)
        {
            case PasswordFormat.Clear:
                customerPassword.Password = generatedPassword;
                break;
            case PasswordFormat.Encrypted:
                customerPassword.Password = _encryptionService.EncryptText(generatedPassword);
                break;
            case PasswordFormat.Hashed:
                var saltKey = _encryptionService.CreateSaltKey(5);
                customerPassword.PasswordSalt = saltKey;
                customerPassword.Password = _encryptionService.CreatePasswordHash(generatedPassword, saltKey,
                    _customerSettings.HashedPasswordFormat);
                break;
        }

        await _customerService.InsertCustomerPasswordAsync(customerPassword);

        // The Registered role is required. Without it the method throws after the customer and
        // password rows are already inserted.
        var registeredRole = await _customerService.GetCustomerRoleBySystemNameAsync(NopCustomerDefaults.RegisteredRoleName)
                             ?? throw new NopException("Registered customer role cannot be loaded");

        await _customerService.AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping
        {
            CustomerId = customer.Id,
            CustomerRoleId = registeredRole.Id
        });

        // A Guests mapping, if one exists, is removed so the account ends up Registered only, not
        // Registered and Guest at once.
        var guestRole = (await _customerService.GetCustomerRolesAsync(customer))
            .FirstOrDefault(role => role.SystemName == NopCustomerDefaults.GuestsRoleName);
        if (guestRole is not null)
            await _customerService.RemoveCustomerRoleMappingAsync(customer, guestRole);

        // The Skroutz role is created the first time it is needed, as a system role under the
        // plugin's system name.
        var skroutzRole = await _customerService.GetCustomerRoleBySystemNameAsync(SkroutzDefaults.CustomerRoleSystemName);
        if (skroutzRole is null)
        {
            skroutzRole = new CustomerRole
            {
                Name = SkroutzDefaults.CustomerRoleName,
                Active = true,
                IsSystemRole = true,
                SystemName = SkroutzDefaults.CustomerRoleSystemName
            };
            await _customerService.InsertCustomerRoleAsync(skroutzRole);
        }

        await _customerService.AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping
        {
            CustomerId = customer.Id,
            CustomerRoleId = skroutzRole.Id
        });

        return customer;
    }

    /// <summary>
    /// Builds an unsaved Address from order fields. A blank country code falls back to "GR". The
    /// state is matched by name, ignoring case, among that country's states, and stays null for an
    /// unknown country or no match. The region is also kept as County either way.
    /// </summary>
    protected virtual async Task<Address> PrepareAddressAsync(string firstName, string lastName, string company, string streetName,
        string streetNumber, string floor, string zip, string city, string region, string countryCode, string phone,
        string email)
    {
        var country = await _countryService.GetCountryByTwoLetterIsoCodeAsync(string.IsNullOrWhiteSpace(countryCode)
            ? "GR"
            : countryCode.Trim());

        StateProvince stateProvince = null;
        if (country is not null && !string.IsNullOrWhiteSpace(region))
        {
            stateProvince = (await _stateProvinceService.GetStateProvincesByCountryIdAsync(country.Id)).FirstOrDefault(state =>
                state.Name.Equals(region.Trim(), StringComparison.InvariantCultureIgnoreCase));
        }

        // Concatenating null gives an empty string, so a missing part only leaves a space, which
        // Trim removes. For example, streetName "Ermou" and streetNumber "12" give "Ermou 12".
        var address1 = (streetName + " " + streetNumber).Trim();
        var address2 = floor?.Trim() ?? string.Empty;
        // When the store has no second address line, the floor is appended to line one instead of
        // being lost. For example, "Ermou 12" plus floor "3" becomes "Ermou 12, 3".
        if (!_addressSettings.StreetAddress2Enabled && !string.IsNullOrEmpty(address2))
        {
            // Trimming spaces and commas removes the separator when there is no street. For
            // example, "" plus ", " plus "3" gives ", 3", which trims to "3".
            address1 = (address1 + ", " + address2).Trim(' ', ',');
            address2 = string.Empty;
        }

        // Names are cut to 400 characters. The e-mail is stored as given, untrimmed, and the
        // address is not inserted here.
        return new Address
        {
            FirstName = CommonHelper.EnsureMaximumLength(firstName?.Trim(), 400),
            LastName = CommonHelper.EnsureMaximumLength(lastName?.Trim(), 400),
            Email = email,
            Company = company?.Trim(),
            CountryId = country?.Id,
            StateProvinceId = stateProvince?.Id,
            County = region?.Trim(),
            City = city?.Trim(),
            Address1 = address1,
            Address2 = address2,
            ZipPostalCode = zip?.Trim(),
            PhoneNumber = phone?.Trim(),
            CreatedOnUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Only existing, non-deleted simple products qualify. A null product returns false.
    /// </summary>
    protected static bool IsValidOrderProduct(Product product) =>
        product is not null && !product.Deleted && product.ProductType == ProductType.SimpleProduct;

    /// <summary>
    /// Builds an unsaved, unpublished simple product that does not manage stock, so inventory never
    /// blocks it. The SKU and name are cut to 400 characters, and order quantities are limited to 1
    /// through 10000.
    /// </summary>
    protected static Product CreateUnpublishedProduct(string sku, string name, decimal price)
    {
        var now = DateTime.UtcNow;
        return new Product
        {
            ProductType = ProductType.SimpleProduct,
            VisibleIndividually = true,
            Sku = CommonHelper.EnsureMaximumLength(sku, 400),
            Name = CommonHelper.EnsureMaximumLength(name, 400),
            Published = false,
            Price = price,
            OrderMinimumQuantity = 1,
            OrderMaximumQuantity = 10000,
            LowStockActivity = LowStockActivity.Nothing,
            ManageInventoryMethod = ManageInventoryMethod.DontManageStock,
            IsShipEnabled = true,
            CreatedOnUtc = now,
            UpdatedOnUtc = now
        };
    }

    /// <summary>
    /// Records a failed attempt: it increments Attempts, sets the status to Failed, and stores the
    /// error cut to 4000 characters. For example, with MaxAttempts 10, a failure on attempt 3 is
    /// retried at now plus GetRetryDelay(3). Attempt 10, or any call with retry false, clears
    /// NextAttemptOnUtc and writes an Error log entry.
    /// </summary>
    protected virtual async Task FailEventAsync(SkroutzAccount account, SkroutzWebhookEvent webhookEvent, string error,
        bool retry)
    {
        var settings = await LoadSettingsAsync();
        webhookEvent.Attempts++;
        webhookEvent.Status = SkroutzWebhookEventStatus.Failed;
        webhookEvent.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
        // A MaxAttempts of 0 or less counts as 1, so the first failure is always final in that
        // case.
        webhookEvent.NextAttemptOnUtc = !retry || webhookEvent.Attempts >= Math.Max(1, settings.MaxAttempts)
            ? null
            : DateTime.UtcNow.Add(GetRetryDelay(webhookEvent.Attempts));
        await _webhookService.UpdateAsync(webhookEvent);

        // The order record is marked Failed only if it belongs to this account, is not linked to a
        // store order (OrderId 0), and was not Skipped. Imported or skipped records keep their
        // status.
        var record = await _skroutzOrderService.GetByCodeAsync(webhookEvent.Code);
        if (record is not null && record.AccountId == account.Id && record.OrderId == 0 &&
            record.ImportStatus != SkroutzOrderImportStatus.Skipped)
        {
            record.ImportStatus = SkroutzOrderImportStatus.Failed;
            record.LastError = webhookEvent.LastError;
            await _skroutzOrderService.UpdateAsync(record);
        }

        // A null next attempt means the event is final, so only the last failure is logged here.
        if (!webhookEvent.NextAttemptOnUtc.HasValue)
        {
            await _logService.LogAsync(account, SkroutzLogType.Webhook, SkroutzLogLevel.Error,
                $"Skroutz webhook event {webhookEvent.EventType} for order {webhookEvent.Code} failed after {webhookEvent.Attempts} attempt(s) and will not be retried: {error}.",
                null, 0, 0, webhookEvent.Code);
        }
    }

    /// <summary>
    /// Processes one batch of due events for an account. For each order code, only the newest event
    /// is run through ProcessOrderAsync, and the older events are closed as superseded. Counters in
    /// result grow by one per code, not per event.
    /// </summary>
    protected virtual async Task ProcessAccountEventsAsync(SkroutzAccount account, SkroutzMarketplaceSettings settings,
        SkroutzRunResult result)
    {
        // The batch size is at least 1 even if the setting is 0 or negative.
        var events = await _webhookService.GetEventsToProcessAsync(account.Id, DateTime.UtcNow,
            Math.Max(1, settings.WebhookEventsPerRun));

        // Events with a null code are grouped together with empty-code events under "".
        foreach (var group in events.GroupBy(item => item.Code ?? string.Empty))
        {
            // Sorting by Id after the receive time breaks ties in insertion order, so the last
            // element is the newest stored event.
            var orderedEvents = group
                .OrderBy(item => item.ReceivedOnUtc)
                .ThenBy(item => item.Id)
                .ToList();
            var latest = orderedEvents.Last();

            // ProcessOrderAsync gets only the order code, not the event payload, so one run for
            // the newest event covers the older ones. Those are closed as Processed without being
            // imported.
            foreach (var superseded in orderedEvents.Take(orderedEvents.Count - 1))
            {
                superseded.Status = SkroutzWebhookEventStatus.Processed;
                superseded.LastError = "Superseded by a newer event for the same order";
                superseded.ProcessedOnUtc = DateTime.UtcNow;
                await _webhookService.UpdateAsync(superseded);
            }

            // For example, three events for one code add 1 to Processed and 1 to either Succeeded
            // or Failed.
            result.Processed++;
            try
            {
                var processResult = await ProcessOrderAsync(account, latest.Code, "webhook:" + latest.EventType);
                if (processResult.Success)
                {
                    latest.Status = SkroutzWebhookEventStatus.Processed;
                    latest.ProcessedOnUtc = DateTime.UtcNow;
                    latest.NextAttemptOnUtc = null;
                    latest.LastError = null;
                    await _webhookService.UpdateAsync(latest);
                    result.Succeeded++;
                    continue;
                }

                result.Failed++;
                // A not-found result is final (retry false). Any other unsuccessful result is
                // retried.
                await FailEventAsync(account, latest, processResult.Error, !processResult.NotFound);
            }
            catch (Exception exception)
            {
                result.Failed++;
                await FailEventAsync(account, latest, exception.Message, true);
                await _logService.LogAsync(account, SkroutzLogType.WebhookProcessing, SkroutzLogLevel.Error,
                    $"Skroutz webhook event {latest.EventType} for order {latest.Code} failed: {exception.Message}",
                    exception.ToString(), 0, 0, latest.Code);
            }
        }
    }

    /// <summary>
    /// Re-checks stored order records of one account through ProcessOrderAsync. The cutoff is now
    /// minus the reconcile interval, which is at least 5 minutes. For example, an interval of 60
    /// gives now minus 60 minutes, and an interval of 2 gives now minus 5 minutes. The batch size
    /// is at least 1.
    /// </summary>
    protected virtual async Task ReconcileAccountOrdersAsync(SkroutzAccount account, SkroutzMarketplaceSettings settings,
        SkroutzRunResult result)
    {
        var checkedBefore = DateTime.UtcNow.AddMinutes(-Math.Max(5, settings.ReconcileIntervalMinutes));

        foreach (var record in await _skroutzOrderService.GetOrdersToReconcileAsync(account.Id, checkedBefore,
                     Math.Max(1, settings.ReconcileOrdersPerRun)))
        {
            result.Processed++;
            try
            {
                if ((await ProcessOrderAsync(account, record.Code, "reconcile")).Success)
                {
                    result.Succeeded++;
                    continue;
                }

                // An unsuccessful result without an exception is only counted. The record is not
                // changed here.
                result.Failed++;
            }
            catch (Exception exception)
            {
                result.Failed++;
                // The record is reloaded before the error is written, so ProcessOrderAsync's
                // changes are not overwritten with the copy loaded before the attempt.
                var storedRecord = await _skroutzOrderService.GetByIdAsync(record.Id);
                if (storedRecord is not null)
                {
                    storedRecord.LastError = CommonHelper.EnsureMaximumLength(exception.Message, 4000);
                    // The error is cut to 4000 characters, and the record is stamped as checked
                    // now.
                    storedRecord.LastCheckedUtc = DateTime.UtcNow;
                    await _skroutzOrderService.UpdateAsync(storedRecord);
                }

                await _logService.LogAsync(account, SkroutzLogType.OrderImport, SkroutzLogLevel.Error,
                    "Reconciliation of Skroutz order " + record.Code + " failed: " + exception.Message,
                    exception.ToString(), record.OrderId, 0, record.Code);
            }
        }
    }

    /// <summary>
    /// Stores a received webhook event for the next import run
    /// </summary>
    /// <returns>HTTP status for the caller: 200 when stored or already stored, 400 when the body is not an event</returns>
    public virtual async Task<int> StoreWebhookEventAsync(SkroutzAccount account, string body, string remoteIp)
    {
        WebhookPayload payload;
        // Malformed JSON is treated like a missing payload and leads to 400 instead of an
        // exception. Only Newtonsoft.Json's JsonException is caught.
        try
        {
            payload = Newtonsoft.Json.JsonConvert.DeserializeObject<WebhookPayload>(body ?? string.Empty);
        }
        catch (Newtonsoft.Json.JsonException)
        {
            payload = null;
        }

        // The code is read from the "code" property of the order object and trimmed. A missing
        // order, missing event type or blank code returns 400 without storing anything.
        var code = payload?.Order?.Value<string>("code")?.Trim();
        if (string.IsNullOrWhiteSpace(payload?.EventType) || string.IsNullOrEmpty(code))
            return 400;

        var eventTimeUtc = ParseDate(payload.EventTime);
        var utcNow = DateTime.UtcNow;

        // The lock makes the duplicate check and the insert one step within the lock's reach, so
        // two deliveries of the same event arriving together cannot both be inserted.
        await WebhookLock.WaitAsync();
        try
        {
            // An event with the same account, code, type and event time is treated as already
            // stored. Nothing is written, but the caller still gets 200.
            if (!await _webhookService.IsDuplicateAsync(account.Id, code, payload.EventType, eventTimeUtc))
            {
                //demo orders describe no real order: they are kept as received, never imported
                var demo = code.StartsWith(SkroutzDefaults.DemoCodePrefix, StringComparison.InvariantCultureIgnoreCase);
                // The type, code and IP are cut to their column lengths. The raw body is stored
                // whole.
                await _webhookService.InsertAsync(new SkroutzWebhookEvent
                {
                    AccountId = account.Id,
                    EventType = CommonHelper.EnsureMaximumLength(payload.EventType, 100),
                    EventTimeUtc = eventTimeUtc,
                    Code = CommonHelper.EnsureMaximumLength(code, 50),
                    Payload = body,
                    RemoteIp = CommonHelper.EnsureMaximumLength(remoteIp, 100),
                    Status = demo ? SkroutzWebhookEventStatus.Processed : SkroutzWebhookEventStatus.Pending,
                    ProcessedOnUtc = demo ? utcNow : null,
                    ReceivedOnUtc = utcNow
                });

                // Demo events are logged as a successful connection. Real events are logged at
                // Info level.
                await _logService.LogAsync(account, demo ? SkroutzLogType.Connection : SkroutzLogType.Webhook,
                    demo ? SkroutzLogLevel.Success : SkroutzLogLevel.Info,
                    $"Webhook event {payload.EventType} for order {code} received.", null, 0, 0, code);
            }
        }
        finally
        {
            WebhookLock.Release();
        }

        // The last-received time is updated for every accepted body, including duplicates. Bodies
        // rejected with 400 never reach this line.
        await _accountService.UpdateStateAsync(account.Id, stored => stored.LastWebhookReceivedUtc = utcNow);

        return 200;
    }
}

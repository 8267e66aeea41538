using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.Skroutz.Services;

public class SkroutzWebhookService
{
    #region Fields

    protected readonly IRepository<SkroutzWebhookEvent> _eventRepository;

    #endregion

    #region Ctor

    public SkroutzWebhookService(IRepository<SkroutzWebhookEvent> eventRepository)
    {
        _eventRepository = eventRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets an event by id
    /// </summary>
    /// <param name="id">The event identifier</param>
    public virtual async Task<SkroutzWebhookEvent?> GetByIdAsync(int id)
    {
        return id > 0 ? await _eventRepository.GetByIdAsync(id) : null;
    }

    /// <summary>
    /// Gets events by ids
    /// </summary>
    /// <param name="ids">The event ids</param>
    public virtual async Task<IList<SkroutzWebhookEvent>> GetByIdsAsync(IList<int> ids)
    {
        if (ids == null || !ids.Any())
            return new List<SkroutzWebhookEvent>();

        var distinct = ids.Distinct().ToArray();
        return await _eventRepository.Table.Where(we => distinct.Contains(we.Id)).ToListAsync();
    }

    /// <summary>
    /// Inserts the event
    /// </summary>
    /// <param name="webhookEvent">The event</param>
    public virtual async Task InsertAsync(SkroutzWebhookEvent webhookEvent)
    {
        await _eventRepository.InsertAsync(webhookEvent, false);
    }

    /// <summary>
    /// Updates the event
    /// </summary>
    /// <param name="webhookEvent">The event</param>
    public virtual async Task UpdateAsync(SkroutzWebhookEvent webhookEvent)
    {
        await _eventRepository.UpdateAsync(webhookEvent, false);
    }

    /// <summary>
    /// Checks whether a pending event with the same identity (account, code, type, time) has already been received
    /// </summary>
    /// <param name="accountId">The account identifier</param>
    /// <param name="code">The code of the resource</param>
    /// <param name="eventType">The type of the event</param>
    /// <param name="eventTimeUtc">The event time on UTC</param>
    public virtual async Task<bool> IsDuplicateAsync(int accountId, string code, string eventType, DateTime? eventTimeUtc)
    {
        return await _eventRepository.Table.AnyAsync(we =>
            we.AccountId == accountId
            && we.StatusId == (int)SkroutzWebhookEventStatus.Pending
            && we.Code == code
            && we.EventType == eventType
            && we.EventTimeUtc == eventTimeUtc);
    }

    /// <summary>
    /// Gets events that are ready to be processed (pending, or to be retried and the time of the next attempt has passed)
    /// </summary>
    /// <param name="accountId">The account identifier</param>
    /// <param name="utcNow">The current date and time on UTC</param>
    /// <param name="maxCount">The maximum number of records to return</param>
    public virtual async Task<IList<SkroutzWebhookEvent>> GetEventsToProcessAsync(int accountId, DateTime utcNow, int maxCount)
    {
        return await _eventRepository.Table
            .Where(we => we.AccountId == accountId
                && (we.StatusId == (int)SkroutzWebhookEventStatus.Pending
                    || (we.StatusId == (int)SkroutzWebhookEventStatus.Failed
                        && we.NextAttemptOnUtc != null
                        && we.NextAttemptOnUtc <= utcNow)))
            .OrderBy(we => we.ReceivedOnUtc).ThenBy(we => we.Id)
            .Take(maxCount)
            .ToListAsync();
    }

    /// <summary>
    /// Gets all events
    /// </summary>
    /// <param name="accountId">The account identifier; null to load events of all accounts</param>
    /// <param name="statusId">Status identifier</param>
    /// <param name="code">The code of the processed resource</param>
    /// <param name="pageIndex">Page index</param>
    /// <param name="pageSize">Page size</param>
    public virtual async Task<IPagedList<SkroutzWebhookEvent>> SearchAsync(int? accountId = null,
        int? statusId = null,
        string code = null,
        int pageIndex = 0,
        int pageSize = int.MaxValue)
    {
        var query = _eventRepository.Table;

        if (accountId.HasValue)
            query = query.Where(we => we.AccountId == accountId.Value);

        if (statusId.HasValue)
            query = query.Where(we => we.StatusId == statusId.Value);

        if (!string.IsNullOrWhiteSpace(code))
        {
            var text = code.Trim();
            query = query.Where(we => we.Code.Contains(text));
        }

        query = query.OrderByDescending(we => we.ReceivedOnUtc).ThenByDescending(we => we.Id);

        return await query.ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Removes the payloads of the events that are no longer pending, for the specified resource
    /// </summary>
    /// <param name="accountId">The account identifier</param>
    /// <param name="code">The code of the resource</param>
    public virtual async Task ClearPayloadsAsync(int accountId, string code)
    {
        if (string.IsNullOrEmpty(code))
            return;

        var events = await _eventRepository.Table
            .Where(we => we.AccountId == accountId
                && we.Code == code
                && we.StatusId != (int)SkroutzWebhookEventStatus.Pending
                && we.Payload != null)
            .ToListAsync();

        if (!events.Any())
            return;

        foreach (var webhookEvent in events)
        {
            webhookEvent.Payload = null;
        }

        await _eventRepository.UpdateAsync(events, false);
    }

    /// <summary>
    /// Deletes the events received before the specified date
    /// </summary>
    /// <param name="receivedBeforeUtc">The date and time on UTC</param>
    /// <returns>The number of deleted records</returns>
    public virtual async Task<int> DeleteOlderThanAsync(DateTime receivedBeforeUtc)
    {
        return await _eventRepository.DeleteAsync(we => we.ReceivedOnUtc < receivedBeforeUtc);
    }

    #endregion
}

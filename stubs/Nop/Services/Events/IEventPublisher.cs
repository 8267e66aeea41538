// Stand-in for nopCommerce: the event publisher; written from the plugin's calls.
// nopCommerce declares it in Nop.Core.Events (SkroutzManager.cs finds it there); the implementation is Nop.Services.Events.EventPublisher.
namespace Nop.Core.Events;

public interface IEventPublisher
{
    Task PublishAsync<TEvent>(TEvent @event);
}

// Stand-in for nopCommerce: the event publisher; written from the plugin's calls.
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Events;
using Nop.Services.Logging;

namespace Nop.Services.Events;

/// <summary>Hands the event to every IConsumer&lt;TEvent&gt; registered in the container; a failing consumer is logged, the others still run.</summary>
public class EventPublisher(IServiceProvider serviceProvider) : IEventPublisher
{
    public async Task PublishAsync<TEvent>(TEvent @event)
    {
        foreach (var consumer in serviceProvider.GetServices<IConsumer<TEvent>>())
        {
            try
            {
                await consumer.HandleEventAsync(@event);
            }
            catch (Exception exception)
            {
                await serviceProvider.GetRequiredService<ILogger>().ErrorAsync(exception.Message, exception);
            }
        }
    }
}

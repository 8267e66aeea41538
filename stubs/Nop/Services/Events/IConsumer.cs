// Stand-in for nopCommerce: an event consumer; written from the plugin's calls.
namespace Nop.Services.Events;

public interface IConsumer<T>
{
    Task HandleEventAsync(T eventMessage);
}

// Stand-in for nopCommerce: the application exception; written from the plugin's calls.
namespace Nop.Core;

public class NopException(string message) : Exception(message);

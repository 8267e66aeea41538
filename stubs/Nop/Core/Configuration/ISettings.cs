// Stand-in for nopCommerce: marks a class whose properties are stored as settings; written from the plugin's calls.
namespace Nop.Core.Configuration;

public interface ISettings;

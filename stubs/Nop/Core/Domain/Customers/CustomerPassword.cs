// Stand-in for nopCommerce: a customer password and its format; written from the plugin's calls.
namespace Nop.Core.Domain.Customers;

public enum PasswordFormat
{
    Clear = 0,
    Hashed = 1,
    Encrypted = 2
}

public class CustomerPassword : BaseEntity
{
    public int CustomerId { get; set; }
    public string Password { get; set; }
    public int PasswordFormatId { get; set; }
    public string PasswordSalt { get; set; }
    public DateTime CreatedOnUtc { get; set; }

    public PasswordFormat PasswordFormat
    {
        get => (PasswordFormat)PasswordFormatId;
        set => PasswordFormatId = (int)value;
    }
}

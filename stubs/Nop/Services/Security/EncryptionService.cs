// Stand-in for nopCommerce: hashing and encryption of secrets; written from the plugin's calls.
using System.Security.Cryptography;
using System.Text;
using Nop.Core.Domain.Configuration;
using Nop.Data;

namespace Nop.Services.Security;

public interface IEncryptionService
{
    string CreateSaltKey(int size);

    string CreatePasswordHash(string password, string saltKey, string passwordFormat);

    string EncryptText(string plainText);
}

/// <summary>
/// SHA hashes of password + salt; AES (CBC, PKCS7) with a per-install key: 32 random bytes created on first use
/// and kept in the Setting row <see cref="EncryptionKeySettingName"/>; the output is base64 of a random IV followed by the cipher text.
/// </summary>
public class EncryptionService(IRepository<Setting> settingRepository) : IEncryptionService
{
    public const string EncryptionKeySettingName = "securitysettings.encryptionkey";

    public string CreateSaltKey(int size) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(size));

    public string CreatePasswordHash(string password, string saltKey, string passwordFormat)
    {
        var data = Encoding.UTF8.GetBytes(string.Concat(password, saltKey));
        var hash = (passwordFormat ?? string.Empty).ToUpperInvariant() switch
        {
            "SHA1" => SHA1.HashData(data),
            "SHA256" => SHA256.HashData(data),
            "SHA384" => SHA384.HashData(data),
            "SHA512" => SHA512.HashData(data),
            "MD5" => MD5.HashData(data),
            _ => throw new ArgumentException($"Unsupported hash algorithm: {passwordFormat}", nameof(passwordFormat))
        };

        return Convert.ToHexString(hash);
    }

    public string EncryptText(string plainText)
    {
        if (string.IsNullOrEmpty(plainText))
            return plainText;

        using var aes = Aes.Create();
        aes.Key = GetEncryptionKey();
        var iv = RandomNumberGenerator.GetBytes(16);
        return Convert.ToBase64String([.. iv, .. aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), iv)]);
    }

    protected byte[] GetEncryptionKey()
    {
        var setting = settingRepository.Table.FirstOrDefault(s => s.Name == EncryptionKeySettingName && s.StoreId == 0);
        if (setting is null)
        {
            setting = new Setting { Name = EncryptionKeySettingName, Value = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), StoreId = 0 };
            settingRepository.InsertAsync(setting).GetAwaiter().GetResult();
        }

        return Convert.FromBase64String(setting.Value);
    }
}

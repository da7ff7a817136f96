/*
 * Wraps ASP.NET Core Data Protection under one fixed purpose string, so Decrypt only accepts text
 * that Encrypt produced under that purpose and key ring.
 */
using Microsoft.AspNetCore.DataProtection;

namespace FiscalApp.Lib.Services;

public class EmailCredentialProtector : IEmailCredentialProtector
{
    private readonly IDataProtector _protector;

    public EmailCredentialProtector(IDataProtectionProvider provider)
    {
        _protector = provider.CreateProtector("FiscalApp.EmailCredentials.v1");
    }

    public string Encrypt(string plainText) => _protector.Protect(plainText);

    public string Decrypt(string encrypted) => _protector.Unprotect(encrypted);
}

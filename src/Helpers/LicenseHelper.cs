using ADGroupManagerWeb.Models;
using Microsoft.AspNetCore.DataProtection;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ADGroupManagerWeb.Helpers;

/// <summary>
/// Licensing helper (app keys encrypted before being stored to disk)
/// </summary>
public class LicenseHelper
{
    private readonly IDataProtectionProvider _dataProtectionProvider;
    private readonly ILogger<LicenseHelper> _logger;
    private readonly SettingsHelper _settingsHelper;

    // Use different decryption keys for testing and real keys
    private const string Key = "ADGMWebTrialKey";
    private const string RealKey = "ADGMWebKey"; // We want to change decryption key so you can not activate a valid license by replacing the app setting file.

    public LicenseHelper(IDataProtectionProvider dataProtectionProvider, ILogger<LicenseHelper> logger, SettingsHelper settingsHelper)
    {
        _dataProtectionProvider = dataProtectionProvider;
        _logger = logger;
        _settingsHelper = settingsHelper;
    }

    /// <summary>
    /// Returns current license info
    /// </summary>
    public LicenseInfo GetLicenseInfo()
    {
        _logger.LogDebug("GetLicenseInfo");

        LicenseInfo licenseInfo = new();

        try
        {
            LicenseKeyData appKeys = _settingsHelper.LicenseKeyData;
            string? key1 = appKeys.AppKey1;
            string? key2 = appKeys.AppKey2;

            if (!string.IsNullOrEmpty(key1) && !string.IsNullOrEmpty(key2))
            {
                // The purpose string must match the one used in ActivateLicense, or Unprotect
                // throws and the catch below leaves the license unread.
                IDataProtector protector = _dataProtectionProvider.CreateProtector(RealKey);

                // Unprotect.
                string decryptedKey1 = protector.Unprotect(key1);
                string decryptedKey2 = protector.Unprotect(key2);

                // Key2 is the base64 signature and key1 the base64 payload it signs.
                licenseInfo.IsLicenseValid = VerifySignature(decryptedKey2, decryptedKey1);

                // The payload is UTF-8 text of KEY=VALUE pairs joined by ';'.
                string order = Encoding.UTF8.GetString(Convert.FromBase64String(decryptedKey1));

                // A segment without '=' or a repeated key throws here and is caught below. Text
                // after a second '=' in a value is dropped.
                Dictionary<string, string> keyValuePairs = order.Split(';')
                   .Select(value => value.Split('='))
                   .ToDictionary(pair => pair[0], pair => pair[1]);

                // EXP is required, with eight digits in year, month, day order. If it is missing
                // or malformed, the exception is caught and no dates are set.
                string licenseEnd = keyValuePairs["EXP"];
                DateTime licenseEndDate = DateTime.ParseExact(licenseEnd, "yyyyMMdd", CultureInfo.InvariantCulture);

                if (keyValuePairs.ContainsKey("EMAIL"))
                    licenseInfo.Email = keyValuePairs["EMAIL"];
                if (keyValuePairs.ContainsKey("COMPANY"))
                    licenseInfo.Company = keyValuePairs["COMPANY"];
                if (keyValuePairs.ContainsKey("ORDER_NUM"))
                    licenseInfo.OrderNumber = keyValuePairs["ORDER_NUM"];

                // Parse MODULES from license key (e.g. MODULES=SELFSERVICE or MODULES=SELFSERVICE,MYGROUPS).
                if (keyValuePairs.ContainsKey("MODULES"))
                    licenseInfo.EnabledModules = keyValuePairs["MODULES"]
                        .Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(m => m.Trim().ToUpperInvariant())
                        .ToList();

                // Parse TRIAL_MODULES – modules granted on top of the base key that expire earlier (trial period).
                // TRIAL_MODULES must be paired with TRIAL_EXP; if TRIAL_MODULES is present but TRIAL_EXP is
                // missing (or vice versa) the trial modules are silently ignored.
                if (keyValuePairs.ContainsKey("TRIAL_MODULES") && keyValuePairs.ContainsKey("TRIAL_EXP"))
                {
                    licenseInfo.TrialModules = keyValuePairs["TRIAL_MODULES"]
                        .Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(m => m.Trim().ToUpperInvariant())
                        .ToList();

                    DateTime trialEndDate = DateTime.ParseExact(keyValuePairs["TRIAL_EXP"], "yyyyMMdd", CultureInfo.InvariantCulture);
                    licenseInfo.TrialModulesEndDate = trialEndDate;
                    // Trial modules stay usable through TRIAL_EXP itself and expire the following
                    // day.
                    licenseInfo.TrialModulesExpired = DateTime.Today.Date > trialEndDate.Date;
                }

                licenseInfo.LicenseEndDate = licenseEndDate;
                // The end date is inclusive.
                licenseInfo.IsLicenseActive = (DateTime.Today.Date <= licenseEndDate.Date);

                if (licenseInfo.IsLicenseActive)
                {
                    // If license expires in x days, then show license nearly expired message
                    int licenseExpireReminderInDays = _settingsHelper.CommonSettings.LicenseExpireReminderInDays;
                    // With a 30-day reminder, the flag turns on 30 days before the end date. It is
                    // computed only while the license is active.
                    licenseInfo.LicenseSoonToExpire = DateTime.Today.Date >= licenseEndDate.Date.AddDays(-licenseExpireReminderInDays);
                }

                // Trial information
                if (keyValuePairs.ContainsKey("TRIAL"))
                {
                    // Only the presence of TRIAL counts; its value is ignored. The trial shares
                    // the EXP date.
                    licenseInfo.IsTrial = true;
                    licenseInfo.TrialEndDate = licenseEndDate;
                    licenseInfo.TrialExpired = !licenseInfo.IsLicenseActive;
                }

                // This is reached only after every step above succeeds.
                licenseInfo.NoLicenseData = false;
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged, and the partly filled LicenseInfo is still returned instead
            // of throwing.
            _logger.LogError(ex, "Failed to get license info!");
        }

        return licenseInfo;
    }

    /// <summary>
    /// Activates new license by updating app keys
    /// </summary>
    public bool ActivateLicense(LicenseRegisterData licenseRegisterData)
    {
        _logger.LogDebug("ActivateLicense");

        // Malformed base64 in either part throws out of this method, because no catch wraps it
        // here.
        bool valid = VerifySignature(licenseRegisterData.KeyPart2, licenseRegisterData.KeyPart1);

        if (valid)
        {
            IDataProtector protector = _dataProtectionProvider.CreateProtector(RealKey);

            // Protect the payload so that only this service can decrypt it when needed.
            string encryptedKey1 = protector.Protect(licenseRegisterData.KeyPart1);
            string encryptedKey2 = protector.Protect(licenseRegisterData.KeyPart2);

            // Only keys that pass signature verification are stored, and they are protected with
            // the same purpose GetLicenseInfo unprotects with.
            return _settingsHelper.SaveLicenseKeyData(new LicenseKeyData { AppKey1 = encryptedKey1, AppKey2 = encryptedKey2 });
        }

        return false;
    }

    /// <summary>
    /// Performs a signature verification.
    /// </summary>
    /// <param name="signedBase64"></param>
    /// <param name="dataBase64"></param>
    /// <returns></returns>
    private bool VerifySignature(string signedBase64, string dataBase64)
    {
        _logger.LogDebug("VerifySignature");

        string publicKeyBase64;

        // RSA public key with exponent 65537
        publicKeyBase64 = "MEgCQQCgTqN0JIFly3ztWjR0ApturFl+IJydwFlIAr/1EzgWMNca1f3ceXaKF84De3EnzsN9h1GfDhiRqYDQLHTQRQzFAgMBAAE=";

        byte[] publicKeyBase64Bytes = Convert.FromBase64String(publicKeyBase64);

        using (RSA rsaCryptoServiceProvider = RSA.Create())
        {
            // The bytes are read as a DER-encoded PKCS#1 RSAPublicKey. The count of bytes consumed
            // is not needed.
            rsaCryptoServiceProvider.ImportRSAPublicKey(publicKeyBase64Bytes, out _);

            // Convert strings into byte arrays
            byte[] signature = Convert.FromBase64String(signedBase64);
            byte[] data = Convert.FromBase64String(dataBase64);

            // The signer must use SHA-1 with PSS padding over the same payload bytes. Any other
            // hash or padding makes this return false.
            bool result = rsaCryptoServiceProvider.VerifyData(
                    data,
                    signature,
                    HashAlgorithmName.SHA1,
                    RSASignaturePadding.Pss);

            return result;
        }
    }
}

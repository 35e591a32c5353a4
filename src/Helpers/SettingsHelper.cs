/*
 * Maps settings models onto rows of the Settings table through static maps that pair each
 * `SettingsKey` with a property name. `Load` reads the matching rows and sets properties by
 * reflection with invariant-culture conversion. `Save` turns each mapped property into a string,
 * and `Store` upserts the rows in one `SaveChanges`. The branding properties of `CommonSettings`
 * are read from and written to UITranslations rows through `UITextService`, and its cache is
 * cleared after each branding write so the next `GetText` rereads the table. The SMTP password has
 * its own key and is stored only in protected form; the `NotificationSettings` getter reports just
 * whether one exists.
 */
using System.Globalization;
using System.Reflection;
using ADGroupManagerWeb.Models;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace ADGroupManagerWeb.Helpers;

/// <summary>
/// Reads and saves the settings models in the Settings table, one row per SettingsKey; a property
/// whose key has no row keeps the model's default. Every read goes to the database, so a value is
/// fresh right after a save.
/// Branding (AppTitle, Tagline, LogoSmall, LogoBig, Footer, BGColor, AllGroupsInfoText) is not
/// kept in Settings: those CommonSettings properties are the custom texts of the branding.* UI
/// texts that the pages show, so saving them sets the custom text and ResetBrandingSettings clears
/// it, which brings back the default text.
/// </summary>
public class SettingsHelper
{
    /// <summary>
    /// `Protect` and `Unprotect` must use the same purpose string. Changing it makes every stored
    /// SMTP password unreadable, and `SMTPPwd` then returns null.
    /// </summary>
    private const string SecretPurpose = "ADGMWebSettings";

    /// <summary>
    /// Each value must name a public property of `CommonSettings` whose type `Convert.ChangeType`
    /// can build from a string. A misspelt name makes `GetProperty` return null, and the read or
    /// save then throws instead of skipping the key.
    /// </summary>
    private static readonly Dictionary<SettingsKey, string> CommonKeys = new()
    {
        [SettingsKey.LOGGINGENABLED] = nameof(CommonSettings.IsLoggingEnabled),
        [SettingsKey.DEFAULTDOMAIN] = nameof(CommonSettings.DefaultDomainName),
        [SettingsKey.CANCHANGEDOMAIN] = nameof(CommonSettings.CanUserChangeDomainName),
        [SettingsKey.LICENSEEXPIREDAYS] = nameof(CommonSettings.LicenseExpireReminderInDays),
        [SettingsKey.ALLOWEDITGROUP] = nameof(CommonSettings.AllowEditGroupData),
        [SettingsKey.ALLOWEDITMEMBER] = nameof(CommonSettings.AllowEditMemberData),
        [SettingsKey.CANADDUSERS] = nameof(CommonSettings.CanAddUserType),
        [SettingsKey.CANADDCOMPUTERS] = nameof(CommonSettings.CanAddComputerType),
        [SettingsKey.CANADDGROUPS] = nameof(CommonSettings.CanAddGroupType),
        [SettingsKey.CANADDCONTACTS] = nameof(CommonSettings.CanAddContactType),
        [SettingsKey.ALLOWEXPORTTOXLSX] = nameof(CommonSettings.AllowExportToXLSX),
        [SettingsKey.ALLOWEXPORTTOPDF] = nameof(CommonSettings.AllowExportToPDF),
        [SettingsKey.MINSEARCHCHARS] = nameof(CommonSettings.MinSearchChars),
        [SettingsKey.DISALLOWWILDCARDSYMBOLS] = nameof(CommonSettings.DisallowWildcardSymbols),
        [SettingsKey.CANSEESECURITYGROUPS] = nameof(CommonSettings.CanSeeSecurityGroups),
        [SettingsKey.CANSEEDISTRIBUTIONGROUPS] = nameof(CommonSettings.CanSeeDistributionGroups),
        [SettingsKey.CHECKPERMSTOWRITEMEMBERS] = nameof(CommonSettings.CheckPermsToWriteMembers),
        [SettingsKey.SEARCHINDESCRIPTION] = nameof(CommonSettings.SearchInDescription),
        [SettingsKey.USECONTAINFILTER] = nameof(CommonSettings.UseContainFilter),
        [SettingsKey.EXCLUDEDOU] = nameof(CommonSettings.ExcludedOU),
        [SettingsKey.ALLOWEDOU] = nameof(CommonSettings.AllowedOU),
        [SettingsKey.ENABLE_BULK_ADD] = nameof(CommonSettings.EnableBulkAdd),
        [SettingsKey.ENABLE_BULK_REMOVE] = nameof(CommonSettings.EnableBulkRemove),
        [SettingsKey.ENABLETIMELIMITEDMEMBERSHIP] = nameof(CommonSettings.EnableTimeLimitedMembership),
        [SettingsKey.ENABLE_MULTI_GROUP_ADD] = nameof(CommonSettings.EnableMultiGroupAdd),
    };

    /// <summary>
    /// These properties are not in `CommonKeys`, so they have no Settings rows. Their value is
    /// whatever text `UITextService` returns for the paired key.
    /// </summary>
    private static readonly Dictionary<string, string> BrandingTexts = new()
    {
        [nameof(CommonSettings.AppTitle)] = "branding.app_title",
        [nameof(CommonSettings.Tagline)] = "branding.tagline",
        [nameof(CommonSettings.LogoSmall)] = "branding.logo_small",
        [nameof(CommonSettings.LogoBig)] = "branding.logo_big",
        [nameof(CommonSettings.Footer)] = "branding.footer",
        [nameof(CommonSettings.BGColor)] = "branding.bg_color",
        [nameof(CommonSettings.AllGroupsInfoText)] = "branding.info_text",
    };

    /// <summary>
    /// `SMTPPASSWORD` is not in this map. `SaveNotificationSettings` adds it to the values by hand,
    /// and the getter reads it only to set `IsPasswordSet`.
    /// </summary>
    private static readonly Dictionary<SettingsKey, string> NotificationKeys = new()
    {
        [SettingsKey.SMTPSERVER] = nameof(NotificationSettings.SMTPServer),
        [SettingsKey.SMTPPORT] = nameof(NotificationSettings.SMTPPort),
        [SettingsKey.SMTPUSESSL] = nameof(NotificationSettings.UseSsl),
        [SettingsKey.SMTPUSEAUTH] = nameof(NotificationSettings.UseAuth),
        [SettingsKey.SMTPUSERNAME] = nameof(NotificationSettings.SMTPUserName),
        [SettingsKey.SMTPEMAILFROM] = nameof(NotificationSettings.FromEmail),
        [SettingsKey.ENABLEINSTANTNOTIFICATIONS] = nameof(NotificationSettings.EnableInstantNotifications),
        [SettingsKey.NOTIFYONGROUPEDIT] = nameof(NotificationSettings.NotifyOnGroupEdit),
        [SettingsKey.NOTIFYONUSEREDIT] = nameof(NotificationSettings.NotifyOnUserEdit),
        [SettingsKey.NOTIFYONUSERADD] = nameof(NotificationSettings.NotifyOnUserAdd),
        [SettingsKey.NOTIFYONUSERREMOVE] = nameof(NotificationSettings.NotifyOnUserRemove),
        [SettingsKey.RECIPIENT_EMAILS_TO] = nameof(NotificationSettings.RecipientEmailsTo),
        [SettingsKey.RECIPIENT_EMAILS_CC] = nameof(NotificationSettings.RecipientEmailsCc),
        [SettingsKey.EMAIL_SUBJECT_TEMPLATE] = nameof(NotificationSettings.EmailSubjectTemplate),
        [SettingsKey.EMAIL_BODY_TEMPLATE] = nameof(NotificationSettings.EmailBodyTemplate),
        [SettingsKey.ENABLE_SCHEDULED_REPORTS] = nameof(NotificationSettings.EnableScheduledReports),
        [SettingsKey.REPORT_FREQUENCY] = nameof(NotificationSettings.Frequency),
        [SettingsKey.REPORT_EMAIL_TO] = nameof(NotificationSettings.EmailTo),
        [SettingsKey.REPORT_EMAIL_CC] = nameof(NotificationSettings.EmailCC),
    };

    private static readonly Dictionary<SettingsKey, string> GroupDiscoveryKeys = new()
    {
        [SettingsKey.ENABLE_GROUP_DISCOVERY] = nameof(GroupDiscoverySettings.EnableGroupDiscovery),
        [SettingsKey.GROUP_DISCOVERY_OU_FILTER] = nameof(GroupDiscoverySettings.GroupDiscoveryOUFilter),
        [SettingsKey.GROUP_DISCOVERY_EXCLUDED_OUS] = nameof(GroupDiscoverySettings.GroupDiscoveryExcludedOUs),
        [SettingsKey.GROUP_DISCOVERY_MAX_RESULTS] = nameof(GroupDiscoverySettings.GroupDiscoveryMaxResults),
        [SettingsKey.GROUP_DISCOVERY_REQUIRE_SEARCH] = nameof(GroupDiscoverySettings.GroupDiscoveryRequireSearch),
        [SettingsKey.GROUP_DISCOVERY_MIN_SEARCH_CHARS] = nameof(GroupDiscoverySettings.GroupDiscoveryMinSearchChars),
        [SettingsKey.ENABLE_DIRECT_EMAIL_REQUESTS] = nameof(GroupDiscoverySettings.EnableDirectEmailRequests),
        [SettingsKey.ENABLE_IN_APP_REQUESTS] = nameof(GroupDiscoverySettings.EnableInAppRequests),
    };

    /// <summary>
    /// Every value is stored as text and parsed back on each read. For example, `MaxFailedAttempts`
    /// saved as 5 is stored as "5" and converted to the property's type again by `Load`.
    /// </summary>
    private static readonly Dictionary<SettingsKey, string> SelfServiceKeys = new()
    {
        [SettingsKey.SSP_ALLOW_PASSWORD_CHANGE] = nameof(SelfServiceSettings.AllowPasswordChange),
        [SettingsKey.SSP_ALLOW_PROFILE_VIEW] = nameof(SelfServiceSettings.AllowProfileView),
        [SettingsKey.SSP_EDITABLE_FIELDS] = nameof(SelfServiceSettings.EditableFields),
        [SettingsKey.SSP_ALLOW_PASSWORD_RESET] = nameof(SelfServiceSettings.AllowPasswordReset),
        [SettingsKey.SSP_VERIFICATION_METHOD] = nameof(SelfServiceSettings.VerificationMethod),
        [SettingsKey.SSP_SERVICE_ACCOUNT_USERNAME] = nameof(SelfServiceSettings.ServiceAccountUsername),
        [SettingsKey.SSP_SERVICE_ACCOUNT_PASSWORD] = nameof(SelfServiceSettings.ServiceAccountPassword),
        [SettingsKey.SSP_SERVICE_ACCOUNT_DOMAIN] = nameof(SelfServiceSettings.ServiceAccountDomain),
        [SettingsKey.SSP_TWILIO_ACCOUNT_SID] = nameof(SelfServiceSettings.TwilioAccountSid),
        [SettingsKey.SSP_TWILIO_AUTH_TOKEN] = nameof(SelfServiceSettings.TwilioAuthToken),
        [SettingsKey.SSP_TWILIO_FROM_NUMBER] = nameof(SelfServiceSettings.TwilioFromNumber),
        [SettingsKey.SSP_PERSONAL_EMAIL_AD_FIELD] = nameof(SelfServiceSettings.PersonalEmailAdField),
        [SettingsKey.SSP_PERSONAL_PHONE_AD_FIELD] = nameof(SelfServiceSettings.PersonalPhoneAdField),
        [SettingsKey.SSP_VERIFICATION_CODE_EXPIRY_MIN] = nameof(SelfServiceSettings.VerificationCodeExpiryMin),
        [SettingsKey.SSP_MAX_FAILED_ATTEMPTS] = nameof(SelfServiceSettings.MaxFailedAttempts),
        [SettingsKey.SSP_LOCKOUT_DURATION_MIN] = nameof(SelfServiceSettings.LockoutDurationMin),
        [SettingsKey.SSP_RESET_RATELIMIT_PER_IP] = nameof(SelfServiceSettings.RateLimitPerIp),
        [SettingsKey.SSP_RESET_RATELIMIT_PER_USER] = nameof(SelfServiceSettings.RateLimitPerUser),
        [SettingsKey.SSP_NOTIFY_USER_ON_RESET_ATTEMPT] = nameof(SelfServiceSettings.NotifyUserOnResetAttempt),
    };

    private static readonly Dictionary<SettingsKey, string> LicenseKeys = new()
    {
        [SettingsKey.KEY1] = nameof(LicenseKeyData.AppKey1),
        [SettingsKey.KEY2] = nameof(LicenseKeyData.AppKey2),
        [SettingsKey.TRIALKEY] = nameof(LicenseKeyData.TrialKey),
    };

    /// <summary>
    /// The getters below query the context on every call and build a new model each time. A value
    /// saved a moment earlier is therefore what the next read returns.
    /// </summary>
    private readonly SQLiteDBContext _dbContext;
    private readonly UITextService _uiTextService;
    private readonly IDataProtectionProvider _dataProtectionProvider;
    private readonly ILogger<SettingsHelper> _logger;

    public SettingsHelper(SQLiteDBContext dbContext, UITextService uiTextService, IDataProtectionProvider dataProtectionProvider, ILogger<SettingsHelper> logger)
    {
        _dbContext = dbContext;
        _uiTextService = uiTextService;
        _dataProtectionProvider = dataProtectionProvider;
        _logger = logger;
    }

    /// <summary>
    /// The Settings rows are loaded first, and then every branding property is overwritten from the
    /// UI texts. A branding key with no UITranslations row makes `GetText` return null, and that
    /// null replaces the model's default.
    /// </summary>
    public CommonSettings CommonSettings
    {
        get
        {
            var settings = Load<CommonSettings>(CommonKeys);
            foreach (var (property, key) in BrandingTexts)
            {
                typeof(CommonSettings).GetProperty(property).SetValue(settings, _uiTextService.GetText(key));
            }
            return settings;
        }
    }

    public NotificationSettings NotificationSettings
    {
        get
        {
            var settings = Load<NotificationSettings>(NotificationKeys);
            // `??=` fills only null. Saving a null template writes a null row that `Load` skips,
            // so the default template comes back here, while a stored empty string stays empty.
            settings.EmailSubjectTemplate ??= settings.DefaultEmailSubjectTemplate;
            settings.EmailBodyTemplate ??= settings.DefaultEmailBodyTemplate;
            // This only checks that a stored value exists and does not unprotect it. A value that
            // `SMTPPwd` cannot read still counts as set.
            settings.IsPasswordSet = !string.IsNullOrEmpty(Stored(SettingsKey.SMTPPASSWORD));
            return settings;
        }
    }

    public GroupDiscoverySettings GroupDiscoverySettings => Load<GroupDiscoverySettings>(GroupDiscoveryKeys);

    public SelfServiceSettings SelfServiceSettings => Load<SelfServiceSettings>(SelfServiceKeys);

    public LicenseKeyData LicenseKeyData => Load<LicenseKeyData>(LicenseKeys);

    /// <summary>
    /// The stored SMTP password in plain text, or null when none is stored or it can't be read.
    /// </summary>
    public string SMTPPwd
    {
        get
        {
            // `Unprotect` throws for data protected under another purpose or key ring. The catch
            // turns that into null with a log entry, so callers see the same result as when no
            // password is stored.
            var stored = Stored(SettingsKey.SMTPPASSWORD);
            if (string.IsNullOrEmpty(stored))
            {
                return null;
            }
            try
            {
                return _dataProtectionProvider.CreateProtector(SecretPurpose).Unprotect(stored);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to read the stored SMTP password");
                return null;
            }
        }
    }

    /// <summary>
    /// There are two separate `SaveChanges` calls. `Save` commits the Settings rows first, so when
    /// the branding step fails the method returns false although the common settings are already
    /// stored.
    /// </summary>
    public bool SaveCommonSettings(CommonSettings settings)
    {
        if (!Save(CommonKeys, settings))
        {
            return false;
        }
        try
        {
            // Only existing rows are changed. A branding key with no UITranslations row is
            // skipped, and no row is inserted for it.
            var rows = _dbContext.UITranslations.Where(t => BrandingTexts.Values.Contains(t.Key)).ToList();
            foreach (var (property, key) in BrandingTexts)
            {
                var value = (string)typeof(CommonSettings).GetProperty(property).GetValue(settings);
                foreach (var row in rows.Where(r => r.Key == key))
                {
                    // A text equal to the default, or empty, stores null so the row keeps
                    // following `DefaultText`. For example, saving `AppTitle` equal to its default
                    // clears `CustomText`, and a later change of the default text then shows on
                    // the page.
                    row.CustomText = string.IsNullOrEmpty(value) || value == row.DefaultText ? null : value;
                }
            }
            _dbContext.SaveChanges();
            // `UITextService` keeps its texts until they are cleared. Without this call the pages
            // and the `CommonSettings` getter would keep showing the old branding.
            _uiTextService.ClearCache();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save the branding texts");
            return false;
        }
    }

    /// <summary>
    /// Brings back the default branding texts and puts them into settings.
    /// </summary>
    public void ResetBrandingSettings(CommonSettings settings)
    {
        // Unlike the Save methods, this has no try/catch, so a database failure propagates to the
        // caller.
        var rows = _dbContext.UITranslations.Where(t => BrandingTexts.Values.Contains(t.Key)).ToList();
        rows.ForEach(r => r.CustomText = null);
        _dbContext.SaveChanges();
        _uiTextService.ClearCache();
        // This runs after `ClearCache`, so `GetText` rereads the table and settings receives the
        // default texts just restored.
        foreach (var (property, key) in BrandingTexts)
        {
            typeof(CommonSettings).GetProperty(property).SetValue(settings, _uiTextService.GetText(key));
        }
    }

    /// <summary>
    /// The password changes only when one is typed, or is removed when ClearPassword is set.
    /// </summary>
    public bool SaveNotificationSettings(NotificationSettings settings)
    {
        // `Values` covers only the mapped keys. When neither branch below adds the password key,
        // `Store` leaves the stored password row untouched.
        var values = Values(NotificationKeys, settings);
        if (settings.ClearPassword)
        {
            // `ClearPassword` wins over a typed password. The null value makes `Store` write a
            // null Value, which `Stored` and `IsPasswordSet` then read as no password.
            values[SettingsKey.SMTPPASSWORD] = null;
        }
        else if (!string.IsNullOrEmpty(settings.SMTPPassword))
        {
            // Only the protected form reaches the table. An empty typed password falls through
            // both branches, so it keeps the old password rather than clearing it.
            values[SettingsKey.SMTPPASSWORD] = _dataProtectionProvider.CreateProtector(SecretPurpose).Protect(settings.SMTPPassword);
        }
        return Store(values);
    }

    public bool SaveGroupDiscoverySettings(GroupDiscoverySettings settings) => Save(GroupDiscoveryKeys, settings);

    public bool SaveSelfServiceSettings(SelfServiceSettings settings) => Save(SelfServiceKeys, settings);

    public bool SaveLicenseKeyData(LicenseKeyData data) => Save(LicenseKeys, data);

    /// <summary>
    /// Returns null both when the key has no row and when the row's Value is null.
    /// </summary>
    private string Stored(SettingsKey key) =>
        _dbContext.Settings.AsNoTracking().Where(s => s.Key == key).Select(s => s.Value).FirstOrDefault();

    /// <summary>
    /// Starts from `new T()`, so keys without a row keep the model's initializer defaults. One
    /// query fetches the rows of all mapped keys at once.
    /// </summary>
    private T Load<T>(Dictionary<SettingsKey, string> keys) where T : new()
    {
        var model = new T();
        var stored = _dbContext.Settings.AsNoTracking().Where(s => keys.Keys.Contains(s.Key)).ToList();
        foreach (var row in stored)
        {
            // A null value, such as one `Save` wrote for a null property, leaves the default in
            // place.
            if (row.Value == null)
            {
                continue;
            }
            PropertyInfo property = typeof(T).GetProperty(keys[row.Key]);
            try
            {
                // `Convert.ChangeType` cannot target `Nullable<T>`, so an `int?` property converts
                // to `int`. A bool saved by `Values` as "True" parses back to true here.
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                property.SetValue(model, Convert.ChangeType(row.Value, type, CultureInfo.InvariantCulture));
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException)
            {
                _logger.LogWarning(ex, "Setting {Key} holds an unreadable value; the default is used", row.Key);
            }
        }
        return model;
    }

    /// <summary>
    /// Every mapped key gets an entry, null for a null property, so saving a model overwrites all
    /// of its keys. Invariant culture keeps values readable by `Load` on any server culture; for
    /// example, 1.5 is stored as "1.5", never "1,5".
    /// </summary>
    private static Dictionary<SettingsKey, string> Values<T>(Dictionary<SettingsKey, string> keys, T model) =>
        keys.ToDictionary(k => k.Key, k => typeof(T).GetProperty(k.Value).GetValue(model) is object value
            ? Convert.ToString(value, CultureInfo.InvariantCulture)
            : null);

    private bool Save<T>(Dictionary<SettingsKey, string> keys, T model) => Store(Values(keys, model));

    /// <summary>
    /// One query loads the existing rows of the given keys, changed values update those tracked
    /// rows, and missing keys get new rows. A single `SaveChanges` writes them all, and any
    /// exception is logged and returns false.
    /// </summary>
    private bool Store(Dictionary<SettingsKey, string> values)
    {
        try
        {
            var rows = _dbContext.Settings.Where(s => values.Keys.Contains(s.Key)).ToDictionary(s => s.Key);
            foreach (var (key, value) in values)
            {
                if (rows.TryGetValue(key, out var row))
                {
                    row.Value = value;
                }
                else
                {
                    _dbContext.Settings.Add(new SettingsDictionary(key, value));
                }
            }
            _dbContext.SaveChanges();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save settings");
            return false;
        }
    }
}

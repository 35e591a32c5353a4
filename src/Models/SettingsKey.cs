/*
 * Declares one enum whose members are symbolic keys for individual settings, grouped by name
 * prefix into logging, domain, branding, search, SMTP mail, notifications, reports, group
 * discovery, requests and SSP_ options.
 */
using System.ComponentModel.DataAnnotations;

namespace ADGroupManagerWeb.Models
{
    /// <summary>
    /// No member sets an explicit value, so each takes its zero-based position: LOGGINGENABLED is
    /// 0, DEFAULTDOMAIN is 1, and inserting or reordering members changes the number of every later
    /// one.
    /// </summary>
    public enum SettingsKey
    {
        LOGGINGENABLED,
        DEFAULTDOMAIN,
        CANCHANGEDOMAIN,
        LICENSEEXPIREDAYS,
        KEY1,
        KEY2,
        TRIALKEY,
        ALLOWEDITGROUP,
        ALLOWEDITMEMBER,
        APPTITLE,
        TAGLINE,
        LOGOSMALL,
        LOGOBIG,
        FOOTER,
        CANADDUSERS,
        CANADDCOMPUTERS,
        CANADDGROUPS,
        CANADDCONTACTS,
        ALLGROUPSINFOTEXT,
        ALLOWEXPORTTOXLSX,
        ALLOWEXPORTTOPDF,
        MINSEARCHCHARS,
        DISALLOWWILDCARDSYMBOLS,
        CANSEESECURITYGROUPS,
        CANSEEDISTRIBUTIONGROUPS,
        CHECKPERMSTOWRITEMEMBERS,
        SEARCHINDESCRIPTION,
        USECONTAINFILTER,
        BGCOLOR,
        EXCLUDEDOU,
        /// <summary>
        /// The members from here through SMTPEMAILFROM name the mail server entries, including the
        /// port, SSL, authentication and password keys.
        /// </summary>
        SMTPSERVER,
        SMTPPORT,
        SMTPUSESSL,
        SMTPUSEAUTH,
        SMTPUSERNAME,
        SMTPPASSWORD,
        SMTPEMAILFROM,
        ENABLEINSTANTNOTIFICATIONS,
        NOTIFYONGROUPEDIT,
        NOTIFYONUSEREDIT,
        NOTIFYONUSERADD,
        NOTIFYONUSERREMOVE,
        RECIPIENT_EMAILS_TO,
        RECIPIENT_EMAILS_CC,
        EMAIL_SUBJECT_TEMPLATE,
        EMAIL_BODY_TEMPLATE,
        ENABLE_SCHEDULED_REPORTS,
        REPORT_FREQUENCY,
        REPORT_EMAIL_TO,
        REPORT_EMAIL_CC,
        ENABLE_GROUP_DISCOVERY,
        GROUP_DISCOVERY_OU_FILTER,
        GROUP_DISCOVERY_EXCLUDED_OUS,
        GROUP_DISCOVERY_MAX_RESULTS,
        GROUP_DISCOVERY_REQUIRE_SEARCH,
        GROUP_DISCOVERY_MIN_SEARCH_CHARS,
        ENABLE_DIRECT_EMAIL_REQUESTS,
        ENABLE_IN_APP_REQUESTS,
        ENABLE_BULK_ADD,
        ENABLE_BULK_REMOVE,
        ENABLETIMELIMITEDMEMBERSHIP,
        ENABLE_MULTI_GROUP_ADD,
        /// <summary>
        /// The members from here through SSP_NOTIFY_USER_ON_RESET_ATTEMPT share the SSP_ prefix and
        /// cover service account, Twilio, verification, lockout and rate-limit keys.
        /// </summary>
        SSP_ALLOW_PASSWORD_CHANGE,
        SSP_ALLOW_PROFILE_VIEW,
        SSP_EDITABLE_FIELDS,
        SSP_ALLOW_PASSWORD_RESET,
        SSP_VERIFICATION_METHOD,
        SSP_SERVICE_ACCOUNT_USERNAME,
        SSP_SERVICE_ACCOUNT_PASSWORD,
        SSP_SERVICE_ACCOUNT_DOMAIN,
        SSP_TWILIO_ACCOUNT_SID,
        SSP_TWILIO_AUTH_TOKEN,
        SSP_TWILIO_FROM_NUMBER,
        SSP_PERSONAL_EMAIL_AD_FIELD,
        SSP_PERSONAL_PHONE_AD_FIELD,
        SSP_VERIFICATION_CODE_EXPIRY_MIN,
        SSP_MAX_FAILED_ATTEMPTS,
        SSP_LOCKOUT_DURATION_MIN,
        SSP_RESET_RATELIMIT_PER_IP,
        SSP_RESET_RATELIMIT_PER_USER,
        SSP_NOTIFY_USER_ON_RESET_ATTEMPT,
        /// <summary>
        /// As the last of 82 members it has value 81, and members appended after it leave every
        /// existing value unchanged.
        /// </summary>
        ALLOWEDOU
    }
}

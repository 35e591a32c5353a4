using System.ComponentModel.DataAnnotations;

namespace ADGroupManagerWeb.Models;

/// <summary>
/// Self-service options; the defaults apply when nothing is stored.
/// </summary>
public class SelfServiceSettings
{
    [Display(Name = "Allow anonymous password reset")]
    public bool AllowPasswordReset { get; set; } = false;

    [Display(Name = "Allow users to change their password")]
    public bool AllowPasswordChange { get; set; } = true;

    [Display(Name = "Allow users to view their profile")]
    public bool AllowProfileView { get; set; } = true;

    // Comma-separated list of AD LDAP attribute names users are allowed to edit.
    [Display(Name = "Editable profile fields (comma-separated)")]
    public string EditableFields { get; set; } = "";

    // How a user proves identity before resetting their password.
    // "email", "sms" or "both" (SMS where a phone number is on file, else email)
    [Display(Name = "Verification method")]
    public string VerificationMethod { get; set; } = "email";

    // Service account used to perform privileged AD operations.
    [Display(Name = "Service account username (DOMAIN\\user)")]
    public string ServiceAccountUsername { get; set; } = "";

    /// <summary>
    /// No Display attribute, so scaffolded views use the property name as its label.
    /// </summary>
    public string ServiceAccountPassword { get; set; } = "";

    [Display(Name = "Service account domain (FQDN)")]
    public string ServiceAccountDomain { get; set; } = "";

    // Twilio credentials for SMS verification codes.
    [Display(Name = "Twilio Account SID")]
    public string TwilioAccountSid { get; set; } = "";

    /// <summary>
    /// Like ServiceAccountPassword, this has no display label.
    /// </summary>
    public string TwilioAuthToken { get; set; } = "";

    [Display(Name = "Twilio 'From' phone number (E.164, e.g. +15551234567)")]
    public string TwilioFromNumber { get; set; } = "";

    // Which AD attribute holds the user's personal email address.
    [Display(Name = "AD attribute for personal email")]
    public string PersonalEmailAdField { get; set; } = "extensionAttribute1";

    // Which AD attribute holds the user's personal phone number.
    [Display(Name = "AD attribute for personal phone")]
    public string PersonalPhoneAdField { get; set; } = "mobile";

    // Verification code security hardening:
    [Display(Name = "Verification code expiry (minutes)")]
    [Range(1, 60)]
    public int VerificationCodeExpiryMin { get; set; } = 10;

    [Display(Name = "Max failed verification attempts")]
    [Range(1, 20)]
    public int MaxFailedAttempts { get; set; } = 5;

    [Display(Name = "Lockout duration after max attempts (minutes)")]
    [Range(1, 1440)]
    public int LockoutDurationMin { get; set; } = 60;

    // Rate limiting: max reset requests per IP per 15-minute window,
    // and max per username per 1-hour window.
    [Display(Name = "Max reset requests per IP (per 15 min)")]
    [Range(1, 100)]
    public int RateLimitPerIp { get; set; } = 5;

    [Display(Name = "Max reset requests per username (per hour)")]
    [Range(1, 100)]
    public int RateLimitPerUser { get; set; } = 3;

    [Display(Name = "Notify user at personal email on every reset attempt")]
    public bool NotifyUserOnResetAttempt { get; set; } = true;
}

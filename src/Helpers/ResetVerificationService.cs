/*
 * Creates, sends and checks password reset codes, keeping one entry per username in memory with
 * only the SHA-256 hash of the current code. GenerateAndSend and Verify both lock the username's
 * entry, so generating and checking codes for one user never interleave. GenerateAndSend replaces
 * the code and clears the failure count, while Verify counts wrong codes, sets the lockout and
 * removes the entry on success. Settings and EmailHelper are resolved from a new scope on each
 * call, so this service does not hold on to scoped services between calls.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Twilio;
using Twilio.Rest.Api.V2010.Account;
using Twilio.Types;

namespace ADGroupManagerWeb.Helpers;

/// <summary>
/// The password reset codes: one six-digit code per username, sent by mail (EmailHelper) or by SMS
/// (Twilio), valid for VerificationCodeExpiryMin minutes; MaxFailedAttempts wrong codes lock the
/// username out for LockoutDurationMin minutes, also against new codes.
/// </summary>
public class ResetVerificationService
{
    public enum VerifyResult { Ok, Expired, Locked, NotFound, WrongCode }

    public class SendResult
    {
        public string DestinationHint { get; set; }
        public string Method { get; set; }
    }

    /// <summary>
    /// A null CodeHash means no usable code; the default LockedUntil lies in the past, so a new
    /// entry starts unlocked.
    /// </summary>
    private class Entry
    {
        public byte[] CodeHash;
        public DateTime Expires;
        public int FailedAttempts;
        public DateTime LockedUntil;
    }

    /// <summary>
    /// Case-insensitive keys make "Alice" and "alice" share one entry, lockout included.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<ResetVerificationService> _logger;

    public ResetVerificationService(IServiceScopeFactory scopeFactory, ILogger<ResetVerificationService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// Makes a new code for the username and sends it to the destination; a locked-out username
    /// gets none. The hint shows only part of the destination. With NotifyUserOnResetAttempt the
    /// mail with the code carries a notice of the attempt; a code sent by SMS has the notice mailed
    /// to noticeEmail.
    /// </summary>
    public SendResult GenerateAndSend(string username, string method, string destination, string ip, string noticeEmail = null)
    {
        using var scope = _scopeFactory.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<SettingsHelper>().SelfServiceSettings;
        // The same result comes back whether the user was locked out, the code was sent or the
        // sending failed.
        var result = new SendResult { Method = method, DestinationHint = Hint(method, destination) };
        var entry = _entries.GetOrAdd(username, _ => new Entry());
        lock (entry)
        {
            if (entry.LockedUntil > DateTime.Now)
            {
                _logger.LogWarning("Reset code not sent: {User} is locked out", username);
                return result;
            }
            // The upper bound is exclusive and D6 pads with zeros, e.g. 4821 becomes "004821".
            var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            // A new code overwrites any earlier one and resets FailedAttempts, but LockedUntil
            // stays as it was.
            entry.CodeHash = Hash(code);
            entry.Expires = DateTime.Now.AddMinutes(settings.VerificationCodeExpiryMin);
            entry.FailedAttempts = 0;

            // Username and IP are HTML-encoded because they are placed into mail markup.
            var notice = $"<p>A password reset was requested for your account {WebUtilityEncode(username)} from {WebUtilityEncode(ip)}. If this was not you, tell your administrator.</p>";
            var mail = scope.ServiceProvider.GetRequiredService<EmailHelper>();
            try
            {
                // Only "sms" goes by text message; every other method value is sent by mail.
                if (method == "sms")
                {
                    TwilioClient.Init(settings.TwilioAccountSid, settings.TwilioAuthToken);
                    MessageResource.Create(to: new PhoneNumber(destination), from: new PhoneNumber(settings.TwilioFromNumber),
                        body: $"Your password reset code is {code}. It expires in {settings.VerificationCodeExpiryMin} minutes.");
                    if (settings.NotifyUserOnResetAttempt && !string.IsNullOrEmpty(noticeEmail))
                    {
                        // The async mail call is waited on synchronously, inside the entry's lock.
                        mail.SendRequestEmailAsync("Password reset requested", notice, noticeEmail).GetAwaiter().GetResult();
                    }
                }
                else
                {
                    var body = $"<p>Your password reset code is <strong>{code}</strong>. It expires in {settings.VerificationCodeExpiryMin} minutes.</p>";
                    if (settings.NotifyUserOnResetAttempt)
                    {
                        body += notice;
                    }
                    mail.SendRequestEmailAsync("Password reset code", body, destination).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                // Send failures are only logged, and the entry keeps the new code.
                _logger.LogError(ex, "Failed to send the reset code by {Method}", method);
            }
        }
        return result;
    }

    public VerifyResult Verify(string username, string code)
    {
        // A username that never had a code, or whose entry was removed after success, gives
        // NotFound.
        if (username == null || !_entries.TryGetValue(username, out var entry))
        {
            return VerifyResult.NotFound;
        }
        using var scope = _scopeFactory.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<SettingsHelper>().SelfServiceSettings;
        lock (entry)
        {
            // The lockout is checked first, so a locked user gets Locked even when the code is
            // correct.
            if (entry.LockedUntil > DateTime.Now)
            {
                return VerifyResult.Locked;
            }
            if (entry.CodeHash == null)
            {
                return VerifyResult.NotFound;
            }
            // An expired code is cleared, so later tries get NotFound instead of Expired.
            if (entry.Expires < DateTime.Now)
            {
                entry.CodeHash = null;
                return VerifyResult.Expired;
            }
            // FixedTimeEquals takes the same time wherever the hashes differ; a null code is
            // hashed as an empty string.
            if (!CryptographicOperations.FixedTimeEquals(entry.CodeHash, Hash(code ?? "")))
            {
                entry.FailedAttempts++;
                // With MaxFailedAttempts of 5, four wrong codes each give WrongCode, and the fifth
                // sets the lockout and clears the code, so a new code is needed once the lockout
                // ends.
                if (entry.FailedAttempts >= settings.MaxFailedAttempts)
                {
                    entry.LockedUntil = DateTime.Now.AddMinutes(settings.LockoutDurationMin);
                    entry.CodeHash = null;
                    return VerifyResult.Locked;
                }
                return VerifyResult.WrongCode;
            }
            // Removing the entry makes the code single-use and discards the failure count.
            _entries.TryRemove(username, out _);
            return VerifyResult.Ok;
        }
    }

    private static byte[] Hash(string code) => SHA256.HashData(Encoding.UTF8.GetBytes(code));

    private static string WebUtilityEncode(string text) => System.Net.WebUtility.HtmlEncode(text);

    /// <summary>
    /// "a***@example.net" for a mail address, "*******1111" for a phone number.
    /// </summary>
    private static string Hint(string method, string destination)
    {
        if (string.IsNullOrEmpty(destination))
        {
            return "";
        }
        if (method == "sms")
        {
            // Example: "+15550001111" (12 characters) gives eight stars plus "1111"; a 2-character
            // number keeps both characters and shows no stars.
            return new string('*', Math.Max(0, destination.Length - 4)) + destination[^Math.Min(4, destination.Length)..];
        }
        int at = destination.IndexOf('@');
        return at <= 0 ? "***" : destination[0] + "***" + destination[at..];
    }
}

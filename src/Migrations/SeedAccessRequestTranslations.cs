/*
 * Inserts UI texts, each with a key, default text, category and description. `CustomText` is left
 * out, so every row starts without a custom text and `UITextService` shows the default. The {0}
 * and {1} placeholders are filled by `UITextService.GetText` through `string.Format`.
 */
using ADGroupManagerWeb.Helpers;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ADGroupManagerWeb.Migrations
{
    /// <summary>
    /// Seeds the default texts that the code asks for and the earlier seed migrations lack: access
    /// requests, their mails, request states and the remaining messages.
    /// </summary>
    [DbContext(typeof(SQLiteDBContext))]
    [Migration("20250301000100_SeedAccessRequestTranslations")]
    public class SeedAccessRequestTranslations : Migration
    {
        /// <summary>
        /// These are plain inserts with no existence check. Running against a table that already
        /// holds these keys adds second rows, and `UITextService` then uses the one with the higher
        /// ID.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Callers must pass as many arguments as each text has placeholders.
            // `GetText("email.access_response.subject", "Sales", "Approved")` gives "Access
            // request for group Sales: Approved". With only one argument, `string.Format` throws
            // and `GetText` logs it and returns the raw text. The status sentence has no final
            // word because the decision is appended after it.
            migrationBuilder.InsertData(
                table: "UITranslations",
                columns: new[] { "Key", "DefaultText", "Category", "Description" },
                columnTypes: new[] { "TEXT", "TEXT", "TEXT", "TEXT" },
                values: new object[,]
                {
                    // Login and messages
                    { "login.msg_access_denied", "Access denied. You do not have the required permissions.", "Login", "Shown when a user outside the allowed OUs signs in" },
                    { "msg.access_denied_write_members", "Access denied, no permission to 'writeMembers'!", "Messages", "Shown when the user may not change a group's members" },
                    { "msg.license_soon_to_expire", "Your license expires on {0}. Please renew it.", "Messages", "License expiry reminder; {0} is the end date" },

                    // Group discovery and access requests
                    { "access.discovery_disabled", "Group discovery is disabled.", "Messages", "Answer when group discovery is switched off" },
                    { "access.search_min_chars", "The search requires at least {0} characters.", "Messages", "Search too short; {0} is the minimum length" },
                    { "access.email_subject", "Request access to {0}", "Messages", "Subject of the mailto link to a group's manager; {0} is the group" },
                    { "access.email_body", "Hello, I would like to request access to the group {0}. Thank you.", "Messages", "Body of the mailto link to a group's manager; {0} is the group" },
                    { "access.success_approved", "Request approved successfully", "Messages", "Shown after a request is approved" },
                    { "access.success_denied", "Request denied successfully", "Messages", "Shown after a request is denied" },
                    { "access.success_cancelled", "Request cancelled successfully", "Messages", "Shown after a request is cancelled" },
                    { "access.pending_only_cancel", "Only pending requests can be cancelled", "Messages", "Shown when a handled request is cancelled" },
                    { "access.error_generic", "An error occurred while processing your request", "Messages", "Generic access request error" },

                    // Request states
                    { "status.pending", "Pending", "Labels", "Access request state" },
                    { "status.approved", "Approved", "Labels", "Access request state" },
                    { "status.denied", "Denied", "Labels", "Access request state" },
                    { "status.cancelled", "Cancelled", "Labels", "Access request state" },
                    { "status.deleted", "Deleted", "Labels", "Access request state" },

                    // Mail to the manager about a new request
                    { "email.access_request.subject", "New access request: {0}", "Email", "Subject; {0} is the group" },
                    { "email.access_request.title", "New group access request", "Email", "Heading of the request mail" },
                    { "email.access_request.intro", "A new access request has been made for a group you manage:", "Email", "Introduction of the request mail" },
                    { "email.access_request.group", "Group", "Email", "Label in the request and response mails" },
                    { "email.access_request.requester", "Requester", "Email", "Label in the request mail" },
                    { "email.access_request.date", "Date", "Email", "Label in the request mail" },
                    { "email.access_request.message", "Message", "Email", "Label in the request mail" },
                    { "email.access_request.action", "Please sign in to the AD Group Manager to review and answer the request.", "Email", "Call to action in the request mail" },
                    { "email.access_request.link_text", "Open AD Group Manager", "Email", "Link text in the request mail" },

                    // Mail to the requester about the decision
                    { "email.access_response.subject", "Access request for group {0}: {1}", "Email", "Subject; {0} is the group, {1} the decision" },
                    { "email.access_response.title", "Group access request update", "Email", "Heading of the response mail" },
                    { "email.access_response.status", "Your access request for the group '{0}' has been", "Email", "Status sentence; {0} is the group, the decision follows" },
                    { "email.access_response.request_date", "Request date", "Email", "Label in the response mail" },
                    { "email.access_response.response_date", "Response date", "Email", "Label in the response mail" },
                    { "email.access_response.manager_comment", "Manager's comment", "Email", "Label in the response mail" },
                    { "email.access_response.approved_message", "You should now have access to this group.", "Email", "Closing line of an approval mail" }
                });
        }

        /// <summary>
        /// Down is empty, so rolling back this migration alone leaves the seeded rows in
        /// UITranslations. Going back past `CreateUITranslations` removes them with the table.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

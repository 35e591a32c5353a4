/*
 * Serves the admin area of the group manager. Most page actions first check the license snapshot
 * taken in the constructor, sending the admin to registration when it is missing, expired or
 * inactive. They then call SetTrialInfo to fill the layout's branding and license data before
 * rendering. Save actions follow post-redirect-get: they store "Saved!" in TempData, and the GET
 * action they redirect to moves it into ViewBag.Message. Grid endpoints read the query parameters
 * $orderby, $filter, $skip and $top for the audit logs and access requests. Approving an access
 * request writes the group membership to Active Directory with the signed-in admin's own
 * credentials.
 */
using ADGroupManagerWeb.Helpers;
using ADGroupManagerWeb.Models;
using ADGroupManagerWeb.ViewModels;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Syncfusion.EJ2.Base;
using System.ComponentModel.DataAnnotations;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.Linq.Dynamic.Core;
using System.Reflection;
using System.Text.RegularExpressions;
using Twilio;
using Twilio.Rest.Api.V2010;

namespace ADGroupManagerWeb.Controllers
{
    [Authorize(Roles = "ADGMAdmin")]
    public partial class AdminController : Controller {
        private readonly ILogger<AdminController> _logger;
        /// <summary>
        /// Holds the current settings objects (common, notification, group discovery, self-service)
        /// and the methods that save them; the GET pages render straight from its properties.
        /// </summary>
        private readonly SettingsHelper _settingsHelper;
		/// <summary>
		/// One EF Core context per request. Several actions stage more than one change, such as a
		/// status update plus an audit row, and commit them together with a single
		/// SaveChangesAsync.
		/// </summary>
		private readonly SQLiteDBContext _dBContext;
		private readonly LicenseHelper _licenseHelper;
		/// <summary>
		/// Used to show last and next run times, to rebuild the schedule after notification
		/// settings are saved, and to start the job on demand.
		/// </summary>
		private readonly QuartzSchedulerService _schedulerService;
		/// <summary>
		/// Source of branding and message texts by key. Any action that changes translation rows
		/// clears its cache afterwards so later GetText calls see the new text.
		/// </summary>
		private readonly UITextService _uiTextService;
		private readonly EmailHelper _emailHelper;
		/// <summary>
		/// Needed by LoginDataManager when an approval reads the signed-in admin's login data to
		/// bind to the directory.
		/// </summary>
		private readonly IDataProtectionProvider _dataProtectionProvider;

		/// <summary>
		/// Read once per controller instance, so every action of a request works on the same
		/// license state; License() is the only action that reloads it.
		/// </summary>
		private LicenseInfo LicenseInfo { get; set; }

		public AdminController(
			ILogger<AdminController> logger,
			SettingsHelper settingsHelper,
			SQLiteDBContext dBContext,
			LicenseHelper licenseHelper,
			QuartzSchedulerService schedulerService,
			UITextService uiTextService,
			EmailHelper emailHelper,
			IDataProtectionProvider dataProtectionProvider)
		{
			_logger = logger;
			_settingsHelper = settingsHelper;
			_dBContext = dBContext;
			_licenseHelper = licenseHelper;
			_schedulerService = schedulerService;
			_uiTextService = uiTextService;
			_emailHelper = emailHelper;
            _dataProtectionProvider = dataProtectionProvider;

            // Loaded here rather than per action, so the license checks and SetTrialInfo read the
            // same values without a second lookup.
            LicenseInfo = _licenseHelper?.GetLicenseInfo();
		}

		/// <summary>
		/// These three checks recur in most page actions below. No license data, an expired trial,
		/// or a license that is valid but not active each redirect to License/Register before any
		/// view data is built.
		/// </summary>
		public IActionResult Settings() {
			if (LicenseInfo.NoLicenseData)
				return RedirectToAction("Register", "License");
			if (LicenseInfo.TrialExpired)
				return RedirectToAction("Register", "License");
			if (LicenseInfo.IsLicenseValid && !LicenseInfo.IsLicenseActive)
				return RedirectToAction("Register", "License");

			var commonSettings = _settingsHelper.CommonSettings;
			SetTrialInfo();
			// Picks up the message a save action stored before redirecting here, so "Saved!" shows
			// once and is gone on the next reload.
			ViewBag.Message = TempData["Message"];
			return View(commonSettings);
		}

		public IActionResult Logging() {
			if (LicenseInfo.NoLicenseData)
				return RedirectToAction("Register", "License");
			if (LicenseInfo.TrialExpired)
				return RedirectToAction("Register", "License");
			if (LicenseInfo.IsLicenseValid && !LicenseInfo.IsLicenseActive)
				return RedirectToAction("Register", "License");

			SetTrialInfo();

			// The view receives whether the license includes the self-service portal; the
			// self-service log data comes from GetSelfServiceLoggingData.
			ViewBag.HasSelfServicePortal = LicenseInfo.HasSelfServicePortal;

			return View("Logging");
		}

		/// <summary>
		/// Serves the audit log grid. $orderby picks one of the fixed sort cases and $filter
		/// supplies a search term. At most 1000 rows are read from the database after filtering and
		/// sorting. $skip and $top then page that list in memory, and count reports the size of the
		/// capped list, so the pager never reaches past the first 1000 matches.
		/// </summary>
		[HttpGet]
		public IActionResult GetLoggingData() {
			_logger.LogDebug("GetLoggingData");

			// Default when the grid sends no $orderby: newest id first.
			string sortfield = "id desc";
			if (Request.Query.ContainsKey("$orderby")) {
				sortfield = (string)Request.Query["$orderby"];
			}

			string searchfield = "";
			if (Request.Query.ContainsKey("$filter")) {
				searchfield = (string)Request.Query["$filter"];
			}

			_logger.LogDebug("$orderby = " + sortfield + "; $filter = " + searchfield);

			List<LoggingData> logListItemsAll = new List<LoggingData>();

			// Row cap per request. Example: with 2500 matching rows and "id desc", the 1000
			// highest ids are fetched and count returns 1000.
			int maxnumberofitems = 1000;

			if (!string.IsNullOrEmpty(searchfield))
			{
				// The search text is taken as whatever sits between the first and second single
				// quote of the grid's $filter. A filter with no quote searches for the empty text,
				// which matches every row. A term containing a quote is cut short at that quote.
				var searchText = searchfield.Split(new string[] { "'" }, StringSplitOptions.None).ElementAtOrDefault(1) ?? "";
				// The sort text must equal one of these strings exactly, a column name optionally
				// followed by " desc". Any other value, including a sort on several columns, falls
				// to default and leaves the list empty.
				switch (sortfield)
				{
					case "id":
// Every case uses the same OR of Contains over seven text columns, so a row matches when any one
// of them holds the term; the cases differ only in the ordering column.
logListItemsAll = _dBContext.AuditDataLogs
.Where(x => x.ManagerName.Contains(searchText) || x.ManagerUsername.Contains(searchText) || x.Type.Contains(searchText) || x.TargetName.Contains(searchText) || x.TargetUsername.Contains(searchText) || x.GroupName.Contains(searchText) || x.Details.Contains(searchText))
																	.OrderBy(x => x.ID)
																	.Take(maxnumberofitems)
																	.ToList();
						break;
					case "id desc":
logListItemsAll = _dBContext.AuditDataLogs
.Where(x => x.ManagerName.Contains(searchText) || x.ManagerUsername.Contains(searchText) || x.Type.Contains(searchText) || x.TargetName.Contains(searchText) || x.TargetUsername.Contains(searchText) || x.GroupName.Contains(searchText) || x.Details.Contains(searchText))
																	.OrderByDescending(x => x.ID)
																	.Take(maxnumberofitems)
																	.ToList();
						break;
					case "type":
logListItemsAll = _dBContext.AuditDataLogs
.Where(x => x.ManagerName.Contains(searchText) || x.ManagerUsername.Contains(searchText) || x.Type.Contains(searchText) || x.TargetName.Contains(searchText) || x.TargetUsername.Contains(searchText) || x.GroupName.Contains(searchText) || x.Details.Contains(searchText))
																	.OrderBy(x => x.Type)
																	.Take(maxnumberofitems)
																	.ToList();
						break;
					case "type desc":
logListItemsAll = _dBContext.AuditDataLogs
.Where(x => x.ManagerName.Contains(searchText) || x.ManagerUsername.Contains(searchText) || x.Type.Contains(searchText) || x.TargetName.Contains(searchText) || x.TargetUsername.Contains(searchText) || x.GroupName.Contains(searchText) || x.Details.Contains(searchText))
											.OrderByDescending(x => x.Type)
											.Take(maxnumberofitems)
											.ToList();
						break;
					case "managerName":
logListItemsAll = _dBContext.AuditDataLogs
.Where(x => x.ManagerName.Contains(searchText) || x.ManagerUsername.Contains(searchText) || x.Type.Contains(searchText) || x.TargetName.Contains(searchText) || x.TargetUsername.Contains(searchText) || x.GroupName.Contains(searchText) || x.Details.Contains(searchText))
											.OrderBy(x => x.ManagerName)
											.Take(maxnumberofitems)
											.ToList();
						break;
					case "managerName desc":
logListItemsAll = _dBContext.AuditDataLogs
.Where(x => x.ManagerName.Contains(searchText) || x.ManagerUsername.Contains(searchText) || x.Type.Contains(searchText) || x.TargetName.Contains(searchText) || x.TargetUsername.Contains(searchText) || x.GroupName.Contains(searchText) || x.Details.Contains(searchText))
																	.OrderByDescending(x => x.ManagerName)
																	.Take(maxnumberofitems)
																	.ToList();
						break;
					case "managerUsername":
logListItemsAll = _dBContext.AuditDataLogs
.Where(x => x.ManagerName.Contains(searchText) || x.ManagerUsername.Contains(searchText) || x.Type.Contains(searchText) || x.TargetName.Contains(searchText) || x.TargetUsername.Contains(searchText) || x.GroupName.Contains(searchText) || x.Details.Contains(searchText))
																	.OrderBy(x => x.ManagerUsername)
																	.Take(maxnumberofitems)
																	.ToList();
						break;
					case "managerUsername desc":
logListItemsAll = _dBContext.AuditDataLogs
.Where(x => x.ManagerName.Contains(searchText) || x.ManagerUsername.Contains(searchText) || x.Type.Contains(searchText) || x.TargetName.Contains(searchText) || x.TargetUsername.Contains(searchText) || x.GroupName.Contains(searchText) || x.Details.Contains(searchText))
																	.OrderByDescending(x => x.ManagerUsername)
																	.Take(maxnumberofitems)
																	.ToList();
						break;
					// The grid column dateTimeCalc sorts by DateInt, which the audit rows added in
					// this controller fill with DateTime.Now.Ticks, so this order is
					// chronological.
					case "dateTimeCalc":
logListItemsAll = _dBContext.AuditDataLogs
.Where(x => x.ManagerName.Contains(searchText) || x.ManagerUsername.Contains(searchText) || x.Type.Contains(searchText) || x.TargetName.Contains(searchText) || x.TargetUsername.Contains(searchText) || x.GroupName.Contains(searchText) || x.Details.Contains(searchText))
																	.OrderBy(x => x.DateInt)
																	.Take(maxnumberofitems)
																	.ToList();
						break;
					case "dateTimeCalc desc":
logListItemsAll = _dBContext.AuditDataLogs
.Where(x => x.ManagerName.Contains(searchText) || x.ManagerUsername.Contains(searchText) || x.Type.Contains(searchText) || x.TargetName.Contains(searchText) || x.TargetUsername.Contains(searchText) || x.GroupName.Contains(searchText) || x.Details.Contains(searchText))
																	.OrderByDescending(x => x.DateInt)
																	.Take(maxnumberofitems)
																	.ToList();
						break;
					case "targetName":
logListItemsAll = _dBContext.AuditDataLogs
.Where(x => x.ManagerName.Contains(searchText) || x.ManagerUsername.Contains(searchText) || x.Type.Contains(searchText) || x.TargetName.Contains(searchText) || x.TargetUsername.Contains(searchText) || x.GroupName.Contains(searchText) || x.Details.Contains(searchText))
											.OrderBy(x => x.TargetName)
											.Take(maxnumberofitems)
											.ToList();
						break;
					case "targetName desc":
logListItemsAll = _dBContext.AuditDataLogs
.Where(x => x.ManagerName.Contains(searchText) || x.ManagerUsername.Contains(searchText) || x.Type.Contains(searchText) || x.TargetName.Contains(searchText) || x.TargetUsername.Contains(searchText) || x.GroupName.Contains(searchText) || x.Details.Contains(searchText))
											.OrderByDescending(x => x.TargetName)
											.Take(maxnumberofitems)
											.ToList();
						break;
					case "targetUsername":
logListItemsAll = _dBContext.AuditDataLogs
.Where(x => x.ManagerName.Contains(searchText) || x.ManagerUsername.Contains(searchText) || x.Type.Contains(searchText) || x.TargetName.Contains(searchText) || x.TargetUsername.Contains(searchText) || x.GroupName.Contains(searchText) || x.Details.Contains(searchText))
																	.OrderBy(x => x.TargetUsername)
																	.Take(maxnumberofitems)
																	.ToList();
						break;
					case "targetUsername desc":
logListItemsAll = _dBContext.AuditDataLogs
.Where(x => x.ManagerName.Contains(searchText) || x.ManagerUsername.Contains(searchText) || x.Type.Contains(searchText) || x.TargetName.Contains(searchText) || x.TargetUsername.Contains(searchText) || x.GroupName.Contains(searchText) || x.Details.Contains(searchText))
																	.OrderByDescending(x => x.TargetUsername)
																	.Take(maxnumberofitems)
																	.ToList();
						break;
					case "groupName":
logListItemsAll = _dBContext.AuditDataLogs
.Where(x => x.ManagerName.Contains(searchText) || x.ManagerUsername.Contains(searchText) || x.Type.Contains(searchText) || x.TargetName.Contains(searchText) || x.TargetUsername.Contains(searchText) || x.GroupName.Contains(searchText) || x.Details.Contains(searchText))
											.OrderBy(x => x.GroupName)
											.Take(maxnumberofitems)
											.ToList();
						break;
					case "groupName desc":
logListItemsAll = _dBContext.AuditDataLogs
.Where(x => x.ManagerName.Contains(searchText) || x.ManagerUsername.Contains(searchText) || x.Type.Contains(searchText) || x.TargetName.Contains(searchText) || x.TargetUsername.Contains(searchText) || x.GroupName.Contains(searchText) || x.Details.Contains(searchText))
											.OrderByDescending(x => x.GroupName)
											.Take(maxnumberofitems)
											.ToList();
						break;
					case "details":
logListItemsAll = _dBContext.AuditDataLogs
.Where(x => x.ManagerName.Contains(searchText) || x.ManagerUsername.Contains(searchText) || x.Type.Contains(searchText) || x.TargetName.Contains(searchText) || x.TargetUsername.Contains(searchText) || x.GroupName.Contains(searchText) || x.Details.Contains(searchText))
											.OrderBy(x => x.Details)
											.Take(maxnumberofitems)
											.ToList();
						break;
					case "details desc":
logListItemsAll = _dBContext.AuditDataLogs
.Where(x => x.ManagerName.Contains(searchText) || x.ManagerUsername.Contains(searchText) || x.Type.Contains(searchText) || x.TargetName.Contains(searchText) || x.TargetUsername.Contains(searchText) || x.GroupName.Contains(searchText) || x.Details.Contains(searchText))
											.OrderByDescending(x => x.Details)
											.Take(maxnumberofitems)
											.ToList();
						break;
					default:
						break;
				}
			} else {
				// Without a search term the same sort cases run over the whole table, still capped
				// at 1000 rows.
				switch (sortfield)
				{
					case "id":
						logListItemsAll = _dBContext.AuditDataLogs
										.OrderBy(x => x.ID)
										.Take(maxnumberofitems)
										.ToList();
						break;
					case "id desc":
						logListItemsAll = _dBContext.AuditDataLogs
										.OrderByDescending(x => x.ID)
										.Take(maxnumberofitems)
										.ToList();
						break;
					case "type":
						logListItemsAll = _dBContext.AuditDataLogs
										.OrderBy(x => x.Type)
										.Take(maxnumberofitems)
										.ToList();
						break;
					case "type desc":
						logListItemsAll = _dBContext.AuditDataLogs
										.OrderByDescending(x => x.Type)
										.Take(maxnumberofitems)
										.ToList();
						break;
					case "managerName":
						logListItemsAll = _dBContext.AuditDataLogs
										.OrderBy(x => x.ManagerName)
										.Take(maxnumberofitems)
										.ToList();
						break;
					case "managerName desc":
						logListItemsAll = _dBContext.AuditDataLogs
										.OrderByDescending(x => x.ManagerName)
										.Take(maxnumberofitems)
										.ToList();
						break;
					case "managerUsername":
						logListItemsAll = _dBContext.AuditDataLogs
										.OrderBy(x => x.ManagerUsername)
										.Take(maxnumberofitems)
										.ToList();
						break;
					case "managerUsername desc":
						logListItemsAll = _dBContext.AuditDataLogs
										.OrderByDescending(x => x.ManagerUsername)
										.Take(maxnumberofitems)
										.ToList();
						break;
					case "dateTimeCalc":
						logListItemsAll = _dBContext.AuditDataLogs
										.OrderBy(x => x.DateInt)
										.Take(maxnumberofitems)
										.ToList();
						break;
					case "dateTimeCalc desc":
						logListItemsAll = _dBContext.AuditDataLogs
										.OrderByDescending(x => x.DateInt)
										.Take(maxnumberofitems)
										.ToList();
						break;
					case "targetName":
						logListItemsAll = _dBContext.AuditDataLogs
										.OrderBy(x => x.TargetName)
										.Take(maxnumberofitems)
										.ToList();
						break;
					case "targetName desc":
						logListItemsAll = _dBContext.AuditDataLogs
										.OrderByDescending(x => x.TargetName)
										.Take(maxnumberofitems)
										.ToList();
						break;
					case "targetUsername":
						logListItemsAll = _dBContext.AuditDataLogs
										.OrderBy(x => x.TargetUsername)
										.Take(maxnumberofitems)
										.ToList();
						break;
					case "targetUsername desc":
						logListItemsAll = _dBContext.AuditDataLogs
										.OrderByDescending(x => x.TargetUsername)
										.Take(maxnumberofitems)
										.ToList();
						break;
					case "groupName":
						logListItemsAll = _dBContext.AuditDataLogs
										.OrderBy(x => x.GroupName)
										.Take(maxnumberofitems)
										.ToList();
						break;
					case "groupName desc":
						logListItemsAll = _dBContext.AuditDataLogs
										.OrderByDescending(x => x.GroupName)
										.Take(maxnumberofitems)
										.ToList();
						break;
					case "details":
						logListItemsAll = _dBContext.AuditDataLogs
										.OrderBy(x => x.Details)
										.Take(maxnumberofitems)
										.ToList();
						break;
					case "details desc":
						logListItemsAll = _dBContext.AuditDataLogs
										.OrderByDescending(x => x.Details)
										.Take(maxnumberofitems)
										.ToList();
						break;
					default:
						break;
				}
			}
			int skip = 0;
			// A missing or non-numeric $skip parses to 0, so paging starts at the first fetched
			// row.
			int.TryParse(HttpContext.Request.Query["$skip"].ToString(), out skip);

			int pagesize = 0;
			// A missing or non-numeric $top leaves pagesize at 0, and Take(0) yields an empty page
			// while count still reports the fetched total. Example: $skip=20 and $top=10 return
			// rows 21 to 30 of the fetched list.
			int.TryParse(HttpContext.Request.Query["$top"].ToString(), out pagesize);

			// count is the size of the whole fetched list, not of the page, because the grid uses
			// it to size its pager.
			return Ok(new
			{
				result = logListItemsAll.Skip(skip).Take(pagesize).ToList(),
				count = logListItemsAll.Count
			});
		}

        /// <summary>
        /// Same grid contract as GetLoggingData, applied to the self-service audit table. Here one
        /// IQueryable is composed from the optional filter, a single ordering and the 1000-row cap,
        /// so the database applies all three. An unknown $orderby falls back to newest id first
        /// instead of returning nothing.
        /// </summary>
        [HttpGet]
        public IActionResult GetSelfServiceLoggingData() {
            _logger.LogDebug("GetSelfServiceLoggingData");

            string sortfield = "id desc";
            if (Request.Query.ContainsKey("$orderby")) {
                sortfield = (string)Request.Query["$orderby"];
            }

            string searchfield = "";
            if (Request.Query.ContainsKey("$filter")) {
                searchfield = (string)Request.Query["$filter"];
            }

            _logger.LogDebug("$orderby = " + sortfield + "; $filter = " + searchfield);

            List<SelfServiceAuditLog> logListItemsAll = new List<SelfServiceAuditLog>();

            int maxnumberofitems = 1000;

            // Kept as IQueryable so the Where and OrderBy below run as one database query when
            // ToList executes.
            var query = _dBContext.SelfServiceAuditLogs.AsQueryable();

            if (!string.IsNullOrEmpty(searchfield)) {
                // Same quote-split extraction as the audit log search: a $filter without a quoted
                // value searches for the empty text.
                var searchText = searchfield.Split(new string[] { "'" }, StringSplitOptions.None).ElementAtOrDefault(1) ?? "";
                // Each column is null-checked on its own, so a row with a missing value can still
                // match through another column.
                query = query.Where(x =>
                    (x.Username != null && x.Username.Contains(searchText)) ||
                    (x.DisplayName != null && x.DisplayName.Contains(searchText)) ||
                    (x.ActionType != null && x.ActionType.Contains(searchText)) ||
                    (x.Details != null && x.Details.Contains(searchText)) ||
                    (x.IPAddress != null && x.IPAddress.Contains(searchText))
                );
            }

            switch (sortfield) {
                case "id":
                    query = query.OrderBy(x => x.ID);
                    break;
                case "id desc":
                    query = query.OrderByDescending(x => x.ID);
                    break;
                case "username":
                    query = query.OrderBy(x => x.Username);
                    break;
                case "username desc":
                    query = query.OrderByDescending(x => x.Username);
                    break;
                case "displayName":
                    query = query.OrderBy(x => x.DisplayName);
                    break;
                case "displayName desc":
                    query = query.OrderByDescending(x => x.DisplayName);
                    break;
                case "actionType":
                    query = query.OrderBy(x => x.ActionType);
                    break;
                case "actionType desc":
                    query = query.OrderByDescending(x => x.ActionType);
                    break;
                case "ipAddress":
                    query = query.OrderBy(x => x.IPAddress);
                    break;
                case "ipAddress desc":
                    query = query.OrderByDescending(x => x.IPAddress);
                    break;
                case "dateTimeCalc":
                    query = query.OrderBy(x => x.DateInt);
                    break;
                case "dateTimeCalc desc":
                    query = query.OrderByDescending(x => x.DateInt);
                    break;
                case "details":
                    query = query.OrderBy(x => x.Details);
                    break;
                case "details desc":
                    query = query.OrderByDescending(x => x.Details);
                    break;
                default:
                    query = query.OrderByDescending(x => x.ID);
                    break;
            }

            // The cap comes after the ordering, so it keeps the first 1000 rows in the chosen
            // order.
            logListItemsAll = query.Take(maxnumberofitems).ToList();

            int skip = 0;
            int.TryParse(HttpContext.Request.Query["$skip"].ToString(), out skip);

            int pagesize = 0;
            // As in the audit log grid, a missing $top gives an empty page with the full count.
            int.TryParse(HttpContext.Request.Query["$top"].ToString(), out pagesize);

            return Ok(new {
                result = logListItemsAll.Skip(skip).Take(pagesize).ToList(),
                count = logListItemsAll.Count
            });
        }

        /// <summary>
        /// The usual license checks, except that missing license data redirects with newLicense =
        /// true as a route value for the Register action.
        /// </summary>
        public IActionResult Fields() {
			// Check license
			if (LicenseInfo.NoLicenseData) {
				return RedirectToAction("Register", "License", new { newLicense = true });
			}
			if (LicenseInfo.TrialExpired) {
				return RedirectToAction("Register", "License");
			}
			if (LicenseInfo.IsLicenseValid && !LicenseInfo.IsLicenseActive) {
				return RedirectToAction("Register", "License");
			}

			SetTrialInfo();

			// Field rows are split by their FieldType text. A row with any other FieldType appears
			// in neither list.
			var groupFields = _dBContext.Fields.Where(x => x.FieldType == "Group").ToList();
			var memberFields = _dBContext.Fields.Where(x => x.FieldType == "Member").ToList();

			var viewModel = new FieldsViewModel
			{
				GroupFields = groupFields,
				MemberFields = memberFields
			};

			return View(viewModel);
		}

		/// <summary>
		/// Returns the Group field rows as a plain array, without the result/count wrapper used by
		/// the overload below.
		/// </summary>
		[HttpGet]
		public IActionResult GetGroupFields() {
			var result = _dBContext.Fields.Where(x => x.FieldType == "Group").ToList();
			return Ok(result);
		}

		[HttpGet]
		public IActionResult GetMemberFields() {
			var result = _dBContext.Fields.Where(x => x.FieldType == "Member").ToList();
			return Ok(result);
		}

		/// <summary>
		/// Sets one boolean flag on a field row. updateDto.Field names the flag (IsAvailable,
		/// IsVisible or IsEditable, in any letter case) and updateDto.Value is its new value. An
		/// unknown id returns 404 and an unknown flag name returns 400; neither saves anything.
		/// </summary>
		[HttpPost]
		[ValidateAntiForgeryToken]
		public async Task<IActionResult> UpdateField([FromBody] FieldUpdateDto updateDto) {
			try
			{
				Models.FieldInfo field = await _dBContext.Fields.FindAsync(updateDto.Id);
				if (field == null)
					return NotFound();

				// Identity and computed attributes may not be editable. Names are matched
				// case-sensitively, and the check runs for any Value. Example: field "created"
				// with Field "IsEditable" returns 400 even when Value is false.
				if (updateDto.Field.Equals("IsEditable", StringComparison.OrdinalIgnoreCase))
				{
					var cannotBeEditableFields = new[] { "name", "distinguishedName", "manager", "type", "domainName", "groupType", "groupScope", "directMemberCount", "created", "modified", "managedBy" };
					if (cannotBeEditableFields.Contains(field.Name))
					{
						return BadRequest("This field cannot be made editable");
					}
				}

				// Lower-casing lets "IsVisible", "isvisible" and "ISVISIBLE" reach the same case.
				switch (updateDto.Field.ToLower()) {
					case "isavailable":
						field.IsAvailable = updateDto.Value;
						break;
					case "isvisible":
						field.IsVisible = updateDto.Value;
						break;
					case "iseditable":
						field.IsEditable = updateDto.Value;
						break;
					default:
						return BadRequest("Invalid field name");
				}

				await _dBContext.SaveChangesAsync();
				return Ok(new { success = true });
			}
			catch (Exception ex) {
				_logger.LogError(ex, "Failed to update field");
				return StatusCode(500, "Failed to update field");
			}
		}

		/// <summary>
		/// Resets every field of dto.FieldType to the flags set in SetDefaultValues and stores them
		/// with one SaveChanges. A FieldType with no rows saves nothing and still reports success.
		/// </summary>
		[HttpPost]
		[ValidateAntiForgeryToken]
		public async Task<IActionResult> ResetToDefaults([FromBody] ResetFieldsDto dto) {
			try
			{
				// Rows are loaded as tracked entities, so the flag changes made by
				// SetDefaultValues are picked up by the save below.
				var fields = await _dBContext.Fields
					.Where(x => x.FieldType == dto.FieldType)
					.ToListAsync();

				foreach (var field in fields) {
					SetDefaultValues(field);
				}

				await _dBContext.SaveChangesAsync();
				return Ok(new { success = true });
			}
			catch (Exception ex) {
				_logger.LogError(ex, "Failed to reset fields to defaults");
				return StatusCode(500, "Failed to reset fields");
			}
		}

		/// <summary>
		/// Default flags per field name within each FieldType. A name not listed in its switch
		/// keeps its current flags, and a FieldType other than Group or Member is left unchanged.
		/// Every name that UpdateField refuses to make editable defaults to IsEditable false here,
		/// so a reset never conflicts with that rule.
		/// </summary>
		private void SetDefaultValues(Models.FieldInfo field) {
			if (field.FieldType == "Group")
			{
				switch (field.Name)
				{
					case "name":
						field.IsAvailable = true;
						field.IsVisible = true;
						field.IsEditable = false;
						break;
					case "displayName":
						field.IsAvailable = true;
						field.IsVisible = false;
						field.IsEditable = false;
						break;
					case "description":
						field.IsAvailable = true;
						field.IsVisible = true;
						field.IsEditable = true;
						break;
					case "distinguishedName":
						field.IsAvailable = false;
						field.IsVisible = false;
						field.IsEditable = false;
						break;
					case "email":
						field.IsAvailable = true;
						field.IsVisible = true;
						field.IsEditable = false;
						break;
					case "groupType":
					case "groupScope":
						field.IsAvailable = true;
						field.IsVisible = false;
						field.IsEditable = false;
						break;
					case "directMemberCount":
						field.IsAvailable = true;
						field.IsVisible = true;
						field.IsEditable = false;
						break;
					case "created":
					case "modified":
						field.IsAvailable = true;
						field.IsVisible = false;
						field.IsEditable = false;
						break;
					case "managedBy":
						field.IsAvailable = false;
						field.IsVisible = false;
						field.IsEditable = false;
						break;
					case "info":
						field.IsAvailable = true;
						field.IsVisible = true;
						field.IsEditable = false;
						break;
				}
			}
			else if (field.FieldType == "Member")
			{
				switch (field.Name)
				{
					case "name":
						field.IsAvailable = true;
						field.IsVisible = false;
						field.IsEditable = false;
						break;
					case "username":
						field.IsAvailable = true;
						field.IsVisible = true;
						field.IsEditable = false;
						break;
					// Stacked case labels share one body: lastName and firstName both become
					// available, visible and editable.
					case "lastName":
					case "firstName":
						field.IsAvailable = true;
						field.IsVisible = true;
						field.IsEditable = true;
						break;
					case "displayName":
						field.IsAvailable = true;
						field.IsVisible = false;
						field.IsEditable = false;
						break;
					case "distinguishedName":
						field.IsAvailable = false;
						field.IsVisible = false;
						field.IsEditable = false;
						break;
					case "description":
						field.IsAvailable = true;
						field.IsVisible = false;
						field.IsEditable = true;
						break;
					case "domainName":
						field.IsAvailable = true;
						field.IsVisible = false;
						field.IsEditable = false;
						break;
					case "office":
						field.IsAvailable = true;
						field.IsVisible = false;
						field.IsEditable = true;
						break;
					case "jobTitle":
						field.IsAvailable = true;
						field.IsVisible = true;
						field.IsEditable = true;
						break;
					case "department":
					case "company":
						field.IsAvailable = true;
						field.IsVisible = false;
						field.IsEditable = true;
						break;
					case "division":
						field.IsAvailable = true;
						field.IsVisible = false;
						field.IsEditable = false;
						break;
					case "manager":
						field.IsAvailable = true;
						field.IsVisible = false;
						field.IsEditable = false;
						break;
					case "employeeID":
					case "employeeNumber":
						field.IsAvailable = true;
						field.IsVisible = false;
						field.IsEditable = true;
						break;
					case "telephoneNumber":
						field.IsAvailable = true;
						field.IsVisible = false;
						field.IsEditable = true;
						break;
					case "type":
					case "accountStatusText":
					case "email":
						field.IsAvailable = true;
						field.IsVisible = false;
						field.IsEditable = false;
						break;
				}
			}
		}
				
		/// <summary>
		/// Wraps all Group field rows in the result/count shape the grid reads; count is the full
		/// list size, since no paging is applied.
		/// </summary>
		public IActionResult GetGroupFields([FromBody] DataManagerRequest dm) {
			var result = _dBContext.Fields.Where(x => x.FieldType == "Group").ToList();
			return Json(new { result = result, count = result.Count });
		}

		/// <summary>
		/// Same shape for the Member field rows.
		/// </summary>
		public IActionResult GetMemberFields([FromBody] DataManagerRequest dm) {
			var result = _dBContext.Fields.Where(x => x.FieldType == "Member").ToList();
			return Json(new { result = result, count = result.Count });
		}

		public IActionResult License() {
			// Reloads the license instead of using the constructor snapshot, so this page and its
			// redirect checks reflect the current license.
			LicenseInfo = _licenseHelper.GetLicenseInfo();
			if (LicenseInfo.NoLicenseData)
				return RedirectToAction("Register", "License");
			if (LicenseInfo.TrialExpired)
				return RedirectToAction("Register", "License");
			if (LicenseInfo.IsLicenseValid && !LicenseInfo.IsLicenseActive)
				return RedirectToAction("Register", "License");

			SetTrialInfo();
			return View(LicenseInfo);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult SaveChanges(CommonSettings commonSettings) {
            if (!ModelState.IsValid) {
                SetTrialInfo();
    
                return View("Settings", commonSettings);
            }

            if (_settingsHelper.SaveCommonSettings(commonSettings)) {
                TempData["Message"] = "Saved!";
                return RedirectToAction("Settings");
            } else {
                return RedirectToAction("Settings");
            }
        }

		[HttpPost]
		[ValidateAntiForgeryToken]
		public async Task<IActionResult> SaveNotificationChanges(NotificationSettings notificationSettings) {
			if (!ModelState.IsValid) {
				SetTrialInfo();

				return View("Notifications", notificationSettings);
			}

			if (_settingsHelper.SaveNotificationSettings(notificationSettings)) {
				await _schedulerService.ConfigureQuartzJobs(_settingsHelper.NotificationSettings, false);
				TempData["Message"] = "Saved!";
			}

			return RedirectToAction("Notifications");
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		public async Task<IActionResult> SaveGroupDiscoveryChanges(GroupDiscoverySettings groupDiscoverySettings) {
			if (!ModelState.IsValid) {
				SetTrialInfo();

				return View("GroupDiscovery", groupDiscoverySettings);
			}

			if (_settingsHelper.SaveGroupDiscoverySettings(groupDiscoverySettings)) {
				TempData["Message"] = "Saved!";
			}

			return RedirectToAction("GroupDiscovery");
		}

		/// <summary>
		/// With no bound parameters ModelState is normally valid, so the helper resets the branding
		/// values in the current CommonSettings before returning to Settings.
		/// </summary>
		public IActionResult ResetBranding() {
			if (ModelState.IsValid) {
				var settings = _settingsHelper.CommonSettings;

				_settingsHelper.ResetBrandingSettings(settings);
			}
			return RedirectToAction("Settings");
		}

		/// <summary>
		/// Fills the layout's ViewData with branding texts and the license banner. Each page action
		/// calls it after its license checks, and each failed-validation path calls it before
		/// returning a view. BGColor is set only when a color text exists. A trial shows its end
		/// date and returns early, so the soon-to-expire notice is only considered for non-trial
		/// licenses.
		/// </summary>
		private void SetTrialInfo() {
            ViewData["AppTitle"] = _uiTextService.GetText("branding.app_title");
            ViewData["Tagline"] = _uiTextService.GetText("branding.tagline");
            var bgColor = _uiTextService.GetText("branding.bg_color");
            if (!string.IsNullOrEmpty(bgColor)) {
                ViewData["BGColor"] = $"background-color: {bgColor} !important;";
            }
            ViewData["Footer"] = _uiTextService.GetText("branding.footer");
            ViewData["Logo"] = _uiTextService.GetText("branding.logo_small");

            // Set to empty first so the layout always finds a value, even when neither banner
            // applies.
            ViewData["TrialInfo"] = string.Empty;
            if (LicenseInfo.IsTrial) {
				ViewData["TrialInfo"] = $"{_uiTextService.GetText("msg.trial_expires")} {LicenseInfo.TrialEndDate.ToShortDateString()}";
				return;
			}

			if (LicenseInfo.LicenseSoonToExpire) {
                // The expiry date is passed as an argument to the text lookup, which places it in
                // the translated message.
                ViewData["LicenseSoonToExpire"] = _uiTextService.GetText("msg.license_soon_to_expire", LicenseInfo.LicenseEndDate.Date.ToShortDateString());
            }
		}

		public async Task<IActionResult> Notifications() {
			if (LicenseInfo.NoLicenseData)
				return RedirectToAction("Register", "License");
			if (LicenseInfo.TrialExpired)
				return RedirectToAction("Register", "License");
			if (LicenseInfo.IsLicenseValid && !LicenseInfo.IsLicenseActive)
				return RedirectToAction("Register", "License");

			SetTrialInfo();
			ViewBag.Message = TempData["Message"];

			// The scheduler returns nullable last and next run times. Null values become the
			// placeholder texts, and other values use the general short "g" format of the current
			// culture.
			var (lastQuartzExecution, nextQuartzExecution) = await _schedulerService.GetJobExecutionTimes();

			ViewBag.LastExecutionTime = lastQuartzExecution?.ToString("g") ?? "Never executed";
			ViewBag.NextExecutionTime = nextQuartzExecution?.ToString("g") ?? "No next execution scheduled";
			
			return View(_settingsHelper.NotificationSettings);
		}

		public async Task<IActionResult> Customization() {
			// Check license
			if (LicenseInfo.NoLicenseData)
				return RedirectToAction("Register", "License");
			if (LicenseInfo.TrialExpired)
				return RedirectToAction("Register", "License");
			if (LicenseInfo.IsLicenseValid && !LicenseInfo.IsLicenseActive)
				return RedirectToAction("Register", "License");

			SetTrialInfo();
			ViewBag.Message = TempData["Message"];

			// One query per category, each sorted by default text. Rows in any other category are
			// not shown on this page.
			var viewModel = new CustomizationViewModel
			{
				ButtonTranslations = await _dBContext.UITranslations
					.Where(t => t.Category == "Buttons")
					.OrderBy(t => t.DefaultText)
					.ToListAsync(),
				MessageTranslations = await _dBContext.UITranslations
					.Where(t => t.Category == "Messages")
					.OrderBy(t => t.DefaultText)
					.ToListAsync(),
				LabelTranslations = await _dBContext.UITranslations
					.Where(t => t.Category == "Labels")
					.OrderBy(t => t.DefaultText)
					.ToListAsync(),
                LoginTranslations = await _dBContext.UITranslations
                    .Where(t => t.Category == "Login")
                    .OrderBy(t => t.DefaultText)
                    .ToListAsync(),
                FieldTranslations = await _dBContext.UITranslations
                    .Where(t => t.Category == "Fields")
                    .OrderBy(t => t.DefaultText)
                    .ToListAsync(),
                BrandingTranslations = await _dBContext.UITranslations
                    .Where(t => t.Category == "Branding")
                    .OrderBy(t => t.DefaultText)
                    .ToListAsync(),
                EmailTranslations = await _dBContext.UITranslations
                    .Where(t => t.Category == "Email")
                    .OrderBy(t => t.DefaultText)
                    .ToListAsync()
            };

			return View(viewModel);
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		public async Task<IActionResult> SaveTranslations(Dictionary<int, TranslationUpdateModel> translations) {
			if (ModelState.IsValid)
			{
				try
				{
					foreach (var translation in translations)
					{
						var item = await _dBContext.UITranslations.FindAsync(translation.Key);
						if (item != null)
						{
							item.CustomText = translation.Value.CustomText;
						}
					}

					await _dBContext.SaveChangesAsync();
					// Without this, GetText could keep serving the old texts from its cache.
					_uiTextService.ClearCache();
					TempData["Message"] = "Saved!";
				}
				catch (Exception ex)
				{
					_logger.LogError(ex, "Failed to save translations");
					TempData["Message"] = "Failed to save translations: " + ex.Message;
				}
			}

			return RedirectToAction("Customization");
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		public async Task<IActionResult> ResetTranslations() {
			try
			{
				var allTranslations = await _dBContext.UITranslations.ToListAsync();
				foreach (var translation in allTranslations)
				{
					translation.CustomText = null; // Reset to default
				}

				await _dBContext.SaveChangesAsync();
				_uiTextService.ClearCache();

				TempData["Message"] = "All translations have been reset to defaults.";
				return Ok(new { success = true });
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Failed to reset translations");
				return StatusCode(500, "Failed to reset translations");
			}
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		public async Task<IActionResult> InitializeGerman() {
			try
			{
				var allTranslations = await _dBContext.UITranslations.ToListAsync();
				foreach (var translation in allTranslations)
				{
					if (GermanTranslations.Translations.TryGetValue(translation.Key, out var germanText))
					{
						translation.CustomText = germanText;
					}
				}

				await _dBContext.SaveChangesAsync();
				_uiTextService.ClearCache();

				return Ok(new { success = true });
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Failed to initialize German translations");
				return StatusCode(500, "Failed to initialize German translations");
			}
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		public async Task<IActionResult> InitializeFrench() {
			try
			{
				var allTranslations = await _dBContext.UITranslations.ToListAsync();
				foreach (var translation in allTranslations)
				{
					if (FrenchTranslations.Translations.TryGetValue(translation.Key, out var frenchText))
					{
						translation.CustomText = frenchText;
					}
				}

				await _dBContext.SaveChangesAsync();
				_uiTextService.ClearCache();

				return Ok(new { success = true });
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Failed to initialize French translations");
				return StatusCode(500, "Failed to initialize French translations");
			}
		}

		[HttpPost]
		public async Task<IActionResult> RunScheduledTaskNow() {
			try
			{
				await _schedulerService.RunJobNow();
				return Ok("Task successfully started.");
			}
			catch (Exception ex)
			{
				return BadRequest("Failed to run the task: " + ex.Message);
			}
		}
        public IActionResult GroupDiscovery()
        {
            if (LicenseInfo.NoLicenseData)
                return RedirectToAction("Register", "License");
            if (LicenseInfo.TrialExpired)
                return RedirectToAction("Register", "License");
            if (LicenseInfo.IsLicenseValid && !LicenseInfo.IsLicenseActive)
                return RedirectToAction("Register", "License");

            SetTrialInfo();
            ViewBag.Message = TempData["Message"];
            return View(_settingsHelper.GroupDiscoverySettings);
        }

		/// <summary>
		/// Four separate count queries. TotalRequests counts every status, including Deleted and
		/// Cancelled, so it can exceed the sum of the three statuses shown beside it.
		/// </summary>
		public async Task<IActionResult> AccessRequests() {
			if (LicenseInfo.NoLicenseData)
				return RedirectToAction("Register", "License");
			if (LicenseInfo.TrialExpired)
				return RedirectToAction("Register", "License");
			if (LicenseInfo.IsLicenseValid && !LicenseInfo.IsLicenseActive)
				return RedirectToAction("Register", "License");

			SetTrialInfo();

			var viewModel = new AccessRequestsViewModel
			{
				TotalRequests = await _dBContext.GroupAccessRequests.CountAsync(),
				PendingRequests = await _dBContext.GroupAccessRequests.CountAsync(r => r.Status == "Pending"),
				ApprovedRequests = await _dBContext.GroupAccessRequests.CountAsync(r => r.Status == "Approved"),
				DeniedRequests = await _dBContext.GroupAccessRequests.CountAsync(r => r.Status == "Denied")
			};

			return View(viewModel);
		}

		[HttpGet]
		[Route("api/Admin/GetAccessRequests")]
		public async Task<IActionResult> GetAccessRequests([FromQuery] DataManagerRequest dm) {
			try
			{
				// Base query - only show requests that aren't deleted
				var query = _dBContext.GroupAccessRequests
					.Where(r => r.Status != "Deleted");

				var count = await query.CountAsync();

				// Apply filter if present
				if (Request.Query.ContainsKey("$filter"))
				{
					var filter = Request.Query["$filter"].ToString();
					_logger.LogDebug($"Received filter: {filter}");

					if (filter.Contains("Status", StringComparison.OrdinalIgnoreCase))
					{
						// Example: "tolower(Status) eq 'pending'" captures pending; both sides are
						// lower-cased, so a stored "Pending" matches.
						var statusMatch = Regex.Match(filter, @"tolower\(Status\)\s+eq\s+'([^']+)'", RegexOptions.IgnoreCase);
						if (statusMatch.Success)
						{
							var status = statusMatch.Groups[1].Value;
							query = query.Where(r => r.Status.ToLower() == status.ToLower());
							_logger.LogDebug($"Applied status filter: {status}");
						}
					}

					if (filter.Contains("contains("))
					{
						// Only the quoted term is used. The column name in the first group is
						// ignored, and the term is searched in requester display name, username,
						// group name and status. Example: "contains(TargetGroupName,'SAL')" gives
						// sal, which matches a group named Sales.
						var searchMatch = Regex.Match(filter, @"contains\(([^,]+),\s*'([^']+)'\)");
						if (searchMatch.Success)
						{
							var searchTerm = searchMatch.Groups[2].Value.ToLower();
							query = query.Where(r =>
								(r.RequesterDisplayName != null && r.RequesterDisplayName.ToLower().Contains(searchTerm)) ||
								(r.RequesterUsername != null && r.RequesterUsername.ToLower().Contains(searchTerm)) ||
								(r.TargetGroupName != null && r.TargetGroupName.ToLower().Contains(searchTerm)) ||
								(r.Status != null && r.Status.ToLower().Contains(searchTerm)));
							_logger.LogDebug($"Applied search filter: {searchTerm}");
						}
					}

					count = await query.CountAsync();
				}

				// Apply sorting
				if (Request.Query.ContainsKey("$orderby"))
				{
					var sortField = Request.Query["$orderby"].ToString();
					if (!string.IsNullOrEmpty(sortField))
					{
						// System.Linq.Dynamic.Core parses the raw $orderby text, such as
						// "RequestDate desc", into an ordering. Text it cannot parse throws and
						// ends in the 500 response below, and an empty $orderby leaves the query
						// unordered.
						query = query.OrderBy(sortField);
					}
				}
				else
				{
					// Default sorting by request date
					query = query.OrderByDescending(r => r.RequestDate);
				}

				// Apply paging
				int skip = 0;
				int take = 0;

				int.TryParse(Request.Query["$skip"].ToString(), out skip);
				int.TryParse(Request.Query["$top"].ToString(), out take);

				// A missing or zero $top falls back to 20 rows. Example: $skip=40 with no $top
				// returns rows 41 to 60.
				var result = await query.Skip(skip).Take(take > 0 ? take : 20).ToListAsync();

				return Ok(new
				{
					result = result,
					count = count
				});
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error retrieving access requests");
				return StatusCode(500, "An error occurred while retrieving access requests");
			}
		}
		[HttpGet]
		[Route("api/Admin/GetAccessRequestDetails/{id}")]
		public async Task<IActionResult> GetAccessRequestDetails(int id) {
			try
			{
				var request = await _dBContext.GroupAccessRequests.FindAsync(id);
				if (request == null)
				{
					return NotFound();
				}

				return Ok(request);
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error retrieving access request details");
				return StatusCode(500, "An error occurred while retrieving access request details");
			}
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		public async Task<IActionResult> ProcessAccessRequest([FromBody] AccessRequestActionDto dto) {
			try
			{
				var request = await _dBContext.GroupAccessRequests.FindAsync(dto.Id);
				if (request == null)
				{
					return NotFound();
				}

				// Update request status
				request.Status = dto.Status;
				// Response fields are set before the directory change. A failed group add below
				// returns an error before anything is saved, so the request keeps its status.
				request.ResponseDate = DateTime.Now;
				request.ResponseMessage = dto.ResponseMessage;

				// If approved, add user to group
				if (dto.Status == "Approved")
				{
					try
					{
						// The directory change runs under the signed-in admin's own account.
						// Without login data no bind is possible, so the approval is refused
						// before anything is saved.
						var loginData = LoginDataManager.GetCurrentLoginData(User, _dataProtectionProvider, _logger);
						if (loginData == null)
						{
							return BadRequest("Could not get current user login data");
						}

						// Binding as the admin means the add succeeds only within that admin's own
						// rights in the directory.
						using (var context = new PrincipalContext(ContextType.Domain, loginData.DomainName, loginData.UserName, loginData.Password))
						{
							// If either the group or the user is not found, nothing is added and
							// the approval is refused.
							var group = GroupPrincipal.FindByIdentity(context, IdentityType.DistinguishedName, request.TargetGroupDN);
							if (group != null)
							{
								// The group is found by the distinguished name stored on the
								// request, the user by sAMAccountName.
								var user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, request.RequesterUsername);
								if (user != null)
								{
									group.Members.Add(user);
									// Save commits the membership to the directory at once. The
									// audit entry below is only staged in the context and is
									// written with the request at the end.
									group.Save();

									if (_settingsHelper.CommonSettings.IsLoggingEnabled)
									{
										_dBContext.AuditDataLogs.Add(new LoggingData
										{
											ManagerName = User.Identity.Name,
											ManagerUsername = loginData.UserName,
											Type = LoggingData.AUDIT_TYPE_ADD,
											TargetName = user.Name,
											TargetUsername = user.SamAccountName,
											GroupName = group.Name,
											Details = "Added through access request approval",
											DateInt = DateTime.Now.Ticks
										});
									}
								}
								else return NotFound();
							}
							else return NotFound();
						}
					}
					catch (Exception ex)
					{
                        _logger.LogError(ex, "Error adding user to group on request approval");
                        // A user who is already a member needs no add, so the approval stands.
                        if (ex is not PrincipalExistsException)
                            return StatusCode(500, "An error occurred while processing the access request");
                    }
				}

				// After a PrincipalExistsException this save still stores Approved, but with no
				// audit entry, because the exception is thrown before the entry is added.
				await _dBContext.SaveChangesAsync();

				return Ok();
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error processing access request");
				return StatusCode(500, "An error occurred while processing the access request");
			}
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		public async Task<IActionResult> CancelAccessRequest([FromBody] AccessRequestActionDto dto) {
			try
			{
				var request = await _dBContext.GroupAccessRequests.FindAsync(dto.Id);
				if (request == null)
				{
					return NotFound();
				}

				// Update request status to cancelled
				request.Status = "Cancelled";
				request.ResponseDate = DateTime.Now;
				request.ResponseMessage = string.IsNullOrEmpty(dto.ResponseMessage) ?
					"Request cancelled by administrator." : dto.ResponseMessage;

				if (_settingsHelper.CommonSettings.IsLoggingEnabled)
				{
					// With logging on, both manager fields hold the signed-in name, and the entry
					// is saved in the same SaveChanges as the status change.
					_dBContext.AuditDataLogs.Add(new LoggingData
					{
						ManagerName = User.Identity.Name,
						ManagerUsername = User.Identity.Name,
						Type = "Cancel Access Request",
						TargetName = request.RequesterDisplayName,
						TargetUsername = request.RequesterUsername,
						GroupName = request.TargetGroupName,
						Details = "Request cancelled by administrator",
						DateInt = DateTime.Now.Ticks
					});
				}

				await _dBContext.SaveChangesAsync();

				return Ok();
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error cancelling access request");
				return StatusCode(500, "An error occurred while cancelling the access request");
			}
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		public async Task<IActionResult> DeleteAccessRequest([FromBody] AccessRequestActionDto dto) {
			try
			{
				var request = await _dBContext.GroupAccessRequests.FindAsync(dto.Id);
				if (request == null)
				{
					return NotFound();
				}

				// Instead of actual deletion, mark as deleted
				request.Status = "Deleted";
				request.ResponseDate = DateTime.Now;
				request.ResponseMessage = string.IsNullOrEmpty(dto.ResponseMessage) ?
					"Request deleted by administrator." : dto.ResponseMessage;

				if (_settingsHelper.CommonSettings.IsLoggingEnabled)
				{
					_dBContext.AuditDataLogs.Add(new LoggingData
					{
						ManagerName = User.Identity.Name,
						ManagerUsername = User.Identity.Name,
						Type = "Delete Access Request",
						TargetName = request.RequesterDisplayName,
						TargetUsername = request.RequesterUsername,
						GroupName = request.TargetGroupName,
						Details = "Request deleted by administrator",
						DateInt = DateTime.Now.Ticks
					});
				}

				await _dBContext.SaveChangesAsync();

				return Ok(new { success = true, message = "Request successfully deleted" });
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error deleting access request");
				return StatusCode(500, "An error occurred while deleting the access request");
			}
		}

		public IActionResult SelfServiceSettings()
		{
			// Check license
			if (LicenseInfo.NoLicenseData)
				return RedirectToAction("Register", "License");
			if (LicenseInfo.TrialExpired)
				return RedirectToAction("Register", "License");
			if (LicenseInfo.IsLicenseValid && !LicenseInfo.IsLicenseActive)
				return RedirectToAction("Register", "License");
			// Beyond the usual license checks, a license without the self-service portal returns
			// to Settings rather than to registration.
			if (!LicenseInfo.HasSelfServicePortal)
				return RedirectToAction("Settings");

			SetTrialInfo();
			ViewBag.Message = TempData["Message"];

			return View(_settingsHelper.SelfServiceSettings);
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		public IActionResult SaveSelfServiceChanges(SelfServiceSettings selfServiceSettings)
		{
			if (!ModelState.IsValid)
			{
				SetTrialInfo();
				return View("SelfServiceSettings", selfServiceSettings);
			}

			if (_settingsHelper.SaveSelfServiceSettings(selfServiceSettings))
			{
				TempData["Message"] = "Saved!";
			}

			return RedirectToAction("SelfServiceSettings");
		}

		/// <summary>
		/// Only the missing-license and portal checks apply here. The empty model makes the form
		/// start with no test username.
		/// </summary>
		public IActionResult TestSelfServiceReset()
		{
			if (LicenseInfo.NoLicenseData)
				return RedirectToAction("Register", "License");
			if (!LicenseInfo.HasSelfServicePortal)
				return RedirectToAction("Settings");

			SetTrialInfo();
			return View(new TestResetModel());
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		public IActionResult TestSelfServiceReset(TestResetModel model)
		{
			if (!LicenseInfo.HasSelfServicePortal)
				return RedirectToAction("Settings");

			SetTrialInfo();
			var results = new List<string>();
			var settings = _settingsHelper.SelfServiceSettings;

			// 1. Validate service account credentials
			try
			{
				// Binds with the stored service account. A wrong password or an unreachable domain
				// surfaces as an exception inside this try, here or at the first lookup, and is
				// reported as a failed connection.
				using (var context = new PrincipalContext(ContextType.Domain, settings.ServiceAccountDomain,
						settings.ServiceAccountUsername, settings.ServiceAccountPassword))
				{
					if (!string.IsNullOrEmpty(model.TestUsername))
					{
						var testUser = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, model.TestUsername);
						if (testUser == null)
						{
							results.Add($"⚠ Service account connected but test user '{model.TestUsername}' not found.");
						}
						else
						{
							results.Add($"✓ Service account connected. Test user found: {testUser.DisplayName}");

							// CheckResetPermission returns null when the service account may reset
							// this user's password; otherwise it returns a message, shown after
							// the ✗ mark.
							var rightsCheck = CheckResetPermission(testUser.DistinguishedName);
							if (rightsCheck == null)
							{
								results.Add("✓ Service account has reset-password rights on this user.");
							}
							else
							{
								results.Add("✗ " + rightsCheck);
							}
						}
					}
					else
					{
						results.Add("✓ Service account connected (no test user specified).");
					}
				}
			}
			catch (Exception ex)
			{
				results.Add($"✗ Service account connection failed: {ex.Message}");
			}

			// 2. Validate Twilio credentials (cheap REST call)
			if (!string.IsNullOrEmpty(settings.TwilioAccountSid) && !string.IsNullOrEmpty(settings.TwilioAuthToken))
			{
				try
				{
					// TwilioClient.Init sets static credentials for the Twilio library. Fetching
					// the account's own resource is a single read that fails on a wrong SID or
					// token.
					TwilioClient.Init(settings.TwilioAccountSid, settings.TwilioAuthToken);
					var account = AccountResource.Fetch(settings.TwilioAccountSid);
					results.Add($"✓ Twilio credentials valid. Account status: {account.Status}");
				}
				catch (Exception ex)
				{
					results.Add($"✗ Twilio check failed: {ex.Message}");
				}
			}
			else
			{
				results.Add("ℹ Twilio not configured (email-only reset).");
			}

			// 3. SMTP is verified separately on the Notifications page
			results.Add("ℹ SMTP: use the Notifications admin page to verify email delivery separately.");

			ViewBag.TestResults = results;
			return View(model);
		}

		/// <summary>
		/// Form model for the test page. Leaving TestUsername empty skips the user lookup and the
		/// rights check and only tests the bind.
		/// </summary>
		public class TestResetModel
		{
			[Display(Name = "Test username (existing AD user, optional)")]
			public string? TestUsername { get; set; }
		}
	}
}

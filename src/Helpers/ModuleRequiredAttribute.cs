using System.Reflection;
using ADGroupManagerWeb.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace ADGroupManagerWeb.Helpers;

/// <summary>
/// Lets a request to the controller through only when the licence state that the controller holds
/// (its LicenseInfo, read when it was created) enables the module; otherwise the user is sent to
/// the licence registration, as the other licence checks do.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class ModuleRequiredAttribute : ActionFilterAttribute
{
    public ModuleRequiredAttribute(string moduleCode)
    {
        ModuleCode = moduleCode;
    }

    public string ModuleCode { get; }

    public override void OnActionExecuting(ActionExecutingContext context)
    {
        var licenseInfo = context.Controller.GetType()
            .GetProperty("LicenseInfo", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?.GetValue(context.Controller) as LicenseInfo;
        if (licenseInfo == null || !licenseInfo.IsModuleEnabled(ModuleCode))
        {
            context.Result = new RedirectToActionResult("Register", "License", new { area = "" });
        }
    }
}

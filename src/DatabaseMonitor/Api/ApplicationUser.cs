/*
 * Identity user keyed by Guid, adding a display name and a built-in flag.
 */
using Microsoft.AspNetCore.Identity;

namespace DatabaseMonitor.Api;

public sealed class ApplicationUser : IdentityUser<Guid>
{
    public string DisplayName { get; set; } = "";
    public bool IsBuiltIn { get; set; }
}

/*
 * Works out which dashboard pages a staff session may open. Stored permission lists are filtered
 * through Pages, so the result keeps Pages order and drops unknown names. Has, Any and CanSuspend
 * wrap this check for a session, and Has refuses a null session.
 */
using System;
using System.Linq;

/// <summary>
/// Dashboard pages a staff account may open. Admins get every page; an account without its own
/// list gets its role's pages.
/// </summary>
internal static class GymPagePermissions
{
    internal static readonly string[] Pages = { "add", "search", "plans", "accounting", "doors", "archive", "history" };

    internal static string[] Effective(string role, string[] permissions)
    {
        if (role == "admin") return Pages.ToArray();
        // An empty list, unlike null, grants no pages. A role not named below gets only search and
        // archive.
        if (permissions != null) return Pages.Where(permissions.Contains).ToArray();
        switch (role)
        {
            case "operator": return new[] { "add", "search", "plans" };
            case "supervisor": return new[] { "search", "doors", "archive", "history" };
            case "reading": return new[] { "search", "archive", "history" };
            default: return new[] { "search", "archive" };
        }
    }

    internal static bool Has(Session user, string page) { return user != null && (user.role == "admin" || Effective(user.role, user.permissions).Contains(page)); }
    internal static bool Any(Session user, params string[] pages) { return pages.Any(page => Has(user, page)); }
    /// <summary>
    /// Suspension ignores page lists: only the admin and supervisor roles qualify.
    /// </summary>
    internal static bool CanSuspend(Session user) { return user != null && (user.role == "admin" || user.role == "supervisor"); }
}

/*
 * Immutable records holding security data, bundled by SecurityOverview into one snapshot of
 * read-only lists of permissions, roles, users and audit entries.
 */
namespace GalraVia.Inventario.Services;
public sealed record SecurityPermission(string Code,string Label);
/// <summary>
/// Record equality compares the Permissions set by reference, not by its contents.
/// </summary>
public sealed record SecurityRole(int Id,string Name,bool Active,IReadOnlySet<string>Permissions);
public sealed record SecurityUser(int Id,string UserName,string DisplayName,bool Active,int? RoleId,string Role,IReadOnlyDictionary<string,bool>Overrides,bool IsPrimaryAdministrator);
public sealed record SecurityAuditEntry(DateTime CreatedUtc,string Actor,string Action,int Target,string Details);
public sealed record SecurityOverview(IReadOnlyList<SecurityPermission>Permissions,IReadOnlyList<SecurityRole>Roles,IReadOnlyList<SecurityUser>Users,IReadOnlyList<SecurityAuditEntry>Audit);

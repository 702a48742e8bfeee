/*
 * Access levels for API callers, numbered from None (0) up to Admin (3).
 */
namespace Melraren.Api;

public enum ApiRole
{
    None = 0,
    Seeder = 1,
    Operator = 2,
    Admin = 3,
}

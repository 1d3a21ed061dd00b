/*
 * Cloud write outcomes; Ok is an alias holding the same underlying value as Success.
 */
namespace SalonManagement.Services.Interfaces;

public enum CloudWriteKind
{
    Success,
    Ok = Success,
    Conflict,
    Offline
}

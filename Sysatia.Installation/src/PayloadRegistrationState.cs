/*
 * Holds two flags: whether the owner's and all users' registrations are absent.
 */
namespace Sysatia.Installation;

public sealed record PayloadRegistrationState(bool OwnerAbsent, bool AllUsersAbsent);

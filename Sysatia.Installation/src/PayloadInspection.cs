/*
 * Groups a payload's registration state with the status of its files.
 */
namespace Sysatia.Installation;

public sealed record PayloadInspection(PayloadRegistrationState Registrations, PayloadFilesStatus Files);

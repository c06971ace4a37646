namespace Sysatia.Desktop;

/// <summary>What ComputerActionConfirmationWindow asks to confirm for an associated computer.</summary>
internal enum ComputerAction
{
    ForgetAssociation,
    CloseDrive,
}

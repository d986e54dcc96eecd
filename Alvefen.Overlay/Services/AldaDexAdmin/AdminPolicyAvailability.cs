namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>Whether a role policy item can be granted: available, reserved to owners, or denied by AldaDex.</summary>
public enum AdminPolicyAvailability
{
    Available,
    OwnerOnly,
    AldaDexDenies,
}

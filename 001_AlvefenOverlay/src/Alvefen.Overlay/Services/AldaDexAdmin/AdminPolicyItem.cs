namespace Alvefen.Overlay.Services.AldaDexAdmin;

public enum AdminPolicyItemKind {
    Root,
    Group,
    CheckboxItem
}

public sealed record AdminPolicyItem(
    string Key,
    string Label,
    string Group,
    AdminPolicyItemKind Kind,
    string Parent);

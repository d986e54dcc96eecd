/*
 * Admin policy entries as immutable records, each classified by one of four kinds.
 */
namespace Alvefen.Overlay.Services.AldaDexAdmin;

public enum AdminPolicyItemKind {
    Tab,
    Area,
    Action,
    Alvefen
}

public sealed record AdminPolicyItem(
    string Key,
    string Label,
    string Group,
    AdminPolicyItemKind Kind,
    string Parent);

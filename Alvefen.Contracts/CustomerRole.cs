namespace Alvefen.Contracts;

/// <summary>Role of a member in a customer (tenant) account.</summary>
public enum CustomerRole
{
    Moderator = 0,

    Admin = 1,

    Owner = 2,
}

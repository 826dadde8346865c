/*
 * Strongly typed Guid identifier for a home activity declaration: the constructor rejects
 * Guid.Empty and New generates a fresh value.
 */
namespace ValdeNo.Application.Review;

public readonly record struct HomeActivityDeclarationId : IEquatable<HomeActivityDeclarationId>
{
    public HomeActivityDeclarationId(Guid value)
    {
        if (value == Guid.Empty) throw new ArgumentException(
            "An identifier cannot be empty.", nameof(value));
        Value = value;
    }

    public Guid Value { get; }

    public static HomeActivityDeclarationId New() => new(Guid.NewGuid());
}

namespace ValdeNo.App.Wpf.Membership;

/// <summary>
/// A design preview of the membership page, asked for with the environment variable
/// <c>VALDENO_MEMBERSHIP_PREVIEW=1</c>. It only shows the page; the program then runs with a
/// feature gate that grants nothing, so the preview never opens a paid feature.
/// </summary>
internal sealed class MembershipPreviewRuntime
{
    internal const string EnvironmentVariable = "VALDENO_MEMBERSHIP_PREVIEW";

    public static bool IsRequested { get; } =
        Environment.GetEnvironmentVariable(EnvironmentVariable) == "1";
}

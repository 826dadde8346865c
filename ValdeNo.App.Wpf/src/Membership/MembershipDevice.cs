/*
 * One signed-in device row; Display marks this computer or appends its last-seen time.
 */
namespace ValdeNo.App.Wpf.Membership;

/// <summary>
/// 已登录会员的一台电脑（`state.devices` 的一项）。
/// </summary>
internal sealed record MembershipDevice(string Id, string Name, string LastSeen, bool Current)
{
    public string Display => Current ? Name + "（这台电脑）" : Name + " · 最近使用 " + LastSeen;
}

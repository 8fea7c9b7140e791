/*
 * Turns activation failures and license state into localized messages for the user, each text
 * passing through Loc.L. Text dispatches on the issue kind and sends server-reported issues to
 * Server, which maps raw server codes. PlanName supplies the plan label that Status combines with
 * the remaining days.
 */
using System;
using RalvoLin.Activation;

namespace RalvoLin;

internal static class ActivationCopy
{
    /// <summary>
    /// Any kind not listed, including undefined enum values, falls to the last arm's configuration
    /// message.
    /// </summary>
    public static string Text(ActivationIssue issue)
    {
        return issue.Kind switch
        {
            ActivationIssueKind.Server => Server(issue.Code),
            ActivationIssueKind.InvalidCode => Loc.L("请输入有效的激活码"),
            ActivationIssueKind.Unreachable => Loc.L("无法连接激活服务器，请检查网络后重试"),
            ActivationIssueKind.Revoked => Loc.L("本机授权已失效（已解绑、禁用或到期），请重新输入激活码"),
            ActivationIssueKind.Expired => Loc.L("授权已到期，请输入新的激活码续期"),
            ActivationIssueKind.ClockRollback => Loc.L("系统时间早于上次使用时间，请校准时间后联网验证"),
            ActivationIssueKind.InvalidLicense => Loc.L("授权数据无效，请重新激活"),
            ActivationIssueKind.DeviceUnavailable => Loc.L("无法读取本机设备标识"),
            _ => Loc.L("激活服务地址未配置")
        };
    }

    /// <summary>
    /// Several server codes reuse the same text as the matching client-side kinds. Unknown codes,
    /// and a null code, match no constant and get the generic retry message.
    /// </summary>
    private static string Server(string code)
    {
        return code switch
        {
            "activation_code_not_found" or "invalid_activation_request"
                or "invalid_activation_code" or "activation_code_bound" => Loc.L("请输入有效的激活码"),
            "activation_code_banned" or "inactive_entitlement" or "iap_revoked" =>
                Loc.L("本机授权已失效（已解绑、禁用或到期），请重新输入激活码"),
            "lifetime_already_active" => Loc.L("本机已是终身授权，无需续期"),
            "activation_code_not_started" => Loc.L("该卡尚未生效，请先恢复之前的激活码"),
            "activation_code_expired" => Loc.L("授权已到期，请输入新的激活码续期"),
            _ => Loc.L("激活失败，请稍后重试")
        };
    }

    public static string PlanName(LicensePlan plan)
    {
        return plan switch
        {
            LicensePlan.Trial => Loc.L("免费试用"),
            LicensePlan.Monthly => Loc.L("月度授权"),
            LicensePlan.Yearly => Loc.L("年度授权"),
            LicensePlan.Lifetime => Loc.L("终身授权"),
            _ => Loc.L("正式版")
        };
    }

    public static string Status(License license)
    {
        // Checking IsLifetime first returns before any remaining-days calculation. The Lifetime
        // arm below applies only when the plan is Lifetime but IsLifetime is false.
        if (license.IsLifetime)
        {
            return Loc.L("终身授权");
        }
        // Days are counted from the current UTC time.
        var days = license.RemainingDays(DateTimeOffset.UtcNow);
        return license.Plan switch
        {
            LicensePlan.Trial => Loc.L("试用剩余 {0} 天", days),
            LicensePlan.Monthly or LicensePlan.Yearly
                => Loc.L("{0} · 剩余 {1} 天", PlanName(license.Plan), days),
            LicensePlan.Lifetime => Loc.L("终身授权"),
            _ => Loc.L("{0} · 剩余 {1} 天", PlanName(license.Plan), days),
        };
    }
}

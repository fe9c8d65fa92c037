/*
 * Holds one registration record and derives whether the software may be used. An approved,
 * unexpired record is valid; otherwise a ten-day trial counted from the creation date applies.
 * Each check reads the local clock when accessed.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using EvveVik.Application;
using Microsoft.Win32;

namespace EvveVik.App;

public sealed record RegistrationState(
    string? DatabaseId,
    string CustomerName,
    string? ContactName,
    string? Phone,
    int RequestCount,
    string Status,
    DateTime CreatedAt,
    DateTime? ExpiresAt,
    string Message)
{
    public bool IsValid => Status == "APPROVED" && ExpiresAt.HasValue && ExpiresAt.Value >= DateTime.Now;

    /// <summary>
    /// Flags a valid record that expires within ten days, for example one expiring in seven days.
    /// </summary>
    public bool NeedsRenewal => IsValid && ExpiresAt!.Value <= DateTime.Now.AddDays(10);

    /// <summary>
    /// 试用剩余天数（从创建日起 10 天）
    /// </summary>
    public int TrialDaysLeft => Math.Max(0, 10 - (DateTime.Today - CreatedAt.Date).Days);

    /// <summary>
    /// 是否处于试用期（未授权但试用期内）
    /// </summary>
    public bool IsTrial => !IsValid && TrialDaysLeft > 0;

    /// <summary>
    /// 是否可以使用软件（授权有效或试用期内）
    /// </summary>
    public bool CanUse => IsValid || IsTrial;
}

using System.Text.Json;

namespace EvveVik.App;

/// <summary>驾驶舱报表快照。</summary>
public sealed record DashboardReport(string PeriodType, DateTime From, DateTime To, string Text, int AlertCount);

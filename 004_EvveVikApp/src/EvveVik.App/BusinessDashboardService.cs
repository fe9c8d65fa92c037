/*
 * Builds a text business report for a day, a Monday-based week or a month from the point-of-sale
 * tables, and stores it in a report table. GenerateAsync first turns the period type and anchor
 * into a half-open date range. It then resolves version-dependent column names, which the product
 * query needs. Next it reads summary totals for the current period, the period just before it and
 * the same range a year earlier, along with per-product metrics, name lookups and hour/weekday
 * breakdowns. From these it derives alerts and formats the report. Every query runs one after
 * another on the same open connection and token.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvveVik.Application.LegacySql;

namespace EvveVik.App;

internal sealed class BusinessDashboardService
{
    /// <summary>
    /// The steps run strictly in sequence on one connection; a schema or query failure throws
    /// before anything is saved, and the alert count is both stored and returned.
    /// </summary>
    public async Task<DashboardReport> GenerateAsync(SqlConnection cn, string periodType, DateTime anchor, int storeNo, DashboardConfig config, CancellationToken token = default)
    {
        var (from, to, previousFrom) = Range(periodType, anchor);
        var s = await DetectSchemaAsync(cn, token);
        var current = await ReadSummaryAsync(cn, from, to, storeNo, token);
        // The previous period ends exactly at from, so it is the adjacent range of the same type
        // just before the current one.
        var previous = await ReadSummaryAsync(cn, previousFrom, from, storeNo, token);
        // Shifts both bounds back one calendar year; AddYears clamps a February 29 bound to
        // February 28.
        var year = await ReadSummaryAsync(cn, from.AddYears(-1), to.AddYears(-1), storeNo, token);
        var products = await ReadProductsAsync(cn, s, from, to, storeNo, token);
        var names = await ReadDimensionsAsync(cn, products, token);
        var time = await ReadTimeAnalysisAsync(cn, from, to, token);
        // Alerts are built before the report because the report lists them and SaveResultAsync
        // stores their count.
        var alerts = BuildAlerts(products, current.Sales, previous.Sales, current.Discount, current.Gross, from, config);
        string report = BuildReport(periodType, from, to, current, previous, year, products, names, time, alerts, config);
        await SaveResultAsync(cn, periodType, from, to, storeNo, report, alerts.Count, token);
        return new DashboardReport(periodType, from, to, report, alerts.Count);
    }

    /// <summary>
    /// Returns a half-open range [From, To) and the start of the preceding range. For the weekly
    /// type on a Wednesday, (3+6)%7 = 2, so From is the Monday two days earlier. On a Sunday,
    /// (0+6)%7 = 6 goes back to the prior Monday. The monthly type starts on day 1, and any other
    /// string yields a single day.
    /// </summary>
    internal static (DateTime From, DateTime To, DateTime PreviousFrom) Range(string type, DateTime date)
    {
        // Drops the time of day so every range starts at midnight.
        date = date.Date;
        if (type == "周报") { var from = date.AddDays(-(((int)date.DayOfWeek + 6) % 7)); return (from, from.AddDays(7), from.AddDays(-7)); }
        if (type == "月报") { var from = new DateTime(date.Year, date.Month, 1); return (from, from.AddMonths(1), from.AddMonths(-1)); }
        return (date, date.AddDays(1), date.AddDays(-1));
    }

    /// <summary>
    /// Holds the actual column name chosen for each role, spliced into ReadProductsAsync via Q.
    /// </summary>
    private sealed record Schema(string ProductCategory, string ProductCounter, string ProductSupplier, string InventoryProduct, string InventoryQty, string ProductCost);
    private static async Task<Schema> DetectSchemaAsync(SqlConnection cn, CancellationToken token)
    {
        // Reads the column names of the named user table (xtype 'U') into a case-insensitive set;
        // a missing table gives an empty set, so every Pick on it throws.
        async Task<HashSet<string>> Cols(string table)
        { await using var cmd=new SqlCommand("SELECT c.name FROM sysobjects o JOIN syscolumns c ON o.id=c.id WHERE o.xtype='U' AND o.name=@t",cn);cmd.Parameters.AddWithValue("@t",table);await using var rd=await cmd.ExecuteReaderAsync(token);var set=new HashSet<string>(StringComparer.OrdinalIgnoreCase);while(await rd.ReadAsync(token))set.Add(Convert.ToString(rd.GetValue(0))??"");return set; }
        // Product roles are looked up in jsptab's columns and inventory roles in jkcxtab's.
        var p=await Cols("jsptab"); var inv=await Cols("jkcxtab");
        return new(Pick(p,"商品分类","dl","fl","lq","c1","lc"),Pick(p,"商品柜组","xg","gz","gzh","jg"),Pick(p,"商品货商","hs","hs#","bx#","ghs","gys"),
            Pick(inv,"库存商品","ks#","sp#","sx#"),Pick(inv,"库存数量","yl","sl","kcsl"),Pick(p,"商品成本","jj","htj","dj"));
    }
    /// <summary>
    /// Tries candidates in the given order and returns the first present in the set. If none match,
    /// it throws with a message naming the role, which aborts GenerateAsync before any totals are
    /// read.
    /// </summary>
    internal static string Pick(HashSet<string> set,string requiredName,params string[] candidates)=>candidates.FirstOrDefault(set.Contains)??throw new InvalidOperationException("当前佳为版本无法识别"+requiredName+"字段，已停止分析。");
    /// <summary>
    /// Bracket-quotes an identifier and doubles any ']', so a]b becomes [a]]b]; names such as hs#
    /// also need brackets to be valid in SQL text.
    /// </summary>
    internal static string Q(string x)=>"["+x.Replace("]","]]",StringComparison.Ordinal)+"]";

    private static async Task<(decimal Sales, decimal Cost, decimal Gross, decimal Discount, int Orders)> ReadSummaryAsync(SqlConnection cn, DateTime from, DateTime to, int storeNo, CancellationToken token)
    {
        // Derived table d sums sl*ij and sl*cj per d# and joins to the order key s#, so each order
        // row meets at most one d row and COUNT(*) counts orders. Orders without lines add NULL,
        // which SUM ignores. ISNULL turns an empty period into zeros.
        string sql="SELECT ISNULL(SUM(y.de),0),ISNULL(SUM(d.cost),0),ISNULL(SUM(d.gross),0),COUNT(*)\nFROM jsytab y WITH(NOLOCK) LEFT JOIN (SELECT [d#],SUM(sl*ij) cost,SUM(sl*cj) gross FROM jsstab WITH(NOLOCK) GROUP BY [d#]) d ON d.[d#]=y.[s#]\nWHERE y.ct>=@from AND y.ct<@to";
        await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 120 };
        cmd.Parameters.AddWithValue("@from", from);
        cmd.Parameters.AddWithValue("@to", to);
        cmd.Parameters.AddWithValue("@store", storeNo);
        await using var rd = await cmd.ExecuteReaderAsync(token);
        // An aggregate without GROUP BY always returns exactly one row, so a single Read is
        // enough.
        await rd.ReadAsync(token);
        decimal sales = D(rd,0),cost=D(rd,1),gross=D(rd,2);
        // The discount is gross minus paid, floored at zero: gross 105 and sales 100 give 5, while
        // gross 95 and sales 100 give 0.
        return (sales,cost,gross,Math.Max(0,gross-sales),Convert.ToInt32(rd.GetValue(3),CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Quantity arrives already scaled by SQL to a 30-day equivalent, so DailySales is the average
    /// per day. For example, 14 sold in 7 days gives Quantity 60 and DailySales 2, and with stock
    /// 10 StockDays is 5. Stock with no sales uses the sentinel 9999. CrossRatio multiplies
    /// MarginRate/100 by Turnover, so 25% and 2 give 0.5.
    /// </summary>
    internal sealed record ProductMetric(long Code,string Name,long Category,long Counter,long Supplier,decimal Quantity,decimal Sales,decimal Cost,decimal StockQty,decimal StockCost,DateTime? LastSale)
    { public decimal Margin=>Sales-Cost; public decimal MarginRate=>Sales==0?0:Margin/Sales*100; public decimal DailySales=>Quantity/30; public decimal StockDays=>DailySales>0?StockQty/DailySales:(StockQty>0?9999:0); public decimal Turnover=>StockCost>0?Cost/StockCost:0; public decimal CrossRatio=>MarginRate/100*Turnover; }
    private static async Task<List<ProductMetric>> ReadProductsAsync(SqlConnection cn,Schema s,DateTime from,DateTime to,int storeNo,CancellationToken token){
        // Quantity is normalised to 30 days using a divisor of at least 1. Sales spreads each
        // order's paid total de over its lines by their share of sl*cj, so a line worth 40 in an
        // order with gross 100 and paid 90 gets 36; zero-gross orders add 0. The ls subquery takes
        // the latest sale before @to, including before @from. The WHERE clause keeps products that
        // either sold in the period or hold nonzero stock.
        string sql=$@"SELECT p.[sx#],RTRIM(ISNULL(p.na,'')),ISNULL(p.{Q(s.ProductCategory)},0),ISNULL(p.{Q(s.ProductCounter)},0),ISNULL(p.{Q(s.ProductSupplier)},0),
ISNULL(x.qty,0)*30/CASE WHEN DATEDIFF(day,@from,@to)<1 THEN 1 ELSE DATEDIFF(day,@from,@to) END,ISNULL(x.sales,0),ISNULL(x.cost,0),ISNULL(k.stockqty,0),ISNULL(k.stockqty,0)*ISNULL(p.{Q(s.ProductCost)},0),ls.lastsale
FROM jsptab p WITH(NOLOCK)
LEFT JOIN (SELECT d.[p#] code,SUM(d.sl) qty,SUM(CASE WHEN z.gross=0 THEN 0 ELSE y.de*d.sl*d.cj/z.gross END) sales,SUM(d.sl*d.ij) cost,MAX(y.ct) lastsale
 FROM jsstab d WITH(NOLOCK) JOIN jsytab y WITH(NOLOCK) ON y.[s#]=d.[d#]
 JOIN (SELECT [d#],SUM(sl*cj) gross FROM jsstab WITH(NOLOCK) GROUP BY [d#]) z ON z.[d#]=d.[d#]
 WHERE y.ct>=@from AND y.ct<@to GROUP BY d.[p#]) x ON x.code=p.[sx#]
LEFT JOIN (SELECT d.[p#] code,MAX(y.ct) lastsale FROM jsstab d WITH(NOLOCK) JOIN jsytab y WITH(NOLOCK) ON y.[s#]=d.[d#] WHERE y.ct<@to GROUP BY d.[p#]) ls ON ls.code=p.[sx#]
LEFT JOIN (SELECT {Q(s.InventoryProduct)} code,SUM({Q(s.InventoryQty)}) stockqty FROM jkcxtab WITH(NOLOCK) GROUP BY {Q(s.InventoryProduct)}) k ON k.code=p.[sx#]
WHERE ISNULL(x.qty,0)<>0 OR ISNULL(k.stockqty,0)<>0";
        await using var cmd=new SqlCommand(sql,cn){CommandTimeout=180};cmd.Parameters.AddWithValue("@from",from);cmd.Parameters.AddWithValue("@to",to);cmd.Parameters.AddWithValue("@store",storeNo);
        // Columns are read by position in the SELECT order. D maps NULL to 0, and a NULL last sale
        // becomes null, which BuildAlerts treats as never sold.
        await using var rd=await cmd.ExecuteReaderAsync(token);var rows=new List<ProductMetric>();while(await rd.ReadAsync(token))rows.Add(new(Convert.ToInt64(rd.GetValue(0)),Convert.ToString(rd.GetValue(1))?.Trim()??"",Convert.ToInt64(rd.GetValue(2)),Convert.ToInt64(rd.GetValue(3)),Convert.ToInt64(rd.GetValue(4)),D(rd,5),D(rd,6),D(rd,7),D(rd,8),D(rd,9),rd.IsDBNull(10)?null:Convert.ToDateTime(rd.GetValue(10))));return rows;}

    private static async Task<(Dictionary<long,string> Categories,Dictionary<long,string> Counters,Dictionary<long,string> Suppliers)> ReadDimensionsAsync(SqlConnection cn,List<ProductMetric> rows,CancellationToken token){
        // Loads a full code-to-name table; a repeated code overwrites the earlier entry through
        // the indexer.
        async Task<Dictionary<long,string>> L(string sql){await using var c=new SqlCommand(sql,cn);await using var r=await c.ExecuteReaderAsync(token);var d=new Dictionary<long,string>();while(await r.ReadAsync(token))d[Convert.ToInt64(r.GetValue(0))]=Convert.ToString(r.GetValue(1))?.Trim()??"";return d;}
        return (await L("SELECT c1,RTRIM(ISNULL(lqm,'')) FROM jlqtab WITH(NOLOCK) WHERE lb=1"),await L("SELECT gz,RTRIM(ISNULL(ms,'')) FROM jmgtab WITH(NOLOCK)"),await L("SELECT [bx#],RTRIM(ISNULL(mc,'')) FROM jbrtab WITH(NOLOCK)"));
    }
    /// <summary>
    /// Falls back to the code with a # prefix, so a missing 15 shows as #15.
    /// </summary>
    internal static string N(Dictionary<long,string> d,long k)=>d.TryGetValue(k,out var s)?s:$"#{k}";

    private static async Task<(List<(int Hour,decimal Sales,int Orders)>,List<(int Weekday,decimal Sales,int Orders)>)> ReadTimeAnalysisAsync(SqlConnection cn,DateTime from,DateTime to,CancellationToken token){
        var hour=await L("DATEPART(hour,ct)");var week=await L("DATEPART(weekday,ct)");return(hour.Select(x=>(x.Time,x.Sales,x.Orders)).ToList(),week.Select(x=>(x.Time,x.Sales,x.Orders)).ToList());
        // Groups orders in the range by the given expression and returns sum of de and order count
        // per bucket. SQL Server weekday numbering depends on DATEFIRST; with Sunday as 1 it
        // matches the week array in BuildReport.
        async Task<List<(int Time,decimal Sales,int Orders)>> L(string group){string sql=$"SELECT {group},ISNULL(SUM(de),0),COUNT(*) FROM jsytab WITH(NOLOCK) WHERE ct>=@from AND ct<@to GROUP BY {group} ORDER BY {group}";await using var c=new SqlCommand(sql,cn);c.Parameters.AddWithValue("@from",from);c.Parameters.AddWithValue("@to",to);await using var r=await c.ExecuteReaderAsync(token);var a=new List<(int,decimal,int)>();while(await r.ReadAsync(token))a.Add((Convert.ToInt32(r.GetValue(0)),D(r,1),Convert.ToInt32(r.GetValue(2))));return a;}
    }

    private static List<string> BuildAlerts(List<ProductMetric> p,decimal sales,decimal prevSales,decimal discount,decimal gross,DateTime from,DashboardConfig c)
    { var alerts=new List<string>();
      // Only products that sold and will run out sooner than the threshold are included, soonest
      // first, up to 30 per section.
      foreach(var x in p.Where(x=>x.Quantity>0&&x.StockDays<c.FastStockoutDays).OrderBy(x=>x.StockDays).Take(30))alerts.Add($"畅销缺货：{x.Code} {x.Name}，可销 {x.StockDays:N1} 天");
      // The 9999 sentinel for unsold stock also qualifies here, ranked by tied-up stock cost.
      foreach(var x in p.Where(x=>x.StockDays>c.ExcessStockDays&&x.StockQty>0).OrderByDescending(x=>x.StockCost).Take(30))alerts.Add($"库存过高：{x.Code} {x.Name}，可销 {x.StockDays:N0} 天，占用 {x.StockCost:N2} 元");
      // Days since last sale are measured from the period start, and a product never sold counts
      // as slow. With no ordering, the first 30 in query order are kept.
      foreach(var x in p.Where(x=>x.StockQty>0&&(!x.LastSale.HasValue||(from-x.LastSale.Value).TotalDays>=c.SlowMovingDays)).Take(30))alerts.Add($"滞销：{x.Code} {x.Name}，库存 {x.StockQty:N2}");
      foreach(var x in p.Where(x=>x.MarginRate<0).OrderBy(x=>x.Margin).Take(30))alerts.Add($"负毛利：{x.Code} {x.Name}，毛利率 {x.MarginRate:N2}%");
      // The drop percentage is relative to the previous period: 1000 to 700 is 30%. The check is
      // skipped when the previous sales were zero.
      if(prevSales>0&&(prevSales-sales)/prevSales*100>c.SalesDropPercent)alerts.Add($"销售异常下滑：环比下降 {(prevSales-sales)/prevSales*100:N2}%");
      if(gross>0&&discount/gross*100>c.DiscountPercent)alerts.Add($"折扣异常：折扣率 {discount/gross*100:N2}%");
      return alerts;}

    /// <summary>
    /// Summary tuples are positional: Item1 sales, Item2 cost, Item3 gross, Item4 discount, Item5
    /// orders, as returned by ReadSummaryAsync.
    /// </summary>
    internal static string BuildReport(string type,DateTime from,DateTime to,(decimal,decimal,decimal,decimal,int) n,(decimal,decimal,decimal,decimal,int) p,(decimal,decimal,decimal,decimal,int) y,List<ProductMetric> products,(Dictionary<long,string> Cat,Dictionary<long,string> Ctr,Dictionary<long,string> Sup) names,(List<(int Hour,decimal,int)> Hours,List<(int Week,decimal,int)> Weeks) time,List<string> alerts,DashboardConfig cfg)
    {
        // Change relative to the absolute base: 120 against 100 gives +20.00%, and a zero base
        // gives --.
        string Rate(decimal a,decimal box)=>box==0?"--":$"{(a-box)/Math.Abs(box)*100:+0.00;-0.00;0.00}%";
        // The header shows to minus one day because To is exclusive.
        var sb=new StringBuilder().AppendLine($"佳为商超经营{type}  {from:yyyy-MM-dd} 至 {to.AddDays(-1):yyyy-MM-dd}").AppendLine(new string('=',70));
        sb.AppendLine($"销售额：{n.Item1:N2} 元  环比：{Rate(n.Item1,p.Item1)}  同比：{Rate(n.Item1,y.Item1)}").AppendLine($"毛利额：{(n.Item1-n.Item2):N2} 元  毛利率：{(n.Item1==0?0:(n.Item1-n.Item2)/n.Item1*100):N2}%").AppendLine($"订单数：{n.Item5:N0}  客单价：{(n.Item5==0?0:n.Item1/n.Item5):N2} 元  折扣/抹零：{n.Item4:N2} 元");
        Rank("分类排行",products.GroupBy(x=>x.Category),names.Cat);Rank("柜组排行",products.GroupBy(x=>x.Counter),names.Ctr);Rank("货商排行",products.GroupBy(x=>x.Supplier),names.Sup);
        sb.AppendLine().AppendLine("【商品排行 / ABC / 交叉比率】");decimal total=products.Sum(x=>x.Sales);decimal run=0;int rank=0;
        // ABC grades use the running share of the total over all products, although only
        // RankingCount products are listed. With a total of 1000, a running 650 gives A, 880 gives
        // B and 950 gives C.
        foreach(var x in products.OrderByDescending(x=>x.Sales).Take(cfg.RankingCount)){run+=x.Sales;string g=total==0?"C":run/total<=.7m?"A":run/total<=.9m?"B":"C";sb.AppendLine($"{++rank,2}. [{g}] {x.Code} {x.Name}  销售{x.Sales:N2}  毛利率{x.MarginRate:N2}%  CR{x.CrossRatio:N3}  可销{x.StockDays:N1}天");}
        sb.AppendLine().AppendLine("【四象限摘要】");decimal avgSales=products.Count==0?0:products.Average(x=>x.Sales),avgMargin=products.Count==0?0:products.Average(x=>x.MarginRate);
        // Quadrants split on average sales and average margin rate, giving at most four groups
        // ordered by their sales.
        foreach(var g in products.GroupBy(x=>(x.Sales>=avgSales,x.MarginRate>=avgMargin)).OrderByDescending(x=>x.Sum(v=>v.Sales)))sb.AppendLine($"{(g.Key.Item1?"高销售":"低销售")}×{(g.Key.Item2?"高毛利":"低毛利")}：{g.Count()} 个商品，销售 {g.Sum(x=>x.Sales):N2}");
        sb.AppendLine().AppendLine("【时段 / 星期分析】");foreach(var h in time.Hours.OrderByDescending(x=>x.Item2).Take(8))sb.AppendLine($"{h.Hour:00}:00  销售 {h.Item2:N2}  订单 {h.Item3}");
        // Clamp keeps the index within 1..7; slot 0 is a placeholder.
        string[] week={"","星期日","星期一","星期二","星期三","星期四","星期五","星期六"};foreach(var w in time.Weeks)sb.AppendLine($"{week[Math.Clamp(w.Week,1,7)]}  销售 {w.Item2:N2}  订单 {w.Item3}");
        // The suggestion is seven days of average sales minus stock, rounded up: daily 2.5 with
        // stock 10 gives 7.5, printed as 8.
        sb.AppendLine().AppendLine("【建议订货量（按7天销量）】");foreach(var x in products.Where(x=>x.DailySales>0&&x.StockQty<x.DailySales*7).OrderByDescending(x=>x.DailySales*7-x.StockQty).Take(cfg.RankingCount))sb.AppendLine($"{x.Code} {x.Name}  日均{x.DailySales:N2}  库存{x.StockQty:N2}  建议订货{Math.Ceiling(x.DailySales*7-x.StockQty):N0}");
        sb.AppendLine().AppendLine($"【异常预警 {alerts.Count}项】");foreach(var a in alerts)sb.AppendLine("• "+a);return sb.ToString();
        // Appends to the shared sb, so its sections land in call order after the summary lines;
        // groups are ranked by summed sales, up to RankingCount.
        void Rank(string title,IEnumerable<IGrouping<long,ProductMetric>> groups,Dictionary<long,string> dict){sb.AppendLine().AppendLine("【"+title+"】");int i=0;foreach(var g in groups.OrderByDescending(g=>g.Sum(x=>x.Sales)).Take(cfg.RankingCount))sb.AppendLine($"{++i,2}. {N(dict,g.Key)}  销售 {g.Sum(x=>x.Sales),12:N2}  毛利 {g.Sum(x=>x.Margin),12:N2}");}
    }

    private static async Task SaveResultAsync(SqlConnection cn,string type,DateTime from,DateTime to,int store,string text,int alerts,CancellationToken token)
    { await using(var c=new SqlCommand("IF OBJECT_ID(N'JWBusinessDashboardReport',N'U') IS NULL CREATE TABLE [JWBusinessDashboardReport]([Id] int IDENTITY(1,1) PRIMARY KEY,[CreatedAt] datetime NOT NULL,[PeriodType] nvarchar(20) NOT NULL,[DateFrom] datetime NOT NULL,[DateTo] datetime NOT NULL,[StoreNo] int NOT NULL,[AlertCount] int NOT NULL,[ReportText] ntext NOT NULL)",cn))await c.ExecuteNonQueryAsync(token);
      await using var cmd=new SqlCommand("INSERT [JWBusinessDashboardReport]([CreatedAt],[PeriodType],[DateFrom],[DateTo],[StoreNo],[AlertCount],[ReportText]) VALUES(GETDATE(),@type,@from,@to,@store,@alerts,@text)",cn);cmd.Parameters.AddWithValue("@type",type);cmd.Parameters.AddWithValue("@from",from);cmd.Parameters.AddWithValue("@to",to);cmd.Parameters.AddWithValue("@store",store);cmd.Parameters.AddWithValue("@alerts",alerts);cmd.Parameters.AddWithValue("@text",text);await cmd.ExecuteNonQueryAsync(token);}
    /// <summary>
    /// NULL reads as zero, and the conversion uses InvariantCulture.
    /// </summary>
    private static decimal D(IDataRecord r,int i)=>r.IsDBNull(i)?0:Convert.ToDecimal(r.GetValue(i),CultureInfo.InvariantCulture);
}

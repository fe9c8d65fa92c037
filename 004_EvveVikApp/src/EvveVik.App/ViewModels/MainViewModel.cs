/*
 * Runs maintenance SQL directly against the store database for the main view model. It checks for
 * oversized amounts, deletes a matching sale and return pair, and creates or removes package and
 * split relations between products in jsptab and spcfb. Each public packaging method first
 * requires _connectionParameters and opens its own connection through _connectionFactory. For
 * writes, it runs every statement in one transaction that is rolled back on any exception and then
 * rethrown. CreatePackageAsync and CreateSplitAsync both call ReadPackagingProductAsync and
 * InsertPackageRelationAsync, passing in their open connection and transaction. The
 * property-change handlers at the end report through StatusMessage, while the SQL routines report
 * through ExternalResults.
 */
using System.Data.Common;
using CommunityToolkit.Mvvm.ComponentModel;
using EvveVik.App.Collections;
using EvveVik.Application.DTOs;
using EvveVik.Application.Interfaces;
using EvveVik.Application.LegacySql;

namespace EvveVik.App.ViewModels;

public partial class MainViewModel
{
	/// <summary>
	/// Runs each fixed check for the calendar day of date and appends one result line per check
	/// that returned codes. A check that throws adds its own error line, and the loop moves on, so
	/// one failing table does not stop the others.
	/// </summary>
	private async Task QueryLegacyLargeAmountsAsync(SqlConnection cn, DateTime date, CancellationToken token)
	{
		// The window is half-open. from is midnight of the given day and to is the next midnight,
		// and the queries use >=@from AND <@to, so a row stamped exactly at the next midnight
		// belongs to the following day.
		var from = date.Date; var to = from.AddDays(1);
		(string Name, string Sql)[] checks =
		{
			("商品资料价格过大", "SELECT TOP 200 CAST([sx#] AS varchar(30)) FROM jsptab WHERE htj>100000 OR jj>100000 OR lsj>100000 OR dj>100000"),
			("入库、退货、冲红、更正或补差数据过大", "SELECT TOP 200 CAST([rd#] AS varchar(30))+' / '+CAST([sp#] AS varchar(30)) FROM jrstab WHERE [rd#] IN(SELECT [rk#] FROM jrktab WHERE rkt>=@from AND rkt<@to) AND (oi>1000000 OR sl>1000000 OR jhj>1000000 OR sj>1000000 OR yjj>1000000 OR ysj>1000000 OR zsl>1000000)"),
			("扩展收银明细数据过大", "SELECT TOP 200 CAST([d#] AS varchar(30))+' / '+CAST([p#] AS varchar(30)) FROM sysbak WHERE [d#] IN(SELECT [s#] FROM sydbak WHERE ct>=@from AND ct<@to) AND (sl>100000 OR ij>1000000 OR cj>1000000 OR oj>1000000 OR xj>1000000)"),
			("基本收银明细数据过大", "SELECT TOP 200 CAST([d#] AS varchar(30))+' / '+CAST([p#] AS varchar(30)) FROM jsstab WHERE [d#] IN(SELECT [s#] FROM jsytab WHERE ct>=@from AND ct<@to) AND (sl>100000 OR ij>1000000 OR cj>1000000 OR oj>1000000 OR xj>1000000)"),
			("前台修改记录数据过大", "SELECT TOP 200 CAST([d#] AS varchar(30))+' / '+CAST([p#] AS varchar(30)) FROM jssxdjl WHERE ti>=@from AND ti<@to AND (sl>100000 OR ij>1000000 OR cj>1000000 OR oj>1000000)"),
			("移库调拨或商品换柜数据过大", "SELECT TOP 200 CAST([bd#] AS varchar(30))+' / '+CAST([sp#] AS varchar(30)) FROM jdbsab WHERE ght>=@from AND ght<@to AND (sl>100000 OR jhj>1000000 OR js>1000000)"),
			("盘点总部数据过大", "SELECT TOP 200 CAST([d#] AS varchar(30))+' / '+CAST([ps#] AS varchar(30)) FROM jpstab WHERE [d#] IN(SELECT [p#] FROM jpdtab WHERE dzt>=@from AND dzt<@to) AND (dsl>1000000 OR pjj>1000000 OR psj>1000000)")
		};
		// Counts returned codes across all checks. A check that throws adds nothing to it.
		var found = 0;
		foreach (var check in checks)
		{
			try
			{
				var values = new List<string>();
				// Both date parameters are added to every check, including the first one, whose
				// SQL has no date filter.
				await using var cmd = new SqlCommand(check.Sql, cn) { CommandTimeout = 60 };
				cmd.Parameters.AddWithValue("@from", from); cmd.Parameters.AddWithValue("@to", to);
				await using var reader = await cmd.ExecuteReaderAsync(token);
				while (await reader.ReadAsync(token)) values.Add(Convert.ToString(reader.GetValue(0)) ?? "");
				// TOP 200 caps each check at 200 codes, and they are joined into a single line.
				if (values.Count > 0) { found += values.Count; ExternalResults.Add($"{check.Name}：{string.Join("、", values)}"); }
			}
			catch (Exception ex) { ExternalResults.Add($"{check.Name}：当前版本无法检查（{ex.Message}）"); }
		}
		// Added only when no check returned any row, which includes the case where every check
		// failed.
		if (found == 0) ExternalResults.Add($"{from:yyyy-MM-dd} 未查到旧源码规则定义的金额过大资料。");
	}
	/// <summary>
	/// Deletes a sale and its return only when the two header rows mirror each other. Otherwise it
	/// reports both rows' fields and changes nothing.
	/// </summary>
	private async Task DeleteMatchedQuickSalesAsync(SqlConnection cn, long saleNumber, long returnNumber, CancellationToken token)
	{
		// Reads the first sh_xsd row for the number and throws when there is none, so a missing
		// number aborts before any transaction starts.
		async Task<(int Type, string Operator, string Customer, decimal Quantity, decimal Total)> Read(long number)
		{
			await using var cmd = new SqlCommand("SELECT [xlx],RTRIM([ysy]),RTRIM([kh]),[sl],[hj] FROM sh_xsd WHERE [xs#]=@n", cn);
			cmd.Parameters.AddWithValue("@n", number); await using var r = await cmd.ExecuteReaderAsync(token);
			if (!await r.ReadAsync(token)) throw new InvalidOperationException($"未找到单号 {number}。");
			return (r.GetInt32(0), r.GetString(1), r.GetString(2), r.GetDecimal(3), r.GetDecimal(4));
		}
		var sale = await Read(saleNumber); var r = await Read(returnNumber);
		// A match needs sale type 0 and return type 1, the same operator and customer, quantities
		// that cancel, and equal totals. For example, quantities 3 and -3 sum to 0 and pass, but
		// totals of 50 and -50 fail because totals must be equal, not opposite.
		if (sale.Type != 0 || r.Type != 1 || sale.Operator != r.Operator || sale.Customer != r.Customer || sale.Quantity + r.Quantity != 0 || sale.Total != r.Total)
		{ ExternalResults.Add($"条件不符，未删除。销售单：类型={sale.Type} 操作员={sale.Operator} 客户={sale.Customer} 数量={sale.Quantity} 金额={sale.Total}；退货单：类型={r.Type} 操作员={r.Operator} 客户={r.Customer} 数量={r.Quantity} 金额={r.Total}"); return; }
		// The transaction starts only after the match check, so a mismatch never opens one.
		await using var tx = await cn.BeginTransactionAsync(token);
		try
		{
			// Runs as one batch inside tx. It deletes sh_xsdb rows by sxa, zeroes jh on both
			// headers, deletes sh_xsds rows by sx_, and then deletes the headers. Any failure
			// rolls back all four statements.
			await using var cmd = new SqlCommand("DELETE sh_xsdb WHERE sxa IN(@sale,@return); UPDATE sh_xsd SET jh=0 WHERE [xs#] IN(@sale,@return); DELETE sh_xsds WHERE sx_ IN(@sale,@return); DELETE sh_xsd WHERE [xs#] IN(@sale,@return);", cn, tx) { CommandTimeout = 60 };
			cmd.Parameters.AddWithValue("@sale", saleNumber); cmd.Parameters.AddWithValue("@return", returnNumber); await cmd.ExecuteNonQueryAsync(token); await tx.CommitAsync(token);
			ExternalResults.Add($"已删除相互对应的错误销售单 {saleNumber} 和退货单 {returnNumber}。");
		}
		catch { await tx.RollbackAsync(CancellationToken.None); throw; }
	}
	/// <summary>
	/// Returns up to 100 jsptab products matching query by code, barcode or name. splitParentsOnly
	/// takes precedence when both flags are set.
	/// </summary>
	public async Task<IReadOnlyList<PackagingProduct>> SearchPackagingProductsAsync(
		string query,
		bool splitParentsOnly = false,
		bool splitCandidatesOnly = false,
		CancellationToken token = default)
	{
		if (_connectionParameters is null) throw new InvalidOperationException("数据库未连接。");
		await using var cn = await _connectionFactory.CreateConnectionAsync(_connectionParameters, token);
		// Parents are codes that appear as hmh in spcfb with an hzh above 200000000. Candidates
		// are codes that never appear as hmh and lie outside 100000000 to 200000000 inclusive.
		// With neither flag set, no filter applies.
		string typeWhere = splitParentsOnly
			? "[sx#] IN (SELECT [hmh] FROM [spcfb] WHERE [hzh]>200000000)"
			: splitCandidatesOnly
				? "[sx#] NOT IN (SELECT [hmh] FROM [spcfb]) AND ([sx#]<100000000 OR [sx#]>200000000)"
				: "1=1";
		// ISNULL turns null columns into 0 or an empty string, and an empty query matches every
		// row. Exact code or barcode matches sort first, then everything else by code. For
		// example, query 123 lists code 123 before code 41234.
		string sql =
			$"SELECT TOP 100 ISNULL([sx#],0),RTRIM(ISNULL([tm],'')),RTRIM(ISNULL([na],'')),RTRIM(ISNULL([gg],'')),ISNULL([htj],0),ISNULL([lsj],0),ISNULL([hs],0) " +
			$"FROM [jsptab] WHERE {typeWhere} " +
			"AND (@q='' OR CAST([sx#] AS varchar(30)) LIKE '%'+@q+'%' OR RTRIM(ISNULL([tm],'')) LIKE '%'+@q+'%' OR ISNULL([na],'') LIKE '%'+@q+'%') " +
			"ORDER BY CASE WHEN CAST([sx#] AS varchar(30))=@q OR RTRIM(ISNULL([tm],''))=@q THEN 0 ELSE 1 END,[sx#]";
		await using var cmd = new SqlCommand(sql, cn);
		// A null query is treated as an empty string, and surrounding spaces are removed before
		// matching.
		cmd.Parameters.AddWithValue("@q", (query ?? "").Trim());
		var result = new List<PackagingProduct>();
		await using var rd = await cmd.ExecuteReaderAsync(token);
		// Convert calls read the numeric columns whatever their stored numeric type.
		while (await rd.ReadAsync(token))
			result.Add(new PackagingProduct(
				Convert.ToInt64(rd.GetValue(0)), Convert.ToString(rd[1]) ?? "", Convert.ToString(rd[2]) ?? "", Convert.ToString(rd[3]) ?? "",
				Convert.ToDecimal(rd.GetValue(4)), Convert.ToDecimal(rd.GetValue(5)), Convert.ToInt64(rd.GetValue(6))));
		return result;
	}
	/// <summary>
	/// Lists the products whose codes appear as hzh for parentCode in spcfb, ordered by code. An
	/// unknown parent yields an empty list.
	/// </summary>
	public async Task<IReadOnlyList<PackagingProduct>> LoadSplitChildrenAsync(long parentCode, CancellationToken token = default)
	{
		if (_connectionParameters is null) throw new InvalidOperationException("数据库未连接。");
		await using var cn = await _connectionFactory.CreateConnectionAsync(_connectionParameters, token);
		const string sql=
			"SELECT [sx#],RTRIM([tm]),RTRIM([na]),RTRIM([gg]),[htj],[lsj],[hs] FROM [jsptab] WHERE [sx#] IN(SELECT [hzh] FROM [spcfb] WHERE [hmh]=@p) ORDER BY [sx#]";
		await using var cmd=new SqlCommand(sql,cn); cmd.Parameters.AddWithValue("@p",parentCode);
		var result=new List<PackagingProduct>(); await using var rd=await cmd.ExecuteReaderAsync(token);
		while(await rd.ReadAsync(token)) result.Add(new PackagingProduct(rd.GetInt32(0),Convert.ToString(rd[1])??"",Convert.ToString(rd[2])??"",Convert.ToString(rd[3])??"",Convert.ToDecimal(rd[4]),Convert.ToDecimal(rd[5]),Convert.ToInt64(rd[6])));
		return result;
	}
	/// <summary>
	/// Validates the inputs, then in one transaction copies the parent row to a new code in its
	/// supplier's package range, rewrites the original row, and links the new code to the child in
	/// spcfb.
	/// </summary>
	public async Task<string> CreatePackageAsync(string parentBarcode, string childBarcode, decimal quantity, CancellationToken token = default)
	{
		if (_connectionParameters is null) throw new InvalidOperationException("数据库未连接。");
		if (string.IsNullOrWhiteSpace(parentBarcode)||string.IsNullOrWhiteSpace(childBarcode)) throw new InvalidOperationException("请输入母条码和子条码。");
		if (parentBarcode.Trim()==childBarcode.Trim()) throw new InvalidOperationException("母条码和子条码不能相同。");
		// The accepted quantity range is greater than 0 up to and including 100.
		if (quantity<=0||quantity>100) throw new InvalidOperationException("包内量必须大于0且不能超过100。");
		await using var cn=await _connectionFactory.CreateConnectionAsync(_connectionParameters,token);
		await using var tx=await cn.BeginTransactionAsync(token);
		try
		{
			// The lookups lock the matched rows until commit or rollback. A missing barcode
			// throws, which rolls back the empty transaction.
			var parent=await ReadPackagingProductAsync(cn,tx,parentBarcode,token) ?? throw new InvalidOperationException("没有找到母条码 "+parentBarcode+"。");
			var child=await ReadPackagingProductAsync(cn,tx,childBarcode,token) ?? throw new InvalidOperationException("没有找到子条码 "+childBarcode+"。");
			// Codes at or above 100000000 are rejected on both sides.
			if (parent.ProductCode>=100000000) throw new InvalidOperationException("该母商品已经是打包商品。");
			if (child.ProductCode>=100000000) throw new InvalidOperationException("所选子商品已经是母商品或拆分子商品。");
			// Returns 1 if the parent is already a child in spcfb, 2 if jkcxtab has a ks# row for
			// it with nonzero yl, and otherwise 0. The first condition wins.
			await using var check=new SqlCommand("IF EXISTS(SELECT 1 FROM spcfb WHERE hzh=@p) SELECT 1 ELSE IF EXISTS(SELECT 1 FROM jkcxtab WHERE ks#=@p AND yl<>0) SELECT 2 ELSE SELECT 0",cn,tx);
			check.Parameters.AddWithValue("@p",parent.ProductCode);
			int c=Convert.ToInt32(await check.ExecuteScalarAsync(token));
			if(c==1) throw new InvalidOperationException("母商品已经是其他打包关系的子商品，不能打包。");
			if(c==2) throw new InvalidOperationException("母商品还有库存，请先将库存处理为0后再打包。");
			// For example, SupplierCode 25 gives a base of 100000000 + 250000 = 100250000, and the
			// new code is searched strictly between 100250000 and 100260000.
			long baseCode=100000000L+parent.SupplierCode*10000L;
			// UPDLOCK,HOLDLOCK keeps the range locked until the transaction ends, so concurrent
			// packaging for the same supplier waits. When the range is empty, ISNULL returns the
			// base.
			await using var nextCmd=new SqlCommand("SELECT ISNULL(MAX([sx#]),@b) FROM jsptab WITH(UPDLOCK,HOLDLOCK) WHERE [sx#]>@b AND [sx#]<@e",cn,tx);
			nextCmd.Parameters.AddWithValue("@b",baseCode);nextCmd.Parameters.AddWithValue("@e",baseCode+10000);
			// If the current maximum is 100250003, the new code is 100250004. An empty range gives
			// base + 1.
			long package=Convert.ToInt64(await nextCmd.ExecuteScalarAsync(token))+1;
			// The parent row is copied into the temp table before it is updated, so the copy keeps
			// the original barcode. The original gets hw set to the old barcode followed by the
			// new code, tm set to its own code, and bzt set to 63. The copy then receives the new
			// code and is inserted.
			string copy=
				"SELECT * INTO #jw_pack FROM jsptab WHERE [sx#]=@parent; "+
				"UPDATE jsptab SET [hw]=RTRIM([tm])+'->'+CAST(@package AS varchar(20)),[tm]=CAST([sx#] AS varchar(30)),[bzt]=63 WHERE [sx#]=@parent; "+
				"UPDATE #jw_pack SET [sx#]=@package; INSERT INTO jsptab SELECT * FROM #jw_pack;";
			await using var copyCmd=new SqlCommand(copy,cn,tx);
			copyCmd.Parameters.AddWithValue("@parent",parent.ProductCode);copyCmd.Parameters.AddWithValue("@package",package);
			await copyCmd.ExecuteNonQueryAsync(token);
			// The relation carries the child's purchase and retail prices.
			await InsertPackageRelationAsync(cn,tx,package,child.ProductCode,quantity,child.PurchasePrice,child.RetailPrice,token);
			await tx.CommitAsync(token);
			return $"打包成功：{parent.Name.Trim()} → {child.Name.Trim()}，包内量 {quantity}，新母货号 {package}";
		}
		catch{await tx.RollbackAsync(CancellationToken.None);throw;}
	}
	/// <summary>
	/// The split child gets code 200000000 plus its original code. For example, 12345 becomes
	/// 200012345.
	/// </summary>
	public async Task<string> CreateSplitAsync(PackagingProduct parent, PackagingProduct child, bool preserveOriginal, CancellationToken token = default)
	{
		if (_connectionParameters is null) throw new InvalidOperationException("数据库未连接。");
		if (parent.ProductCode == child.ProductCode) throw new InvalidOperationException("母商品和子商品不能相同。");
		if (child.ProductCode > 200000000) throw new InvalidOperationException("该商品已经是拆分子商品。");
		long newChildCode = 200000000 + child.ProductCode;
		await using var cn = await _connectionFactory.CreateConnectionAsync(_connectionParameters, token);
		await using var tx = await cn.BeginTransactionAsync(token);
		try
		{
			// Rejects the request when the parent already links to either the old or the new child
			// code.
			await using var exists = new SqlCommand("SELECT COUNT(1) FROM spcfb WHERE hmh=@m AND hzh IN(@old,@new)", cn, tx);
			exists.Parameters.AddWithValue("@m", parent.ProductCode);
			exists.Parameters.AddWithValue("@old", child.ProductCode);
			exists.Parameters.AddWithValue("@new", newChildCode);
			if (Convert.ToInt32(await exists.ExecuteScalarAsync(token)) > 0) throw new InvalidOperationException("该拆分关系已经存在。");

			// With preserveOriginal, the original row keeps its code but gets hw set to its old
			// code and tm set to its code text, and a copy is inserted under the new code. Without
			// it, the row is renumbered in place.
			string sql = preserveOriginal
				? "SELECT * INTO #jw_split FROM jsptab WHERE [sx#]=@old; UPDATE jsptab SET [hw]=@old,[tm]=CAST([sx#] AS varchar(30)) WHERE [sx#]=@old; UPDATE #jw_split SET [hw]=@old,[sx#]=@new; INSERT INTO jsptab SELECT * FROM #jw_split;"
				: "UPDATE jsptab SET [hw]=@old,[sx#]=@new WHERE [sx#]=@old;";
			await using var change = new SqlCommand(sql, cn, tx);
			change.Parameters.AddWithValue("@old", child.ProductCode);
			change.Parameters.AddWithValue("@new", newChildCode);
			// A zero affected count is treated as the child row being absent, and the transaction
			// is rolled back.
			if (await change.ExecuteNonQueryAsync(token) == 0) throw new InvalidOperationException("子商品资料不存在或已变化。");

			// Split relations are stored with quantity 1 and both prices set to 0.
			await InsertPackageRelationAsync(cn, tx, parent.ProductCode, newChildCode, 1, 0, 0, token);
			await tx.CommitAsync(token);
			return "拆分关系建立成功：" + parent.Name.Trim() + " → " + child.Name.Trim();
		}
		catch
		{
			await tx.RollbackAsync(CancellationToken.None);
			throw;
		}
	}
	/// <summary>
	/// Deletes one split relation and undoes the child's renumbering. Codes below 200000000 are
	/// refused, while exactly 200000000 passes.
	/// </summary>
	public async Task<string> RemoveSplitAsync(long parentCode, long childCode, CancellationToken token = default)
	{
		if (_connectionParameters is null) throw new InvalidOperationException("数据库未连接。");
		if (childCode < 200000000) throw new InvalidOperationException("所选商品不是拆分子商品。");
		await using var cn = await _connectionFactory.CreateConnectionAsync(_connectionParameters, token);
		await using var tx = await cn.BeginTransactionAsync(token);
		try
		{
			await using var del = new SqlCommand("DELETE FROM spcfb WHERE hmh=@m AND hzh=@c", cn, tx);
			del.Parameters.AddWithValue("@m", parentCode);
			del.Parameters.AddWithValue("@c", childCode);
			// Exactly one relation row must be deleted, or everything rolls back.
			if (await del.ExecuteNonQueryAsync(token) != 1) throw new InvalidOperationException("拆分关系不存在或已经被删除。");
			// For example, 200012345 maps back to 12345.
			long original = childCode - 200000000;
			await using var check = new SqlCommand("SELECT COUNT(1) FROM jsptab WHERE [sx#]=@old", cn, tx);
			check.Parameters.AddWithValue("@old", original);
			// If a row with the original code still exists, its tm is restored from the split row
			// and the split row is deleted. Otherwise the split row is renumbered back and its hw
			// is set to 0.
			bool restored = Convert.ToInt32(await check.ExecuteScalarAsync(token)) > 0;
			await using var restore = new SqlCommand(
				restored ? "UPDATE o SET o.[tm]=c.[tm] FROM jsptab o JOIN jsptab c ON c.[sx#]=@child WHERE o.[sx#]=@old; DELETE FROM jsptab WHERE [sx#]=@child" : "UPDATE jsptab SET [sx#]=@old,[hw]=0 WHERE [sx#]=@child", cn, tx);
			restore.Parameters.AddWithValue("@old", original);
			restore.Parameters.AddWithValue("@child", childCode);
			await restore.ExecuteNonQueryAsync(token);
			await tx.CommitAsync(token);
			return "拆分关系已删除。";
		}
		catch
		{
			await tx.RollbackAsync(CancellationToken.None);
			throw;
		}
	}
	/// <summary>
	/// Finds the first jsptab row whose trimmed barcode equals the trimmed input, or returns null
	/// when there is none. The lock hints make the row stay locked for the lifetime of tx.
	/// </summary>
	private static async Task<PackagingProduct?> ReadPackagingProductAsync(SqlConnection cn, SqlTransaction? tx, string barcode, CancellationToken token)
	{
		await using var cmd=new SqlCommand(
			"SELECT TOP 1 [sx#],RTRIM([tm]),RTRIM([na]),RTRIM([gg]),[htj],[lsj],[hs] FROM jsptab WITH(UPDLOCK,HOLDLOCK) WHERE RTRIM([tm])=@tm",cn,tx);
		cmd.Parameters.AddWithValue("@tm",barcode.Trim());
		await using var rd=await cmd.ExecuteReaderAsync(token);
		if(!await rd.ReadAsync(token))return null;
		return new PackagingProduct(rd.GetInt32(0),Convert.ToString(rd[1])??"",Convert.ToString(rd[2])??"",Convert.ToString(rd[3])??"",Convert.ToDecimal(rd[4]),Convert.ToDecimal(rd[5]),Convert.ToInt64(rd[6]));
	}
	/// <summary>
	/// Builds an INSERT that uses only those spcfb columns that have a value mapped to them.
	/// </summary>
	private static async Task InsertPackageRelationAsync(SqlConnection cn,SqlTransaction tx,long parent,long child,decimal quantity,decimal purchasePrice,decimal retailPrice,CancellationToken token)
	{
		// Column names come from syscolumns when the connection reports IsLegacy, and from
		// sys.columns otherwise, in the table's column order in both cases.
		string metadata=cn.IsLegacy ? "SELECT name FROM dbo.syscolumns WHERE id=OBJECT_ID('spcfb') ORDER BY colid" : "SELECT name FROM sys.columns WHERE object_id=OBJECT_ID('spcfb') ORDER BY column_id";
		await using var schema=new SqlCommand(metadata,cn,tx);
		var columns=new List<string>();
		await using(var rd=await schema.ExecuteReaderAsync(token))
			while(await rd.ReadAsync(token)){
				string? extracted=Convert.ToString(rd.GetValue(0))?.Trim();
				if(!string.IsNullOrEmpty(extracted))columns.Add(extracted!);
			}
		// Matching is case-insensitive. The purchase price fills both jde and njj, and the retail
		// price fills both sde and nsj.
		var values=new Dictionary<string,object?>(StringComparer.OrdinalIgnoreCase){
			["hmh"]=parent,["hzh"]=child,["zll"]=quantity,["jde"]=purchasePrice,["sde"]=retailPrice,["njj"]=purchasePrice,["nsj"]=retailPrice};
		// Keeps the table's column order and skips columns that have no mapped value.
		string[] used=columns.Where(values.ContainsKey).ToArray();
		// hmh, hzh and zll are required. Without any of them the insert is refused.
		if(!used.Contains("hmh",StringComparer.OrdinalIgnoreCase)||!used.Contains("hzh",StringComparer.OrdinalIgnoreCase)||!used.Contains("zll",StringComparer.OrdinalIgnoreCase))
			throw new InvalidOperationException("当前 spcfb 表结构不受支持。");
		// For example, columns hmh, hzh, zll and jde produce INSERT INTO spcfb
		// ([hmh],[hzh],[zll],[jde]) VALUES (@p0,@p1,@p2,@p3).
		string sql=$"INSERT INTO spcfb ({string.Join(',',used.Select(x=>"["+x+"]"))}) VALUES ({string.Join(',',used.Select((_,i)=>$"@p{i}"))})";
		await using var cmd=new SqlCommand(sql,cn,tx);
		for(int i=0;i<used.Length;i++)cmd.Parameters.AddWithValue($"@p{i}",values[used[i]]);
		await cmd.ExecuteNonQueryAsync(token);
	}

	/// <summary>
	/// Passes the three price flags to _importService and shows its returned text as StatusMessage.
	/// An exception becomes a failure message, and IsBusy is cleared in every case.
	/// </summary>
	public async Task ProcessPricesAsync(CancellationToken cancellationToken = default)
	{
		if (!IsConnected || _connectionParameters == null)
		{
			StatusMessage = "数据库未连接。";
			return;
		}

		IsBusy = true;
		try
		{
			await using var connection = await _connectionFactory.CreateConnectionAsync(
				_connectionParameters,
				cancellationToken);
			StatusMessage = await _importService.ProcessPricesAsync(
				connection,
				ProcessRetailPrice,
				ProcessMemberPrice,
				TruncatePrices,
				cancellationToken);
		}
		catch (Exception ex)
		{
			StatusMessage = "价格处理失败：" + ex.Message;
		}
		finally
		{
			IsBusy = false;
		}
	}
	/// <summary>
	/// Copies the selected store's server and name, and shows the connection settings only when the
	/// store is known to be unreachable and its status is not the no-database text. It then
	/// connects automatically unless stores are being probed or the store is known to be
	/// unreachable, so a null IsReachable still connects.
	/// </summary>
	partial void OnSelectedStoreChanged(SolnetixConnectionInfo? value)
	{
		if (value == null)
		{
			return;
		}

		Server = value.Server;
		StoreName = value.StoreName;
		IsConnectionSettingsVisible = value.IsReachable == false && value.ConnectionStatus != "无数据库";
		if (!_isProbingStores && value.IsReachable != false)
		{
			// Started without awaiting, so the handler returns immediately.
			_ = ConnectSelectedStoreAsync();
		}
	}


	/// <summary>
	/// Without permission, the backing field is set directly so this handler does not run again,
	/// and the raised change notification clears the checkbox in the UI.
	/// </summary>
	partial void OnImportNewProductOrderChanged(bool value)
	{
		if (value && !CanImportNewProductOrder)
		{
			importNewProductOrder = false;
			OnPropertyChanged(nameof(ImportNewProductOrder));
			StatusMessage = "当前操作员没有“导新品单”权限，请联系总管在全局权限参数中设置。";
			return;
		}
		// Runs for both true and false once permission is confirmed. Options reload only when
		// connection parameters exist.
		SupplierNumber = string.Empty;
		OnPropertyChanged(nameof(SupplierFieldTitle));
		if (_connectionParameters != null)
		{
			_ = LoadBasicOptionsAsync();
		}
	}

	/// <summary>
	/// For example, a value of 42 shows a button text ending in 42%.
	/// </summary>
	partial void OnUpdateProgressChanged(int value) => UpdateButtonText = $"正在下载 {value}%";
}

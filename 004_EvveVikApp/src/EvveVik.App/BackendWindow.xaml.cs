/*
 * Provides a back-office window with three tools that share one view model, which supplies store,
 * employee number and a fresh SQL connection for each operation. The first tool searches promotion
 * targets, collects them in an in-memory table, and submits promotion records to xltjb in a single
 * transaction; in full-store discount mode it also writes the discount into the target tables. The
 * second tool lists the submitted records and soft-deletes them. The third tool manages the
 * category tree in jlqtab, where a code's digit count sets its level. Each grid reload replaces
 * its item source, so cached selections are cleared or re-resolved afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EvveVik.App.ViewModels;
using EvveVik.Application.LegacySql;

namespace EvveVik.App;

public partial class BackendWindow : Window
{
    private readonly MainViewModel vm;
    /// <summary>
    /// Holds the targets picked for the next submit, one row per code and type pair. The row's
    /// discount and quantity are captured when the row is added.
    /// </summary>
    private readonly DataTable selectedTargets = CreateTargetTable();
    public BackendWindow(MainViewModel viewModel)
    {
        vm=viewModel; InitializeComponent(); SelectedTargetGrid.ItemsSource=selectedTargets.DefaultView;
        StartDate.SelectedDate=DateTime.Today; EndDate.SelectedDate=DateTime.Today;
        // The three loads run one after another, and each opens its own connection.
        Loaded+=async (_,_)=>{await SearchTargetsAsync();await RefreshDocumentsAsync();await SearchCategoriesAsync();};
    }
    /// <summary>
    /// Expects PromotionMode to have a selected ComboBoxItem and returns its text, which picks both
    /// the search SQL and the record layout.
    /// </summary>
    private string Mode=> ((ComboBoxItem)PromotionMode.SelectedItem).Content.ToString()!;
    private static DataTable CreateTargetTable(){return new() {Columns={{"编号",typeof(long)},"名称","类型",{"折扣",typeof(decimal)},{"数量",typeof(int)}}};}
    /// <summary>
    /// Trims the keyword and wraps it for a contains-match, so " 12 " becomes "%12%".
    /// </summary>
    private static string Like(string value)=>"%"+value.Trim()+"%";
    private async Task SearchTargetsAsync()
    {
        // Quantity pricing can target single products, counter groups, vendors and categories. The
        // other modes offer only vendors, categories and counter groups. An empty @q returns every
        // row. Vendors are limited to codes 1 to 9999, and categories to lb=1.
        var sql=Mode=="以量定价"
            ? "SELECT CAST([sx#] AS bigint) 编号,RTRIM(na) 名称,N'单品' 类型 FROM jsptab WITH(NOLOCK) WHERE bzt%10<3 AND (@q=N'' OR CAST([sx#] AS nvarchar(30)) LIKE @like OR tm LIKE @like OR na LIKE @like) UNION ALL SELECT CAST(gz AS bigint),RTRIM(ms),N'柜组' FROM jmgtab WITH(NOLOCK) WHERE gz>0 AND (@q=N'' OR CAST(gz AS nvarchar(30)) LIKE @like OR ms LIKE @like) UNION ALL SELECT CAST(bx# AS bigint),RTRIM(mc),N'货商' FROM jbrtab WITH(NOLOCK) WHERE bx#>0 AND bx#<10000 AND (@q=N'' OR CAST(bx# AS nvarchar(30)) LIKE @like OR mc LIKE @like) UNION ALL SELECT CAST(c1 AS bigint),RTRIM(lqm),N'分类' FROM jlqtab WITH(NOLOCK) WHERE lb=1 AND c1>0 AND (@q=N'' OR CAST(c1 AS nvarchar(30)) LIKE @like OR lqm LIKE @like)"
            : "SELECT CAST(bx# AS bigint) 编号,RTRIM(mc) 名称,N'货商' 类型 FROM jbrtab WITH(NOLOCK) WHERE bx#>0 AND bx#<10000 AND (@q=N'' OR CAST(bx# AS nvarchar(30)) LIKE @like OR mc LIKE @like) UNION ALL SELECT CAST(c1 AS bigint),RTRIM(lqm),N'分类' FROM jlqtab WITH(NOLOCK) WHERE lb=1 AND c1>0 AND (@q=N'' OR CAST(c1 AS nvarchar(30)) LIKE @like OR lqm LIKE @like) UNION ALL SELECT CAST(gz AS bigint),RTRIM(ms),N'柜组' FROM jmgtab WITH(NOLOCK) WHERE gz>0 AND (@q=N'' OR CAST(gz AS nvarchar(30)) LIKE @like OR ms LIKE @like)";
        await using var cn=await vm.OpenCurrentConnectionAsync();
        await using var cmd=new SqlCommand(sql,cn){CommandTimeout=20}; cmd.Parameters.AddWithValue("@q",TargetKeyword.Text.Trim()); cmd.Parameters.AddWithValue("@like",Like(TargetKeyword.Text));
        var table=new DataTable(); await using var reader=await cmd.ExecuteReaderAsync(); table.Load(reader); TargetGrid.ItemsSource=table.DefaultView; PromotionStatus.Text=$"找到 {table.Rows.Count} 个对象";
    }
    private async void SearchTargets_Click(object sender,RoutedEventArgs e){try{await SearchTargetsAsync();}catch(Exception ex){MessageBox.Show(ex.Message,"查询失败");}}
    /// <summary>
    /// IsLoaded is false while InitializeComponent sets the first selection, so the early return
    /// skips a query before the window exists. Picked targets are cleared because each mode accepts
    /// different target types.
    /// </summary>
    private async void PromotionMode_Changed(object sender,SelectionChangedEventArgs e)
    {if(!IsLoaded)return;selectedTargets.Clear();await SearchTargetsAsync();await RefreshDocumentsAsync();}
    private void AddTargets_Click(object sender,RoutedEventArgs e)
    {
        // Accepts 0 < discount <= 999, where 80 means 80% of the price. Full-store mode narrows
        // this to at most 100 when submitting.
        if(!decimal.TryParse(Discount.Text,out var discount)||discount<=0||discount>999){MessageBox.Show("请输入正确折扣，例如80表示八折。","折扣错误");return;}
        if(!int.TryParse(Quantity.Text,out var quantity)||quantity<1||quantity>20){MessageBox.Show("数量必须为1至20。","数量错误");return;}
        // The current discount and quantity go to every selected row. A row whose code and type
        // are already listed is skipped and keeps its earlier values. Type is part of the key
        // because a vendor and a category can share a number.
        foreach(DataRowView view in TargetGrid.SelectedItems)
        {
            var code=Convert.ToInt64(view["编号"]);var type=Convert.ToString(view["类型"]);
            if(!selectedTargets.AsEnumerable().Any(x=>x.Field<long>("编号")==code&&x.Field<string>("类型")==type))
                selectedTargets.Rows.Add(code,Convert.ToString(view["名称"]),type,discount,quantity);
        }
    }
    /// <summary>
    /// The selection is copied to an array first, because removing rows changes SelectedItems
    /// during the loop.
    /// </summary>
    private void RemoveTarget_Click(object sender,RoutedEventArgs e){foreach(DataRowView view in SelectedTargetGrid.SelectedItems.Cast<DataRowView>().ToArray())selectedTargets.Rows.Remove(view.Row);}
    private DateTime ReadDate(DatePicker date,TextBox time,string name)
    {if(date.SelectedDate is null||!TimeSpan.TryParse(time.Text,out var t))throw new InvalidOperationException(name+"日期或时间格式不正确。");return date.SelectedDate.Value.Date+t;}
    /// <summary>
    /// Gives one character per weekday from Monday to Sunday, so Monday and Friday checked gives
    /// "1000100".
    /// </summary>
    private string WeekFlags=>string.Concat(new CheckBox[]{Mon,Tue,Wed,Thu,Fri,Sat,Sun}.Select(x=>x.IsChecked==true?"1":"0"));
    private async void SubmitPromotion_Click(object sender,RoutedEventArgs e)
    {
        try
        {
            if(selectedTargets.Rows.Count==0)throw new InvalidOperationException("请先查询并加入促销对象。");
            if(!decimal.TryParse(Threshold.Text,out var threshold)||threshold<0)throw new InvalidOperationException("满额金额不正确。");
            var start=ReadDate(StartDate,StartTime,"开始"); var end=ReadDate(EndDate,EndTime,"结束"); if(end<=start)throw new InvalidOperationException("结束时间必须晚于开始时间。");
            if(MessageBox.Show($"确认提交“{Mode}”？\n开始：{start}\n结束：{end}\n对象：{Math.Max(1,selectedTargets.Rows.Count)} 个","确认提交",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;
            // All updates and inserts for one submit share this transaction. Any failure rolls
            // back every row of it.
            await using var cn=await vm.OpenCurrentConnectionAsync(); await using var tx=await cn.BeginTransactionAsync();
            try
            {
                // Full-store mode writes each target's discount into its own table, then inserts a
                // single promotion record with no target. The other modes insert one record per
                // target.
                if(Mode=="全场折扣"){foreach(DataRow row in selectedTargets.Rows)await ApplyFullDiscountAsync(cn,tx,row); await InsertPromotionAsync(cn,tx,null,start,end,threshold);}
                else foreach(DataRow row in selectedTargets.Rows)await InsertPromotionAsync(cn,tx,row,start,end,threshold);
                // The picked targets are cleared only after a successful commit, so a failed
                // submit keeps them for another try.
                await tx.CommitAsync(); PromotionStatus.Text="促销提交成功";selectedTargets.Clear();await RefreshDocumentsAsync();
            }
            catch{await tx.RollbackAsync();throw;}
        }
        catch(Exception ex){MessageBox.Show(ex.Message,"提交失败",MessageBoxButton.OK,MessageBoxImage.Error);}
    }
    /// <summary>
    /// Writes 100 minus the entered discount into a two-digit field inside a packed column:
    /// entering 80 stores 20. With integer division, x/10^9*10^9 keeps the digits from 10^9 up and
    /// x%10^7 keeps the digits below 10^7. The new value is placed between them, times 10^7,
    /// replacing what was there. The table is chosen by type; any type other than vendor or
    /// category goes to counter groups.
    /// </summary>
    private static async Task ApplyFullDiscountAsync(SqlConnection cn,SqlTransaction tx,DataRow row)
    {
        var code=row.Field<long>("编号");var type=row.Field<string>("类型")!;var d=row.Field<decimal>("折扣");
        if(d<=0||d>100)throw new InvalidOperationException("全场折扣必须输入1至100，例如80表示八折。");
        var sold=100-d;
        var sql=type=="货商" ? "UPDATE jbrtab SET tsx=tsx/1000000000*1000000000+@discount*10000000+tsx%10000000 WHERE bx#=@code" : type=="分类" ? "UPDATE jlqtab SET c_=c_/1000000000*1000000000+@discount*10000000+c_%10000000 WHERE lb=1 AND c1=@code" : "UPDATE jmgtab SET xz=xz/1000000000*1000000000+@discount*10000000+xz%10000000 WHERE gz=@code";
        // Zero affected rows means the code no longer exists. The exception rolls back the whole
        // submit.
        await using var cmd=new SqlCommand(sql,cn,tx);cmd.Parameters.AddWithValue("@discount",sold);cmd.Parameters.AddWithValue("@code",code);if(await cmd.ExecuteNonQueryAsync()==0)throw new InvalidOperationException($"{type} {code} 不存在。");
    }
    private async Task InsertPromotionAsync(SqlConnection cn,SqlTransaction tx,DataRow? row,DateTime start,DateTime end,decimal threshold)
    {
        // A null row is the full-store summary record: type is empty and code, discount and
        // quantity are 0.
        var type=row?.Field<string>("类型") ?? ""; var code=row?.Field<long>("编号")??0; var discount=row?.Field<decimal>("折扣")??0; var quantity=row?.Field<int>("数量")??0;
        // The remark is the weekday flags followed by the target name, for example "1000100" plus
        // the name.
        int up1;int bs1;long xx;decimal xs1;decimal h1=0;decimal ts1=0;string ph1=WeekFlags+(row?.Field<string>("名称")??"");
        if(Mode=="全场折扣")
        {
            // Full-store: up1 is 13 for members and 11 otherwise, and bs1 is 0 when special items
            // take part. The threshold is stored as entered.
            up1=MemberCustomer.IsChecked==true?13:11;bs1=SpecialParticipates.IsChecked==true?0:1;xx=0;xs1=threshold;
        }
        else if(Mode=="柜类商折扣")
        {
            // Counter, category and vendor discount: the target type is folded into the object
            // code as group*10^9+code, so vendor 123 becomes 2000000123. The threshold is stored
            // times 100 and the discount times 1000, so 80 becomes 80000.
            up1=16;var group=type=="货商"?2:type=="分类"?1:0;xx=group*1000000000L+code;bs1=RetailCustomer.IsChecked==true?0:1;xs1=threshold*100;h1=discount*1000;
        }
        else
        {
            // Quantity pricing: bs1 encodes the target type as 1 to 6, xx is the raw code, xs1 is
            // the quantity and ts1 is the discount.
            up1=23;bs1=type=="单品"?1:type=="柜组"?2:type=="货商"?3:type=="分类"?4:type=="分店"?5:6;xx=code;xs1=quantity;ts1=discount;
        }
        // tjc is the next number, MAX+1, or 1 when there is none, within a scope: the same object
        // for type 23, the same code modulo 10^9 for type 16 (so vendor 123 and counter group 123
        // share one counter), and all full-store rows including up1=0 rows for the rest.
        // UPDLOCK,HOLDLOCK keep the scanned range locked until commit, so two submits cannot take
        // the same number.
        var seqSql=up1==23?"SELECT ISNULL(MAX(tjc),0)+1 FROM xltjb WITH(UPDLOCK,HOLDLOCK) WHERE up1=23 AND xx#=@xx":up1==16?"SELECT ISNULL(MAX(tjc),0)+1 FROM xltjb WITH(UPDLOCK,HOLDLOCK) WHERE up1=16 AND xx#%1000000000=@code":"SELECT ISNULL(MAX(tjc),0)+1 FROM xltjb WITH(UPDLOCK,HOLDLOCK) WHERE up1 IN(0,11,13)";
        await using var seq=new SqlCommand(seqSql,cn,tx);seq.Parameters.AddWithValue("@xx",xx);seq.Parameters.AddWithValue("@code",code);
        var sequence=Convert.ToInt32(await seq.ExecuteScalarAsync());
        await using var cmd=new SqlCommand("INSERT INTO xltjb(tjc,xs1,tkh,up1,t0,t1,txg,ph1,fd,bs1,xx#,tj1,th1,q1,h1,ts1,tcz) VALUES(@tjc,@xs1,0,@up1,@t0,@t1,GETDATE(),@ph1,@fd,@bs1,@xx,0,0,0,@h1,@ts1,@operator)",cn,tx);
        // The store number falls back to 1 when no store is selected.
        cmd.Parameters.AddWithValue("@tjc",sequence);cmd.Parameters.AddWithValue("@xs1",xs1);cmd.Parameters.AddWithValue("@up1",up1);cmd.Parameters.AddWithValue("@t0",start);cmd.Parameters.AddWithValue("@t1",end);cmd.Parameters.AddWithValue("@ph1",ph1);cmd.Parameters.AddWithValue("@fd",vm.SelectedStore?.StoreNumber??1);cmd.Parameters.AddWithValue("@bs1",bs1);cmd.Parameters.AddWithValue("@xx",xx);cmd.Parameters.AddWithValue("@h1",h1);cmd.Parameters.AddWithValue("@ts1",ts1);
        // EmployeeNumber must parse as an int. Otherwise the exception rolls back the submit.
        cmd.Parameters.AddWithValue("@operator", int.Parse(vm.EmployeeNumber));
        await cmd.ExecuteNonQueryAsync();
    }
    private async Task RefreshDocumentsAsync()
    {
        await using var cn=await vm.OpenCurrentConnectionAsync();
        // Only types 11, 13, 16 and 23 are listed, so records that delete set to up1=0 disappear
        // from the grid. The newest records come first.
        await using var cmd=new SqlCommand("SELECT tjc 次数,CASE up1 WHEN 11 THEN N'全场折扣-零售' WHEN 13 THEN N'全场折扣-会员' WHEN 16 THEN N'柜类商折扣' WHEN 23 THEN N'以量定价' END 促销类型,up1 类型码,xx# 对象编码,xs1 限额或数量,t0 开始时间,t1 结束时间,txg 制单时间,ph1 备注,fd 分店,tcz 操作员 FROM xltjb WITH(NOLOCK) WHERE up1 IN(11,13,16,23) ORDER BY txg DESC",cn);
        var table=new DataTable();await using var reader=await cmd.ExecuteReaderAsync();table.Load(reader);DocumentGrid.ItemsSource=table.DefaultView;
    }
    private void DocumentGrid_AutoGeneratingColumn(object sender,DataGridAutoGeneratingColumnEventArgs e)
    {if(e.PropertyName is "开始时间" or "结束时间" or "制单时间" && e.Column is DataGridTextColumn c)c.Binding=new System.Windows.Data.Binding(e.PropertyName){StringFormat="yyyy-MM-dd"};}
    private async void RefreshDocuments_Click(object sender,RoutedEventArgs e){try{await RefreshDocumentsAsync();}catch(Exception ex){MessageBox.Show(ex.Message);}}
    private async void DeleteDocument_Click(object sender,RoutedEventArgs e)
    {
        if(DocumentGrid.SelectedItem is not DataRowView row||MessageBox.Show("确定删除所选促销单？","二次确认",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;
        // Deleting is a soft delete that sets up1 and tcz to 0. Type code, sequence and object
        // code together identify the record, since full-store records all have object code 0.
        await using var cn=await vm.OpenCurrentConnectionAsync();await using var cmd=new SqlCommand("UPDATE xltjb SET tcz=0,up1=0 WHERE up1=@up1 AND tjc=@tjc AND xx#=@xx",cn);cmd.Parameters.AddWithValue("@up1",row["类型码"]);cmd.Parameters.AddWithValue("@tjc",row["次数"]);cmd.Parameters.AddWithValue("@xx",row["对象编码"]);await cmd.ExecuteNonQueryAsync();await RefreshDocumentsAsync();
    }
    private async void ClearDiscounts_Click(object sender,RoutedEventArgs e)
    {
        if(MessageBox.Show("将清空全部货商、分类和柜组对象折扣，促销单不删除。确定继续？","危险操作",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;
        await using var cn=await vm.OpenCurrentConnectionAsync();await using var tx=await cn.BeginTransactionAsync();
        // Uses the same packing as ApplyFullDiscountAsync without the discount term, which zeroes
        // the two-digit field on every vendor, counter group and category. The three updates
        // commit together or roll back together.
        try{foreach(var sql in new[]{"UPDATE jbrtab SET tsx=tsx/1000000000*1000000000+tsx%10000000 WHERE bx#>0 AND bx#<10000","UPDATE jmgtab SET xz=xz/1000000000*1000000000+xz%10000000 WHERE gz>0","UPDATE jlqtab SET c_=c_/1000000000*1000000000+c_%10000000 WHERE lb=1"})await new SqlCommand(sql,cn,tx).ExecuteNonQueryAsync();await tx.CommitAsync();MessageBox.Show("对象折扣已清空。");}catch{await tx.RollbackAsync();throw;}
    }
    private async Task SearchCategoriesAsync()
    {
        await using var cn=await vm.OpenCurrentConnectionAsync();
        await using var cmd=new SqlCommand("SELECT CAST(c1 AS varchar(30)) 分类码,RTRIM(lqm) 分类名,RTRIM(ISNULL(lsm,'')) 分类说明 FROM jlqtab WITH(NOLOCK) WHERE lb=1 AND c1>0 AND (@q=N'' OR CAST(c1 AS nvarchar(30)) LIKE @like OR lqm LIKE @like) ORDER BY c1",cn);
        cmd.Parameters.AddWithValue("@q",CategoryKeyword.Text.Trim());cmd.Parameters.AddWithValue("@like",Like(CategoryKeyword.Text));
        // Codes are read as text so their length can give the level. ISNULL ensures the
        // description is never null.
        var rows=new List<CategoryManagerRow>();await using(var rd=await cmd.ExecuteReaderAsync())while(await rd.ReadAsync())rows.Add(CategoryManagerRow.Create(rd.GetString(0).Trim(),rd.GetString(1).Trim(),rd.GetString(2).Trim()));
        // The new rows replace the old ones, so a cached row reference would point at a stale
        // object.
        selectedCategoryRow=null;
        // Ordinal order on the code text puts each child right after its prefix ("1", "12", "123",
        // "2"), which shows the list in tree order.
        CategoryGrid.ItemsSource=rows.OrderBy(x=>x.Code,StringComparer.Ordinal).ToArray();
        // Counts codes per level by length, with 1, 2, 3, 5, 7 and 9 digits for the six levels.
        CategoryStatisticsText.Text=$"共 {rows.Count} 个分类　"+string.Join("　",CategoryCodeLengths.Select((length,index)=>$"{CategoryLevelName(index)} {rows.Count(x=>x.Code.Length==length)}"));
    }
    private async void SearchCategories_Click(object sender,RoutedEventArgs e){await SearchCategoriesAsync();}
    private CategoryManagerRow? selectedCategoryRow;
    /// <summary>
    /// The index of the clicked level column, from 0 to 5. It stays null until one of the first six
    /// columns is clicked.
    /// </summary>
    private int? selectedCategoryLevel;
    private void CategoryGrid_SelectionChanged(object sender,SelectionChangedEventArgs e)
    {
        var row=e.AddedItems.OfType<CategoryManagerRow>().LastOrDefault()??ResolveSelectedCategoryRow();
        if(row is null)return;
        selectedCategoryRow=row;
        UpdateSelectedCategoryText(row);
    }
    private void CategoryGrid_SelectedCellsChanged(object sender,SelectedCellsChangedEventArgs e)
    {
        var column=CategoryGrid.CurrentCell.Column;
        // Only the first six display columns are level columns. Clicking any other column keeps
        // the previous level.
        if(column is not null)
        if(column.DisplayIndex>=0&&column.DisplayIndex<6)selectedCategoryLevel=column.DisplayIndex;
        // Prefers the newly selected cell, then the grid's current cell, then the cached or
        // selected row.
        var row=e.AddedCells.Select(cell=>cell.Item).OfType<CategoryManagerRow>().LastOrDefault()
            ?? CategoryGrid.CurrentCell.Item as CategoryManagerRow
            ?? ResolveSelectedCategoryRow();
        if(row is null)return;
        selectedCategoryRow=row;
        UpdateSelectedCategoryText(row);
    }
    private CategoryManagerRow? ResolveSelectedCategoryRow()
    {
        // The cached row wins, so a row stays chosen after focus moves to the input boxes.
        return selectedCategoryRow
            ?? CategoryGrid.CurrentCell.Item as CategoryManagerRow
            ?? CategoryGrid.CurrentItem as CategoryManagerRow
            ?? CategoryGrid.SelectedItem as CategoryManagerRow;
    }
    private void UpdateSelectedCategoryText(CategoryManagerRow row)
    {
        if(selectedCategoryLevel is not { } level){SelectedCategoryText.Text=$"选中：{row.Code} {row.Name}；请再点击前六列中要增加的层级";return;}
        // The parent prefix has the length of the level above. For example, middle level (index 3,
        // 5 digits) uses a 3-digit prefix, so row "12345" gives parent "123". The top level has no
        // prefix.
        var parentLength=level==0?0:CategoryCodeLengths[level-1];
        if(row.Code.Length<parentLength){SelectedCategoryText.Text="当前分类不能定位"+CategoryLevelName(level)+"的父级";return;}
        var parent=level==0?"全部顶级":row.Code[..parentLength];
        SelectedCategoryText.Text=$"将在 {parent} 范围增加{CategoryLevelName(level)}（当前最大分类码加1）";
    }
    private async void InsertChildCategory_Click(object sender,RoutedEventArgs e)
    {
        var parent=ResolveSelectedCategoryRow();
        if(parent is null){MessageBox.Show("请先在上方选择父分类。","插入下级");return;}
        var name=ChildCategoryNameInput.Text.Trim();
        if(string.IsNullOrWhiteSpace(name)){MessageBox.Show("请输入新下级分类名。","插入下级");ChildCategoryNameInput.Focus();return;}
        if(selectedCategoryLevel is not { } level){MessageBox.Show("请先点击表格的顶、特、大、中、小或子列，确定要增加的层级。","插入");return;}
        var parentLength=level==0?0:CategoryCodeLengths[level-1];
        if(parent.Code.Length<parentLength){MessageBox.Show("当前行无法定位"+CategoryLevelName(level)+"的父级，请选择具有该层级的分类。","无法插入");return;}
        await using var cn=await vm.OpenCurrentConnectionAsync();
        // Serializable isolation, together with the locks below, stops two inserts from computing
        // the same next code.
        await using var tx=await cn.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            var childLength=CategoryCodeLengths[level];
            var parentPrefix=parentLength==0?string.Empty:parent.Code[..parentLength];
            var suffixWidth=childLength-parentLength;
            // Reads every code under the prefix that is at least as long as the new level,
            // including deeper codes, since their digits in that slot also count as used.
            await using var read=new SqlCommand("SELECT CAST(c1 AS varchar(30)) FROM jlqtab WITH(UPDLOCK,HOLDLOCK) WHERE lb=1 AND c1>0 AND LEN(CAST(c1 AS varchar(30)))>=@length AND CAST(c1 AS varchar(30)) LIKE @prefix",cn,tx);
            read.Parameters.AddWithValue("@length",childLength);read.Parameters.AddWithValue("@prefix",parentPrefix+"%");
            // Takes the suffix digits after the prefix within the child length. With parent "123"
            // at middle level, codes 12301, 12305 and 1230507 give suffixes 1, 5 and 5.
            var used=new HashSet<int>();await using(var reader=await read.ExecuteReaderAsync())while(await reader.ReadAsync()){var y=reader.GetString(0).Trim();if(y.Length>=childLength&&y.StartsWith(parentPrefix,StringComparison.Ordinal)&&int.TryParse(y.AsSpan(parentLength,suffixWidth),out var number))used.Add(number);}
            var maxSuffix=(int)Math.Pow(10,suffixWidth)-1;
            // The next suffix is one above the largest used, 6 in that example giving "12306", or
            // 1 when none are used. A 2-digit suffix allows at most 99.
            var nextSuffix=used.Count==0?1:checked(used.Max()+1);
            if(nextSuffix>maxSuffix)throw new InvalidOperationException($"{parentPrefix} 范围的{CategoryLevelName(level)}编号已用完。");
            // The suffix is zero-padded to its width, so 6 with width 2 becomes "06".
            var newCodeText=parentPrefix+nextSuffix.ToString(new string('0',suffixWidth),System.Globalization.CultureInfo.InvariantCulture);
            if(!long.TryParse(newCodeText,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out var newCode))throw new InvalidOperationException("生成的分类码无效。");
            // Declining rolls back and releases the locks taken by the read.
            if(MessageBox.Show($"将增加{CategoryLevelName(level)}：\n\n{newCodeText}  {name}\n\n确定继续吗？","确认插入",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes){await tx.RollbackAsync();return;}
            await using var insert=new SqlCommand("INSERT INTO jlqtab(c1,lqm,lsm,lb) VALUES(@code,@name,@description,1)",cn,tx);
            insert.Parameters.AddWithValue("@code",newCode);insert.Parameters.AddWithValue("@name",name);insert.Parameters.AddWithValue("@description",ChildCategoryDescriptionInput.Text.Trim());
            await insert.ExecuteNonQueryAsync();await tx.CommitAsync();
            ChildCategoryNameInput.Clear();ChildCategoryDescriptionInput.Clear();await SearchCategoriesAsync();
            // After the reload the new row is a new object, so it is found by code, then selected
            // and scrolled into view.
            if(CategoryGrid.ItemsSource is IEnumerable<CategoryManagerRow> rows&&rows.FirstOrDefault(x=>x.Code==newCodeText) is {} inserted){CategoryGrid.SelectedItem=inserted;CategoryGrid.ScrollIntoView(inserted);}
        }
        catch(Exception ex)
        {
            // Errors from the rollback itself are swallowed so that the original message is the
            // one shown.
            try{await tx.RollbackAsync();}catch{}
            MessageBox.Show(ex.Message,"插入失败",MessageBoxButton.OK,MessageBoxImage.Error);
        }
    }
    /// <summary>
    /// The digit count of a category code at each level, from top (index 0) to sub-category (index
    /// 5). Each level's parent is the prefix of the previous length.
    /// </summary>
    private static readonly int[] CategoryCodeLengths={1,2,3,5,7,9};
    private static string CategoryLevelName(int level)=>level switch{0=>"顶级",1=>"特大类",2=>"大类",3=>"中类",4=>"小类",_=>"子类"};
    /// <summary>
    /// Set while saving, because CancelEdit in the finally block can raise CellEditEnding again.
    /// </summary>
    private bool categoryCellSaving;
    private async void CategoryGrid_CellEditEnding(object sender,DataGridCellEditEndingEventArgs e)
    {
        if(categoryCellSaving||e.EditAction!=DataGridEditAction.Commit||e.Row.Item is not CategoryManagerRow row||e.EditingElement is not TextBox editor)return;
        var field=e.Column.Header?.ToString();if(field is not("分类码" or "类名" or "类说明"))return;
        // Cancelling stops the grid from writing the edit into the row object. The value is saved
        // to the database, and the grid is then reloaded from there.
        e.Cancel=true;
        var value=editor.Text.Trim();
        categoryCellSaving=true;
        try
        {
            // A new code must be digits only and have one of the six level lengths.
            if(field=="分类码"&&(!long.TryParse(value,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out _)||!CategoryCodeLengths.Contains(value.Length)))
                throw new InvalidOperationException("分类码必须是 1、2、3、5、7 或 9 位数字。");
            if(field=="类名"&&string.IsNullOrWhiteSpace(value))throw new InvalidOperationException("分类名不能为空。");
            // An unchanged value returns at once. The finally block still cancels the edit and
            // reloads.
            if(field=="分类码"&&value==row.Code||field=="类名"&&value==row.Name||field=="类说明"&&value==row.Description)return;
            await using var cn=await vm.OpenCurrentConnectionAsync();
            await using var tx=await cn.BeginTransactionAsync(IsolationLevel.Serializable);
            if(field=="分类码")
            {
                // With the serializable transaction, the lock on the missing key stops another
                // session inserting that code before this update commits.
                await using var duplicate=new SqlCommand("SELECT TOP 1 1 FROM jlqtab WITH(UPDLOCK,HOLDLOCK) WHERE lb=1 AND c1=@newCode",cn,tx);
                duplicate.Parameters.AddWithValue("@newCode",long.Parse(value,System.Globalization.CultureInfo.InvariantCulture));
                if(await duplicate.ExecuteScalarAsync()!=null) throw new InvalidOperationException("新分类码已经存在。");
            }
            var column=field=="分类码"?"c1":field=="类名"?"lqm":"lsm";
            // The column name comes only from the fixed three-way mapping above, never from user
            // text.
            await using var cmd=new SqlCommand("UPDATE jlqtab SET "+column+"=@value WHERE lb=1 AND c1=@oldCode",cn,tx);
            cmd.Parameters.AddWithValue("@value",field=="分类码"?long.Parse(value,System.Globalization.CultureInfo.InvariantCulture):value);
            cmd.Parameters.AddWithValue("@oldCode",long.Parse(row.Code,System.Globalization.CultureInfo.InvariantCulture));
            // Anything other than exactly one updated row throws. The transaction is then disposed
            // without a commit, so nothing is saved.
            if(await cmd.ExecuteNonQueryAsync()!=1)throw new InvalidOperationException("分类已被其他操作修改，请刷新后重试。");
            // A code change is also carried to products whose dl holds the old code, inside the
            // same transaction.
            if(field=="分类码"){await using var products=new SqlCommand("UPDATE jsptab SET dl=@newCode WHERE dl=@oldCode",cn,tx);products.Parameters.AddWithValue("@newCode",long.Parse(value,System.Globalization.CultureInfo.InvariantCulture));products.Parameters.AddWithValue("@oldCode",long.Parse(row.Code,System.Globalization.CultureInfo.InvariantCulture));await products.ExecuteNonQueryAsync();}
            await tx.CommitAsync();
        }
        catch(Exception ex){MessageBox.Show(ex.Message,"修改失败",MessageBoxButton.OK,MessageBoxImage.Error);}
        finally
        {
            CategoryGrid.CancelEdit(DataGridEditingUnit.Cell);CategoryGrid.CancelEdit(DataGridEditingUnit.Row);
            categoryCellSaving=false;
            await SearchCategoriesAsync();
        }
    }
    private async void DeleteCategory_Click(object sender,RoutedEventArgs e)
    {
        // A code that does not parse, or a declined prompt, ends the method without doing
        // anything.
        if(ResolveSelectedCategoryRow() is not {} row||!long.TryParse(row.Code,out var code)||MessageBox.Show($"确定删除 {row.Code} {row.Name} ？\n\n只有没有商品引用的分类才能删除。","二次确认",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;
        await using var cn=await vm.OpenCurrentConnectionAsync();
        try
        {
            // A category still used by any product's dl is refused before the delete runs.
            await using var used=new SqlCommand("SELECT TOP 1 1 FROM jsptab WHERE dl=@code",cn);used.Parameters.AddWithValue("@code",code);if(await used.ExecuteScalarAsync()!=null)throw new InvalidOperationException("该分类仍有商品使用，不能删除。");
            await using var cmd=new SqlCommand("DELETE FROM jlqtab WHERE lb=1 AND c1=@code",cn);cmd.Parameters.AddWithValue("@code",code);await cmd.ExecuteNonQueryAsync();await SearchCategoriesAsync();
        }
        catch(Exception ex){MessageBox.Show(ex.Message,"删除失败");}
    }
}

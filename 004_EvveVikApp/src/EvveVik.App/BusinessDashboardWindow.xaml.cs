/*
 * Generates report texts from a read-only database query and lets the user edit the thresholds
 * they depend on. Each report button passes a report-type label to Generate, which first copies
 * the three threshold fields into the shared _config, then opens a connection through the view
 * model and hands the service the date, store and config. The report text and alert count are
 * shown, and any failure appears in the status line. Saving writes the same validated config, and
 * exporting writes the shown text to a chosen .txt file.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using EvveVik.App.ViewModels;

namespace EvveVik.App;

public partial class BusinessDashboardWindow:Window
{
    readonly MainViewModel _vm;readonly BusinessDashboardService _service=new();
    DashboardConfig _config=DashboardConfig.Load();bool _busy;
    public BusinessDashboardWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm=vm;
        ReportDate.SelectedDate=DateTime.Today;
        SlowDays.Text=_config.SlowMovingDays.ToString();
        StockoutDays.Text=_config.FastStockoutDays.ToString(CultureInfo.InvariantCulture);
        ExcessDays.Text=_config.ExcessStockDays.ToString(CultureInfo.InvariantCulture);
    }
    async Task Generate(string type)
    {
        // The flag lets only one generation run at a time; clicks made while one is running are
        // ignored.
        if(_busy)return;
        _busy=true;
        StatusText.Text="正在后台只读分析…";
        try
        {
            // Invalid threshold input throws here, so no connection is opened and the message goes
            // to the status line.
            ReadConfig();
            await using var cn=await _vm.OpenCurrentConnectionAsync();
            // With no date picked, today's date is used; with no store selected, store number 0 is
            // used.
            var report=await _service.GenerateAsync(cn,type,ReportDate.SelectedDate??DateTime.Today,_vm.SelectedStore?.StoreNumber??0,_config);
            ReportText.Text=report.Text;
            StatusText.Text=$"{type}生成完成，发现 {report.AlertCount} 项预警。";
        }
        catch(Exception ex){StatusText.Text="生成失败："+ex.Message;}
        finally{_busy=false;}
    }
    async void Daily_Click(object s,RoutedEventArgs e)=>await Generate("日报");
    async void Weekly_Click(object s,RoutedEventArgs e)=>await Generate("周报");
    async void Monthly_Click(object s,RoutedEventArgs e)=>await Generate("月报");
    void ReadConfig()
    {
        if(!int.TryParse(SlowDays.Text,out int slow)||slow<1)throw new InvalidOperationException("滞销天数无效。");
        if(!decimal.TryParse(StockoutDays.Text,out decimal fastOut)||fastOut<0)throw new InvalidOperationException("缺货天数无效。");
        // The excess threshold must be strictly greater than the stockout one: 7 and 30 pass, but
        // 30 and 30 are rejected.
        if(!decimal.TryParse(ExcessDays.Text,out decimal excess)||excess<=fastOut)throw new InvalidOperationException("库存过高天数无效。");
        // Assignment comes only after all three checks pass, so a failed validation leaves _config
        // unchanged.
        _config.SlowMovingDays=slow;_config.FastStockoutDays=fastOut;_config.ExcessStockDays=excess;
    }
    void SaveConfig_Click(object s,RoutedEventArgs e)
    {
        try{ReadConfig();_config.Save();StatusText.Text="配置已保存。";}
        catch(Exception ex){StatusText.Text=ex.Message;}
    }
    async void Export_Click(object s,RoutedEventArgs e)
    {
        // When no report has been generated, nothing is exported.
        if(string.IsNullOrWhiteSpace(ReportText.Text))return;
        var dlg=new Microsoft.Win32.SaveFileDialog{Filter="文本报告 (*.txt)|*.txt",FileName=$"佳为经营报告-{DateTime.Now:yyyyMMdd-HHmmss}.txt"};
        if(dlg.ShowDialog(this)==true){await File.WriteAllTextAsync(dlg.FileName,ReportText.Text);StatusText.Text="已导出："+dlg.FileName;}
    }
}

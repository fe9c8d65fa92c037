using System.Windows;

namespace EvveVik.App;

/// <summary>主窗口“帮助”按钮打开的使用说明。</summary>
public partial class HelpWindow : Window
{
    public HelpWindow()
    {
        InitializeComponent();
        HelpText.Text = """
            1. 登录：选择门店，输入工号后回车，再输入密码登录。密码连续错误 3 次程序会关闭。
               门店连不上时会转到“设置”页，填写数据库密码后点“测试连接”。
            2. 佳为软件：添加或拖入程序/快捷方式，设置自动登录的工号和密码；单击图标启动，拖动图标排序。
            3. 资料导入：先选货商（或新品单）、分类和柜组，再选择或拖入 Excel/CSV 文件，确认后导入；
               导入后可撤销本次导入。“生成导入模板”会把模板放到桌面。
            4. 参数：悬浮图标透明度、本程序和电脑空闲自动锁定的分钟数、副管权限等，改完点“保存参数”。
            5. 锁定：单击悬浮图标或按 Ctrl+Alt+J 锁定，本程序和已启动的佳为软件一起隐藏；
               再次单击悬浮图标并输入当前工号密码解锁。
            6. 数据库维护：总管可查看维护记录、备份与恢复本程序数据、打开数据库维护窗口。
            7. 切换账号：回到登录页，换工号或门店重新登录。
            """;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}

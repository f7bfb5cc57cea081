using System.Drawing;
using System.Windows.Forms;

namespace ValmeTo.Windows.Services;

/// <summary>
/// The icon in the notification area that keeps the app reachable while its window is hidden.
/// </summary>
public sealed class TrayIconService : IDisposable
{
    private readonly NotifyIcon _icon;

    public TrayIconService(Action showWindow, Action toggleConnection, Action exitApp, Func<bool> isConnected)
    {
        var connectItem = new ToolStripMenuItem("一键连接", null, (_, _) => toggleConnection());
        var menu = new ContextMenuStrip();
        menu.Items.Add("显示主界面", null, (_, _) => showWindow());
        menu.Items.Add(connectItem);
        menu.Items.Add("退出", null, (_, _) => exitApp());
        // The connection changes while the menu is closed, so its text is read as it opens.
        menu.Opening += (_, _) => connectItem.Text = isConnected() ? "断开连接" : "一键连接";
        _icon = new NotifyIcon { Icon = SystemIcons.Application, Text = "ValmeTo", ContextMenuStrip = menu, Visible = true };
        _icon.DoubleClick += (_, _) => showWindow();
    }

    public void Dispose()
    {
        // Hidden first, or the icon lingers in the notification area until the mouse passes over it.
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}

/*
 * The main window: shows and saves this computer's code and name, opens the calibration, server
 * and test-booking dialogs and stores what each hands back. While it is open, a timer uploads the
 * pending records over the saved connection, once it is registered, on one long-lived ServerSync;
 * a failure shows in the status line and waits for the next tick.
 */
using PiCollector.Core;

namespace PiCollector.App;

internal sealed class MainForm : Form
{
    private readonly LocalStore store;
    private readonly ServerSync sync = new();
    private readonly Label status;
    private CollectorConfig config;

    public MainForm(LocalStore store)
    {
        this.store = store;
        config = store.LoadConfig();
        Text = "Pi 采集端";
        Size = new Size(580, 420);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Microsoft YaHei UI", 10);
        BackColor = Color.White;

        var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), FlowDirection = FlowDirection.TopDown, WrapContents = false };
        Controls.Add(layout);
        layout.Controls.Add(new Label { Text = "电脑编号", AutoSize = true, Margin = new Padding(0, 0, 0, 3) });
        var code = new TextBox { Text = config.DeviceCode, Width = 520 };
        layout.Controls.Add(code);
        layout.Controls.Add(new Label { Text = "电脑名称", AutoSize = true, Margin = new Padding(0, 12, 0, 3) });
        var name = new TextBox { Text = config.DeviceName, Width = 520 };
        layout.Controls.Add(name);
        var save = new Button { Text = "保存", AutoSize = true, Margin = new Padding(0, 12, 0, 18) };
        save.Click += (_, _) => Apply(config with { DeviceCode = code.Text.Trim(), DeviceName = name.Text.Trim() }, "已保存电脑编号和名称。");
        layout.Controls.Add(save);

        var actions = new FlowLayoutPanel { AutoSize = true };
        var calibrate = new Button { Text = "按钮校准", AutoSize = true };
        calibrate.Click += (_, _) =>
        {
            using var dialog = new CalibrationForm(config);
            if (dialog.ShowDialog(this) == DialogResult.OK) Apply(dialog.Result, "已保存按钮校准。");
        };
        var server = new Button { Text = "连接管理后台", AutoSize = true };
        server.Click += (_, _) =>
        {
            using var dialog = new ServerForm(store, config);
            dialog.ShowDialog(this);
            config = dialog.Config;
        };
        var test = new Button { Text = "预约一次定时测试", AutoSize = true };
        test.Click += (_, _) =>
        {
            using var dialog = new TestScheduleForm(config.PendingTest);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            Apply(config with { PendingTest = dialog.SelectedTest }, dialog.SelectedTest is { } booked
                ? $"已预约测试：{CollectionSchedule.Display(booked.At)}（北京时间）。"
                : "已取消预约的测试。");
        };
        actions.Controls.AddRange([calibrate, server, test]);
        layout.Controls.Add(actions);
        status = new Label { Text = "数据保存在 " + store.Root, AutoSize = true, MaximumSize = new Size(520, 0), Margin = new Padding(0, 18, 0, 0) };
        layout.Controls.Add(status);

        var timer = new System.Windows.Forms.Timer { Interval = 30_000, Enabled = true };
        var syncing = false;
        timer.Tick += async (_, _) =>
        {
            if (syncing) return;
            syncing = true;
            try
            {
                if (store.LoadConnection() is { Registered: true } connection)
                {
                    var count = await sync.Sync(store, config, connection, false);
                    status.Text = $"自动同步正常，本次上传 {count} 条记录。";
                }
            }
            catch (Exception ex)
            {
                status.Text = "自动同步未完成，稍后重试：" + ex.Message;
            }
            finally
            {
                syncing = false;
            }
        };
        FormClosed += (_, _) =>
        {
            timer.Dispose();
            sync.Dispose();
        };
    }

    /// <summary>
    /// Saves the config, which Validate checks first; a refusal keeps the previous one and shows
    /// why.
    /// </summary>
    private void Apply(CollectorConfig next, string message)
    {
        try
        {
            store.SaveConfig(next);
            config = next;
            status.Text = message;
        }
        catch (ArgumentException ex)
        {
            MessageBox.Show(ex.Message, "无法保存");
        }
    }
}

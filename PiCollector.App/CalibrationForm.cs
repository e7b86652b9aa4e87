/*
 * Lets the user record four button positions as fractions of a captured window image, or reset
 * them to defaults, and exposes the edited CollectorConfig through Result. Each step button hides
 * the dialog, prepares and captures the target window, then opens PointPicker modally on the
 * screenshot. A confirmed click becomes a RelativePoint, which is merged into Result together with
 * the window size at capture time. Result is replaced by with-copies on every change, so the
 * caller reads it after the dialog closes.
 */
using PiCollector.Core;

namespace PiCollector.App;

internal sealed class CalibrationForm : Form
{
    /// <summary>
    /// Starts as the passed config and is reassigned by each successful step or by the restore
    /// button, even if the dialog is later cancelled.
    /// </summary>
    public CollectorConfig Result { get; private set; }

    public CalibrationForm(CollectorConfig config)
    {
        Result = config;
        Text = "按钮校准 · 仅选择位置，不执行点击";
        Size = new Size(620, 440);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Microsoft YaHei UI", 10);
        BackColor = Color.White;

        var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), FlowDirection = FlowDirection.TopDown, WrapContents = false };
        Controls.Add(layout);
        layout.Controls.Add(new Label
        {
            Text = "默认位置通常可直接使用。只有按钮定位失败时才需要校准。\n取图会自动最大化 Pi Desktop。每一步：手动切换 Pi App 到指定页面 → 点击取图 → 在截图上点按钮中心。",
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 18),
        });

        foreach (var (key, text) in new[]
        {
            ("app", "0. 左侧栏：选择 Pi App 文字或手机图标"),
            ("menu", "1. 首页：选择左上角 ≡ 菜单"),
            ("back", "2. 菜单页：选择左上角 ← 返回"),
            ("green", "3. 首页：选择右侧绿色闪电"),
        })
        {
            var button = new Button { Text = text, Width = 550, Height = 42, Margin = new Padding(0, 0, 0, 10) };
            button.Click += async (_, _) =>
            {
                // Turning the dialog transparent first, then waiting 400 ms, keeps it out of the
                // captured image without ending its modal loop, as Hide() would; the finally block
                // always makes it opaque again, including after a cancelled pick or an error.
                Opacity = 0;
                try
                {
                    await Task.Delay(400);
                    var target = NativeWindow.Find();
                    target.Focus();
                    // Runs off the UI thread so the dialog's message loop keeps running while this
                    // awaits; CancellationToken.None means this preparation cannot be cancelled
                    // from here.
                    await Task.Run(() => target.PrepareForCollection(CancellationToken.None));
                    var bounds = target.Bounds();
                    // Declared before picker, so picker is disposed first and the bitmap it
                    // displays outlives it.
                    using var shot = target.Capture();
                    using var picker = new PointPicker(shot, text);
                    if (picker.ShowDialog() != DialogResult.OK)
                    {
                        return;
                    }
                    // The stamped size is the window size at capture time, so the stored fractions
                    // are tied to that size.
                    Result = Result.ForWindow(bounds.Width, bounds.Height) with
                    {
                        CalibrationWidth = bounds.Width,
                        CalibrationHeight = bounds.Height,
                    };
                    // Only the app point leaves UseCalibratedPositions unchanged; any key other
                    // than app, menu and back falls to the green arm.
                    Result = key switch
                    {
                        "app" => Result with { PiAppPoint = picker.Selected },
                        "menu" => Result with { MenuPoint = picker.Selected, UseCalibratedPositions = true },
                        "back" => Result with { BackPoint = picker.Selected, UseCalibratedPositions = true },
                        _ => Result with { GreenPoint = picker.Selected, UseCalibratedPositions = true },
                    };
                    button.Text = text + "  ✓";
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "无法取得窗口截图");
                }
                finally
                {
                    Opacity = 1;
                    Activate();
                }
            };
            layout.Controls.Add(button);
        }

        var actions = new FlowLayoutPanel { AutoSize = true };
        var auto = new Button { Text = "恢复自动定位", AutoSize = true };
        auto.Click += (_, _) =>
        {
            // A fresh CollectorConfig supplies the default menu, back and green points, while the
            // app point is cleared to null; the message asks the user to save to apply it.
            var defaults = new CollectorConfig();
            Result = Result with
            {
                PiAppPoint = null,
                MenuPoint = defaults.MenuPoint,
                BackPoint = defaults.BackPoint,
                GreenPoint = defaults.GreenPoint,
                UseCalibratedPositions = false,
            };
            MessageBox.Show("已恢复自动定位，点击保存应用。");
        };
        actions.Controls.Add(auto);
        var save = new Button { Text = "保存校准", AutoSize = true, DialogResult = DialogResult.OK };
        actions.Controls.Add(save);
        var cancel = new Button { Text = "取消", AutoSize = true, DialogResult = DialogResult.Cancel };
        actions.Controls.Add(cancel);
        layout.Controls.Add(actions);
        AcceptButton = save;
        CancelButton = cancel;
    }
}

internal sealed class PointPicker : Form
{
    /// <summary>
    /// Stays (0, 0) unless a click lands inside the drawn image.
    /// </summary>
    public RelativePoint Selected { get; private set; } = new(0, 0);

    public PointPicker(Bitmap screenshot, string title)
    {
        Text = title + " · 点击截图中的按钮中心，Esc 取消";
        Size = new Size(1120, 820);
        StartPosition = FormStartPosition.CenterParent;
        // KeyPreview lets the form see Escape before the PictureBox does.
        KeyPreview = true;
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                Close();
            }
        };

        var picture = new PictureBox
        {
            Dock = DockStyle.Fill,
            Image = screenshot,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.FromArgb(30, 40, 55),
            Cursor = Cursors.Cross,
        };
        Controls.Add(picture);

        picture.MouseClick += (_, e) =>
        {
            // Zoom mode scales the image uniformly and centers it, leaving empty bands on one
            // axis, so this maps the click back to image fractions. For example, a 1000x800 box
            // showing a 2000x1000 image gives scale 0.5, a drawn size of 1000x500 and offsetY 150,
            // so a click at (500, 400) gives (0.5, 0.5).
            var scale = Math.Min(
                (double)picture.ClientSize.Width / screenshot.Width,
                (double)picture.ClientSize.Height / screenshot.Height);
            var offsetX = (picture.ClientSize.Width - screenshot.Width * scale) / 2;
            var offsetY = (picture.ClientSize.Height - screenshot.Height * scale) / 2;
            var x = (e.X - offsetX) / (screenshot.Width * scale);
            var y = (e.Y - offsetY) / (screenshot.Height * scale);
            // Clicks in the empty bands fall outside 0..1 and are ignored, which keeps the picker
            // open.
            if (x is < 0 or > 1 || y is < 0 or > 1) return;
            Selected = new RelativePoint(x, y);
            DialogResult = DialogResult.OK;
            Close();
        };
    }
}

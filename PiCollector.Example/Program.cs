/*
 * Reads one Pi Desktop screenshot with the Core's readers, the way a caller does, and prints what
 * they find for the first page kind that fits. Usage: PiCollector.Example screenshot.png
 */
using PiCollector.Core;
using SkiaSharp;

if (args.Length != 1)
{
    Console.Error.WriteLine("用法：PiCollector.Example 截图.png");
    return 2;
}
try
{
    using var ocr = new OcrReader(Path.Combine(AppContext.BaseDirectory, "models"));
    using var image = SKBitmap.Decode(args[0]) ?? throw new CollectionException("image_unreadable", "无法读取截图：" + args[0]);
    var lines = ocr.Read(image);
    if (FieldParser.IsMenu(lines))
    {
        var identity = IdentityReader.Read(image, lines, ocr.Read, CancellationToken.None);
        Console.WriteLine($"菜单页：昵称 {identity.Nickname}，账号 {identity.AccountAnchor}");
    }
    else if (FieldParser.IsRewardPage(lines))
        Console.WriteLine($"奖励页：节点奖励 {RewardReader.Read(image, lines, ocr, CancellationToken.None)}");
    else if (ConnectionParser.IsDiagnostics(lines))
    {
        var counts = ConnectionParser.Read(lines, image, bitmap => ocr.Read(bitmap));
        Console.WriteLine($"Pi Node 诊断页：Outgoing {counts.Outgoing}，Incoming {counts.Incoming}");
    }
    else if (SignInParser.IsSignedOut(lines))
        Console.WriteLine($"未登录页：授权码 {SignInParser.ReadCode(lines) ?? "未找到"}");
    else if (SignInParser.IsWelcome(lines))
        Console.WriteLine($"欢迎页：Login 按钮 {Point(SignInParser.WelcomeLoginButton(lines, image))}");
    else if (MiningStateParser.IsNotClicked(lines))
        Console.WriteLine("未开始挖矿：页面提示请开始赚取收益");
    else
    {
        Console.WriteLine("页面文字：" + Diagnostics.PageText(lines));
        Console.WriteLine("Pi App 按钮：" + Point(FieldParser.PiAppButton(lines, image.Width, image.Height)));
        RelativePoint? node;
        try { node = ConnectionParser.Button(lines, "Pi Node", image.Width, image.Height, sidebar: true); }
        catch (CollectionException) { node = null; }
        Console.WriteLine("Pi Node 入口：" + Point(node));
        Console.WriteLine("绿色按钮：" + Point(VisualTargets.GreenButton(image)));
        Console.WriteLine("菜单按钮：" + Point(VisualTargets.MenuButton(image)));
    }
    return 0;
}
catch (CollectionException ex)
{
    Console.Error.WriteLine($"{ex.Code}：{ex.Message}");
    return 1;
}

static string Point(RelativePoint? point) => point is { } p ? $"({p.X:0.000}, {p.Y:0.000})" : "未找到";

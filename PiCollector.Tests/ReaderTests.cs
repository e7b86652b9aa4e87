using SkiaSharp;

namespace PiCollector.Tests;

public class ReaderTests
{
    internal static TextLine L(string text, float left, float top, float right, float bottom, float confidence = .99f) =>
        new(text, confidence, left, top, right, bottom);

    private static SKBitmap Canvas(int width, int height, SKColor color, Action<SKCanvas> draw)
    {
        var bitmap = new SKBitmap(width, height);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(color);
        draw(canvas);
        return bitmap;
    }

    private static void Box(SKCanvas canvas, SKColor color, float left, float top, float right, float bottom)
    {
        using var paint = new SKPaint { Color = color };
        canvas.DrawRect(new SKRect(left, top, right, bottom), paint);
    }

    // A menu page: the nickname "王" + "小明" above the handle, the profile link to the right.
    private static List<TextLine> Menu(float gap = 4, float confidence = .99f, float nicknameRight = 84) =>
    [
        L("Menu", 20, 10, 80, 30), L("王", 20, 100, 40, 120), L("小明", 40 + gap, 100, nicknameRight, 120, confidence),
        L("@wangxm", 20, 130, 140, 150), L("View Profile", 200, 130, 300, 150),
    ];

    private static void Throws(string code, Action read) => Assert.Equal(code, Assert.Throws<CollectionException>(read).Code);

    [Fact]
    public void IdentityIsReadFromTheMenuPage()
    {
        Assert.True(FieldParser.IsMenu(Menu()));
        Assert.Equal(new Identity("王小明", "@wangxm"), FieldParser.ReadIdentity(Menu()));
        Assert.Equal("王 小明", FieldParser.ReadIdentity(Menu(gap: 8)).Nickname);
        Throws("nickname_ambiguous", () => FieldParser.ReadIdentity(Menu(gap: -2)));
        Throws("nickname_ambiguous", () => FieldParser.ReadIdentity(Menu(gap: 30)));
        Throws("nickname_unreadable", () => FieldParser.ReadIdentity(Menu(confidence: .8f)));
        Throws("nickname_unreadable", () => FieldParser.ReadIdentity(Menu().Where(x => x.Top != 100).ToList()));
        Throws("wrong_page", () => FieldParser.ReadIdentity(Menu().Where(x => x.Text != "@wangxm").ToList()));
        FieldParser.VerifyIdentity(new("王小明", "@a"), new("王小明", "@a"));
        Throws("account_changed", () => FieldParser.VerifyIdentity(new("王小明", "@a"), new("王小明", "@b")));
    }

    [Fact]
    public void IdentityAnchorTakesTheLowerOfTwinHandlesOnly()
    {
        List<TextLine> Twins(string second, float top, float left = 20) =>
            [L("@123456789", 20, 130, 160, 150), L(second, left, top, left + 140, top + 20), L("Menu", 20, 10, 80, 30), L("Featured Apps", 20, 300, 200, 320)];
        Assert.Equal(160, FieldParser.IdentityAnchor(Twins("@123456789", 160)).Top);
        Throws("identity_uncertain", () => FieldParser.IdentityAnchor(Twins("@987654321", 160)));
        Throws("identity_uncertain", () => FieldParser.IdentityAnchor(Twins("@123456789", 135)));
        Throws("identity_uncertain", () => FieldParser.IdentityAnchor(Twins("@123456789", 160, left: 60)));
        // Read exactly twice at 0.9, a numeric handle alone makes the menu.
        Assert.True(FieldParser.IsMenu(Twins("@123456789", 160).Take(3)));
    }

    [Fact]
    public void IdentityReaderRereadsAnEnlargedCropAndMapsItBack()
    {
        // The first read is unsure of the nickname; the crop runs from (8, 60) to (194, 158) and is read at 2×.
        var lines = Menu(confidence: .5f, nicknameRight: 150);
        using var image = Canvas(400, 300, SKColors.White, _ => { });
        TextLine Enlarged(string text, float left, float top, float right, float bottom) =>
            L(text, (left - 8) * 2 + 16, (top - 60) * 2 + 16, (right - 8) * 2 + 16, (bottom - 60) * 2 + 16);
        var read = IdentityReader.Read(image, lines, (bitmap, _) =>
        {
            Assert.Equal((2 * 186 + 32, 2 * 98 + 32), (bitmap.Width, bitmap.Height));
            return [Enlarged("王小明", 20, 100, 150, 120), Enlarged("@wangxm", 20, 130, 140, 150)];
        }, CancellationToken.None);
        Assert.Equal(new Identity("王小明", "@wangxm"), read);
        Throws("account_changed", () => IdentityReader.Read(image, lines,
            (_, _) => [Enlarged("王小明", 20, 100, 150, 120), Enlarged("@other", 20, 130, 140, 150)], CancellationToken.None));
        Throws("nickname_unreadable", () => IdentityReader.Read(image, lines, (_, _) => [], CancellationToken.None));
    }

    [Fact]
    public void RewardIsTheOneNumberBesideTheLabel()
    {
        List<TextLine> Page(params TextLine[] values) => [L("节点奖励", 20, 100, 100, 120), .. values];
        Assert.True(FieldParser.IsRewardPage(Page()));
        Assert.Equal(3.25m, FieldParser.ReadReward(Page(L("3.25 π", 120, 100, 180, 120), L("+5%", 200, 100, 240, 120), L("1/2", 250, 100, 280, 120), L("9", 120, 200, 140, 220))));
        Assert.Equal(12m, FieldParser.ReadReward(Page(L("12节点", 120, 100, 180, 120))));
        Throws("reward_unreadable", () => FieldParser.ReadReward(Page(L("12.5x", 120, 100, 180, 120))));
        Throws("reward_unreadable", () => FieldParser.ReadReward(Page(L("3.25", 120, 100, 160, 120), L("4", 170, 100, 180, 120))));
        Throws("reward_unreadable", () => FieldParser.ReadReward(Page(L("3.25", 120, 100, 160, 120, .9f))));
        Throws("reward_label_missing", () => FieldParser.ReadReward([L("3.25", 120, 100, 160, 120)]));
    }

    private static List<TextLine> Diagnostics(params TextLine[] rows) =>
        [L("Troubleshooting", 20, 10, 200, 30), L("Diagnostics Info", 20, 40, 200, 60), .. rows];

    [Fact]
    public void ConnectionCountsFromAFusedSuffixOrTheBoxBeside()
    {
        var counts = ConnectionParser.Read(Diagnostics(L("Outgoing connections: 12?", 20, 100, 260, 120),
            L("Incoming connections", 20, 140, 220, 160), L("7", 230, 140, 240, 160), L("?", 250, 140, 260, 160)));
        Assert.Equal(new NodeConnections(12, 7), counts);
        Throws("node_connections_ambiguous", () => ConnectionParser.Read(Diagnostics(L("Outgoing connections: 12", 20, 100, 260, 120),
            L("3", 270, 100, 280, 120), L("Incoming connections 7", 20, 140, 240, 160))));
        Throws("node_connections_unreadable", () => ConnectionParser.Read(Diagnostics(L("Outgoing connections", 20, 100, 220, 120),
            L("Incoming connections 7", 20, 140, 240, 160))));
        Throws("node_diagnostics_missing", () => ConnectionParser.Read([L("Outgoing connections 1", 20, 100, 220, 120)]));
    }

    [Fact]
    public void HelpIconRowIsRereadAndMustAgree()
    {
        // Ten thin strokes for the label, then a square icon just after it.
        using var image = Canvas(400, 200, SKColors.White, canvas =>
        {
            for (var x = 10; x <= 100; x += 10) Box(canvas, SKColors.Black, x, 12, x + 3, 28);
            Box(canvas, SKColors.Black, 114, 13, 128, 27);
        });
        var lines = Diagnostics(L("Outgoing connections", 10, 10, 110, 30), L("12", 112, 10, 130, 30),
            L("Incoming connections 7", 10, 100, 150, 120));
        Assert.True(ConnectionParser.EndsWithHelpIcon(image, lines[2]));
        Assert.False(ConnectionParser.EndsWithHelpIcon(image, lines[4]));
        var scales = new List<int>();
        Assert.Equal(new NodeConnections(12, 7), ConnectionParser.Read(lines, image, crop =>
        {
            scales.Add(crop.Width);
            return scales.Count == 1 ? [L("Outgoing", 0, 0, 50, 20, .5f)] : [L("Outgoing connections:", 0, 0, 90, 20), L("12", 95, 0, 110, 20)];
        }));
        Assert.Equal(2, scales.Count);
        Assert.True(scales[0] < scales[1]);
        Throws("node_connections_ambiguous", () => ConnectionParser.Read(lines, image, _ => [L("Outgoing connections 13", 0, 0, 110, 20)]));
        Throws("node_connections_unreadable", () => ConnectionParser.Read(lines, image, _ => []));
    }

    [Fact]
    public void SidebarButtonsAndPageKinds()
    {
        List<TextLine> Sidebar = [L("Pi", 20, 100, 40, 120), L("App", 48, 100, 90, 120), L("PiIlode", 20, 200, 90, 220, .85f)];
        var app = FieldParser.PiAppButton(Sidebar, 1000, 800)!;
        Assert.Equal((.055, .1375), (Math.Round(app.X, 4), Math.Round(app.Y, 4)));
        Assert.Null(FieldParser.PiAppButton([.. Sidebar, L("Pi App", 20, 300, 90, 320)], 1000, 800));
        Assert.Equal(new RelativePoint(.055, .2625), ConnectionParser.Button(Sidebar, "Pi Node", 1000, 800, sidebar: true));
        Throws("node_navigation_missing", () => ConnectionParser.Button(Sidebar, "Pi Node", 1000, 800));

        Assert.True(FieldParser.IsHome([L("Node", 0, 0, 1, 1), L("Invite friends", 0, 0, 1, 1)]));
        Assert.False(FieldParser.IsHome([L("Pi Node", 0, 0, 1, 1), L("Invite", 0, 0, 1, 1)]));
        Assert.True(FieldParser.IsMenuPage([L("Menu", 0, 0, 1, 1), L("Pi Ecosystem", 0, 0, 1, 1)]));
        Assert.True(FieldParser.ShowsProfile([L("View Profile", 0, 0, 1, 1)]));
        Assert.True(FieldParser.IsLoading([L("Loading...", 0, 0, 1, 1)]));
    }

    [Fact]
    public void SignInCodeAndWelcomeLogin()
    {
        List<TextLine> SignedOut(string code) => [L("Sign in through the mobile app", 250, 50, 650, 80), L(code, 330, 150, 570, 200), L("Waiting for authorization", 300, 230, 600, 250)];
        Assert.True(SignInParser.IsSignedOut(SignedOut("AB12CD34")));
        Assert.Equal("AB12CD34", SignInParser.ReadCode(SignedOut("AB12CD34")));
        Assert.Null(SignInParser.ReadCode(SignedOut("AB12CD3")));
        Assert.Equal("AB12CD34", SignInParser.StableCode(SignedOut("AB12CD34"), SignedOut("AB12CD34")));
        Assert.Null(SignInParser.StableCode(SignedOut("AB12CD34"), SignedOut("ZZ12CD34")));

        List<TextLine> welcome = [L("Welcome to Pi!", 300, 100, 700, 140), L("Please download the Pi Network mobile app", 200, 200, 800, 230), L("Login", 600, 500, 680, 530)];
        using var orange = Canvas(1000, 800, SKColors.White, canvas => Box(canvas, new SKColor(250, 160, 40), 560, 480, 720, 550));
        using var white = Canvas(1000, 800, SKColors.White, _ => { });
        Assert.Equal(new RelativePoint(.64, .64375), SignInParser.WelcomeLoginButton(welcome, orange));
        Assert.Null(SignInParser.WelcomeLoginButton(welcome, white));
        Assert.Null(SignInParser.WelcomeLoginButton(welcome.Skip(1).ToList(), orange));
    }

    [Fact]
    public void MiningNotStartedInEnglishOrTheChineseLayout()
    {
        Assert.True(MiningStateParser.IsNotClicked([L("Please start mining.", 100, 100, 400, 130)]));
        Assert.False(MiningStateParser.IsNotClicked([L("Please start mining.", 100, 100, 400, 130), L("Please start mining", 100, 200, 400, 230)]));
        List<TextLine> chinese = [L("请开始赚取收益", 100, 100, 300, 140), L("您现在没在赚取收益，请点击闪电", 100, 150, 500, 175)];
        Assert.False(MiningStateParser.IsNotClicked(chinese));
        Assert.True(MiningStateParser.IsNotClicked([.. chinese, L("Refresh", 120, 200, 200, 225)]));
        Assert.False(MiningStateParser.IsNotClicked([.. chinese, L("Refresh", 120, 400, 200, 425)]));
    }

    [Fact]
    public void GreenButtonNeedsOneClearWinnerAndMenuButtonThreeBars()
    {
        using var one = Canvas(1000, 600, SKColors.Black, canvas => Box(canvas, SKColors.LimeGreen, 900, 200, 930, 230));
        Assert.Equal(new RelativePoint(.914, 214 / 600.0), VisualTargets.GreenButton(one));
        using var rivals = Canvas(1000, 600, SKColors.Black, canvas =>
        {
            Box(canvas, SKColors.LimeGreen, 900, 200, 930, 230);
            Box(canvas, SKColors.LimeGreen, 800, 300, 828, 328);
        });
        Assert.Null(VisualTargets.GreenButton(rivals));

        using var bars = Canvas(1000, 600, SKColors.Black, canvas =>
        {
            foreach (var y in new[] { 50, 58, 66 }) Box(canvas, SKColors.White, 300, y, 324, y + 2);
        });
        Assert.Equal(new RelativePoint(.312, 58.5 / 600), VisualTargets.MenuButton(bars));
        using var two = Canvas(1000, 600, SKColors.Black, canvas =>
        {
            foreach (var y in new[] { 50, 58 }) Box(canvas, SKColors.White, 300, y, 324, y + 2);
        });
        Assert.Null(VisualTargets.MenuButton(two));
    }
}

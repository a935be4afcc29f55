using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Game;
using Xunit;

namespace PoE2BlueprintOverlay.Tests;

public class OverlayTests
{
    /// <summary>
    /// This is the address the tests expect when no usable locale is saved, so Chinese is the
    /// default.
    /// </summary>
    private const string ZhChecker = "https://poe2-toolkit.example/zh/checker?overlay=1";
    /// <summary>
    /// The hotkey tests expect this text back unchanged as rawText.
    /// </summary>
    private static readonly string Item = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "item.txt"));

    private static GameWindow ShowGame(string itemText)
    {
        var game = new GameWindow(itemText);
        game.Show();
        // The copy shortcut goes to whichever window has focus, so the game must be in the
        // foreground before any hotkey is pressed. The pump lets it show and activate.
        Win32Native.SetForegroundWindow(game.Handle);
        Ui.Pump(100);
        return game;
    }

    private static void PressHotkey(OverlayForm form, int id)
    {
        // 0x0312 is WM_HOTKEY, with the hotkey id in wParam. Invoking the protected WndProc
        // directly delivers it without any global hotkey registration.
        var message = Message.Create(form.Handle, 0x0312, (IntPtr)id, IntPtr.Zero);
        typeof(OverlayForm).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, new object[] { message });
    }

    private static void WriteSettings(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Ui.SettingsPath)!);
        // Null means there is no settings file at all, which is the first-run case.
        if (json == null) File.Delete(Ui.SettingsPath);
        else File.WriteAllText(Ui.SettingsPath, json);
    }

    [Fact]
    public void StartLoadsTheCheckerPageOfTheLocaleAndHides() => Ui.Run(() =>
    {
        WriteSettings(null);
        using var form = Ui.Start();
        Assert.Equal(ZhChecker, Ui.Address(form));
        Assert.False(form.Visible);
        form.Close();
    });

    [Theory]
    [InlineData(1, false)] // Alt+D
    [InlineData(2, true)]  // Alt+Shift+D
    public void HotkeyCopiesTheHoveredItemToThePageBesideTheCursor(int hotkey, bool autoTrade) => Ui.Run(() =>
    {
        using var form = Ui.Start();
        using var game = ShowGame(Item);
        // With the cursor at (300, 300), the expected location (324, 260) puts the form 24 pixels
        // right of the pointer and 40 above it.
        Cursor.Position = new Point(300, 300);
        PressHotkey(form, hotkey);
        Ui.Until(() => Ui.Messages(form).Count == 1, "the captured item");
        var message = JsonNode.Parse(Ui.Messages(form)[0])!;
        Assert.Equal("itemCaptured", (string)message["type"]!);
        Assert.Equal(Item, (string)message["rawText"]!);
        Assert.Equal(autoTrade, (bool)message["autoTrade"]!);
        Assert.True(form.Visible);
        Assert.Equal(new Point(324, 260), form.Location);
        form.Close();
    });

    [Fact]
    public void TextThatIsNotAnItemLeavesTheEarlierClipboardAndShowsNothing() => Ui.Run(() =>
    {
        using var form = Ui.Start();
        using var game = ShowGame("A line of chat, not an item at all");
        // This is set after the game is shown, so the test can check that a rejected capture puts
        // this text back instead of leaving the game's copy.
        Clipboard.SetText("what the user had copied");
        PressHotkey(form, 1);
        // Nothing is posted in this case, so the test waits on the capture flag instead of on a
        // message.
        Ui.Until(() => !Ui.Field<bool>(form, "_isCapturing"), "the capture to end");
        Assert.Equal("what the user had copied", Clipboard.GetText());
        Assert.False(form.Visible);
        Assert.Empty(Ui.Messages(form));
        form.Close();
    });

    [Fact]
    public void ItemCapturedBeforeThePageLoadedIsDeliveredOnceNavigationCompletes() => Ui.Run(() =>
    {
        using var form = new OverlayForm();
        form.Show(); // Load has begun, but the web view is not ready yet
        // This is called right after Show, before navigation completes, so the item has to be held
        // instead of posted.
        typeof(OverlayForm).GetMethod("DispatchItemToWeb", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(form, new object[] { Item, true });
        // Nothing is posted at once. The held item arrives only after navigation completes, and
        // the pending field is then cleared so it is not sent twice.
        Assert.Empty(Ui.Messages(form));
        Ui.Until(() => Ui.Messages(form).Count == 1, "the stored item");
        Assert.Equal(Item, (string)JsonNode.Parse(Ui.Messages(form)[0])!["rawText"]!);
        Assert.Null(Ui.Field<(string, bool)?>(form, "_pendingPayload"));
        form.Close();
    });

    [Theory]
    [InlineData("item class: Gloves\n--------\nDusk Grip", true)]
    [InlineData("RARITY: Rare\n--------\nDusk Grip", true)]
    [InlineData("物品类别: 手套\n--------\n暗影之握", true)]
    [InlineData("稀 有 度: 稀有\n--------\n暗影之握", true)]
    [InlineData("Item Class: Gloves\nRarity: Rare\n-------", false)]
    [InlineData("Rarity:\n--------", false)]
    [InlineData("Some plain text\n--------\nmore text", false)]
    public void LooksLikePoe2ItemNeedsALabelTheSeparatorAndEighteenCharacters(string text, bool expected)
    {
        // The check is private and static, so reflection reaches it. The cases accept labels in
        // any letter case or in Chinese, and reject seven dashes or a text of only sixteen
        // characters.
        var check = typeof(OverlayForm).GetMethod("LooksLikePoe2Item", BindingFlags.Static | BindingFlags.NonPublic)!;
        Assert.Equal(expected, (bool)check.Invoke(null, new object[] { text }));
    }

    [Fact]
    public void PageHideHidesTheOverlayAndGivesFocusBackToTheGame() => Ui.Run(() =>
    {
        using var form = Ui.Start();
        using var game = ShowGame(Item);
        PressHotkey(form, 1);
        Ui.Until(() => Ui.Messages(form).Count == 1, "the captured item");
        // Focus goes to the overlay first, so a game window in the foreground afterwards shows
        // that the hide request handed focus back.
        Win32Native.SetForegroundWindow(form.Handle);
        Ui.TypeIntoPage(form, "{\"type\":\"hide\"}");
        Assert.False(form.Visible);
        Assert.Equal(game.Handle, Win32Native.GetForegroundWindow());
        form.Close();
    });

    [Fact]
    public void LanguageChoiceMovesTheCheckMarkIsSavedAndReadBackAtTheNextStart() => Ui.Run(() =>
    {
        WriteSettings(null);
        using (var form = Ui.Start())
        {
            // In the tray menu, index 1 and index 2 are the language entries, and index 2 is
            // English.
            var menu = Ui.Field<NotifyIcon>(form, "_trayIcon").ContextMenuStrip.Items;
            menu[2].PerformClick(); // Language: English
            Assert.False(((ToolStripMenuItem)menu[1]).Checked);
            Assert.True(((ToolStripMenuItem)menu[2]).Checked);
            Assert.Equal("{\"locale\":\"en\"}", File.ReadAllText(Ui.SettingsPath));
            Ui.Until(() => Ui.Address(form) == "https://poe2-toolkit.example/checker?overlay=1", "the English page");
            form.Close();
        }
        // A fresh form reads the saved file, which shows that the choice lasts into the next
        // start.
        using var next = Ui.Start();
        Assert.Equal("https://poe2-toolkit.example/checker?overlay=1", Ui.Address(next));
        Assert.True(((ToolStripMenuItem)Ui.Field<NotifyIcon>(next, "_trayIcon").ContextMenuStrip.Items[2]).Checked);
        next.Close();
    });

    [Theory]
    [InlineData("{not json")]
    [InlineData("{\"locale\":\"fr\"}")]
    public void CorruptOrUnknownSettingsKeepChinese(string settings) => Ui.Run(() =>
    {
        // Invalid JSON and a locale the overlay does not offer both fall back to the Chinese page.
        WriteSettings(settings);
        using var form = Ui.Start();
        Assert.Equal(ZhChecker, Ui.Address(form));
        form.Close();
    });
}

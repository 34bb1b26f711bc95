/*
 * Tests of the achievement masters and what uses them: loading them from a sheet, unlocking toward
 * Steam, the list window, the stacked notifications and the header-driven parser. Most facts hand
 * a private static body to GameRun.Call by name, run it in a fresh GameRun and then check the text
 * it printed. The bodies themselves assert on scene objects. They start from SoundTests.Load and
 * change MasterManager.Instance.AchievementMasters in place, so each edit shapes what the code
 * under test reads afterwards. The two parser facts call AchievementMastersParser.Parse directly
 * with a header and rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using GoogleSheets;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ZalroFen;
using Name = ZalroFen.AchievementMaster.AchieveName;

public class AchievementTests
{
    [Fact]
    public void LoadSheetReadsTheMastersFromTheSheet()
    {
        // The half-second wait lets the scene start before the loadsheet line asks for the
        // masters.
        string output = new GameRun().Play("wait 0.5", "loadsheet");

        // All 14 rows arrive, and master 8 keeps its order and its three hidden flags as the sheet
        // gives them.
        Assert.Contains("AchievementMastersSheetsLoader: 14 件読み込みました range=AchievementMasters!A:Z", output);
        Assert.Contains("master 8 Achievement_Ending_Toilet_Level6 \"禁じられたトイレ\" order=8 hidden=True/True/True", output);
    }

    [Fact]
    public void UnlockByNameOrIdReachesSteam()
    {
        string output = new GameRun().Call(typeof(AchievementTests), nameof(UnlockBody));

        Assert.Contains("[Steam] achievement set: Clear_GiriGiriSafe", output);
        // Master 8, found through its changed id 108, arrives under its Steam name.
        Assert.Contains("[Steam] achievement set: Ending_Toilet_Level6", output);
    }

    private static void UnlockBody()
    {
        Scene scene = SoundTests.Load();
        // The client started itself after the scene load: the scene holds none.
        Assert.Single(UnityEngine.Object.FindObjectsByType<SteamAchievementClient>(FindObjectsSortMode.None));
        scene.Driver.AchievementsData.UnlockAchievement(Name.Achievement_Clear_OshigamaMax);
        // By id through the masters: an id that is not the enum's value.
        MasterManager.Instance.AchievementMasters.GetMaster(8).id = 108;
        scene.Driver.AchievementsData.UnlockAchievement(108);
    }

    [Fact]
    public void ListFillsFromTheMastersByOrderAndFades()
    {
        string output = new GameRun().Call(typeof(AchievementTests), nameof(ListBody));

        Assert.Contains("[CRI] play SE/se_決定", output);
        Assert.Contains("[CRI] play SE/se_キャンセル", output);
    }

    private static void ListBody()
    {
        Scene scene = SoundTests.Load();
        // The entry button starts inactive, so the list is opened directly instead of through it.
        Assert.False(scene.Named["AchievementsButton"].activeSelf);
        AchievementMasters masters = MasterManager.Instance.AchievementMasters;
        // Raising master 2's order to 100 moves its node after all the others, to index 13 of 14,
        // which is the node checked as レベル1クリア below.
        masters.GetMaster(2).order = 100;
        var list = UnityEngine.Object.FindFirstObjectByType<AchievementList>();
        var window = scene.Named["AchievementWindow"].GetComponent<CanvasGroup>();

        list.Open();
        Transform nodes = scene.Named["AchievementNodes"].transform;
        // One node per master, 14 in all.
        Assert.Equal(14, nodes.childCount);
        AchievementNode first = nodes.GetChild(0).GetComponent<AchievementNode>();
        // A locked node shows its name, the inactive icon and an empty date.
        Assert.Equal(("はじめての勤務", "Achievement_Inactive", ""), (first.nameTextUGUI.text, first.icon.sprite.name, first.unlockDateTextUGUI.text));
        Assert.Equal("レベル1クリア", nodes.GetChild(13).GetComponent<AchievementNode>().nameTextUGUI.text);
        // Node 6 belongs to a master with hidden flags, so it shows a placeholder name, icon and
        // explanation instead of its own.
        AchievementNode hidden = nodes.GetChild(6).GetComponent<AchievementNode>();
        Assert.Equal(("秘密の実績", "Achievement_Hidden", "この実績の詳細はアンロック時に解放される"),
            (hidden.nameTextUGUI.text, hidden.icon.sprite.name, hidden.explainTextUGUI.text));
        var (count, percent) = (scene.Named["AchievementCount"].GetComponent<TMPro.TextMeshProUGUI>(), scene.Named["AchievementPercent"].GetComponent<TMPro.TextMeshProUGUI>());
        // Nothing is unlocked yet, so the counter reads 0 of 14 and the percent 0.
        Assert.Equal(("0/14", "0%"), (count.text, percent.text));
        // An unlocked node: its own name, icon and date.
        hidden.Init(masters.GetMaster(8), new DateTime(2025, 3, 4, 9, 5, 0));
        // The date follows the label with a zero-padded month, day, hour and minute.
        Assert.Equal(("レベル6のトイレ", "Achievement_Active", "アンロックした日: 2025年03月04日 09:05"),
            (hidden.nameTextUGUI.text, hidden.icon.sprite.name, hidden.unlockDateTextUGUI.text));

        // Open starts the window transparent and fades it in: fully opaque after 0.25 s. Close
        // fades it again and deactivates the object within another 0.25 s.
        Assert.Equal(0f, window.alpha);
        GameRun.Frames(0.25);
        Assert.True(window.gameObject.activeSelf && window.alpha == 1f);
        list.Close();
        GameRun.Frames(0.25);
        Assert.False(window.gameObject.activeSelf);
        // With no masters the list shows none of none.
        masters.datas.Clear();
        list.Open();
        // An empty master list must not divide by zero: the counter, the percent and the gauge
        // width all come out as zero.
        Assert.Equal(("0/0", "0%", 0f), (count.text, percent.text, scene.Named["AchievementBarGauge"].GetComponent<Image>().rectTransform.sizeDelta.x));
    }

    [Fact]
    public void NotificationsStackSlideInHoldAndFade()
    {
        string output = new GameRun().Call(typeof(AchievementTests), nameof(NotificationBody));

        Assert.Contains("[CRI] play SE/se_実績", output);
        Assert.Contains("Achievement_Clear_Level3 not found.", output);
    }

    private static void NotificationBody()
    {
        SoundTests.Load();
        AchievementMasters masters = MasterManager.Instance.AchievementMasters;
        // Removing the Level3 master makes its notification fail with a logged not-found message
        // and no child, which is why only two children stand after the first frame.
        masters.datas.Remove(masters.GetMaster(Name.Achievement_Clear_Level3));
        Transform stack = AchievementNotificationManager.Instance.transform;

        AchievementNotificationManager.ShowNotification(Name.Achievement_Clear_Level1);
        AchievementNotificationManager.ShowNotification(Name.Achievement_Clear_Level2);
        AchievementNotificationManager.ShowNotification(Name.Achievement_Clear_Level3);
        // One frame at 60 fps: both notifications exist and are still sliding in.
        GameRun.Frames(1.0 / 60);
        Assert.Equal(2, stack.childCount);
        var second = stack.GetChild(1).GetComponent<AchievementNotification>();
        Assert.Equal(("レベル2クリア", "レベル2をクリアする", "Achievement_Active"),
            (second.nameTextUGUI.text, second.explainTextUGUI.text, second.icon.sprite.name));
        var rect = second.GetComponent<RectTransform>();
        // Partway up after that frame, still short of its resting height of 60.
        Assert.InRange(rect.anchoredPosition.y, 40f, 59f);

        // After 3 s it rests at 60, fully opaque; within half a second more every notification has
        // faded and been removed.
        GameRun.Frames(3);
        Assert.Equal(60f, rect.anchoredPosition.y);
        Assert.Equal(1f, second.GetComponent<CanvasGroup>().alpha);
        GameRun.Frames(0.5);
        Assert.Equal(0, stack.childCount);
    }

    [Fact]
    public void MissingKeyOrSheetLeavesTheMastersAndSaysWhy()
    {
        string output = new GameRun().Call(typeof(AchievementTests), nameof(LoaderErrorsBody));

        Assert.Contains("シートID または APIキー が未設定です (AchievementMasters_SheetId, AchievementMasters_Api)", output);
        Assert.Contains("シートを取得できません (404", output);
    }

    private static void LoaderErrorsBody()
    {
        Scene scene = SoundTests.Load();
        // A copy of the masters before any load, to show that the failed loads replace nothing.
        List<AchievementMaster> before = new List<AchievementMaster>(MasterManager.Instance.AchievementMasters.datas);
        // A local server stands in for the Sheets API, serving files from the Resources folder,
        // and the loader's apiBaseAddress field is pointed at it.
        using var server = new SheetsStandInServer(Path.Combine(AppContext.BaseDirectory, "Resources"));
        Scene.Set(scene.SheetLoader, "apiBaseAddress", server.BaseAddress);
        bool answered = false;
        // The request runs asynchronously, so this handler records when the 404 message is logged,
        // and the loop below pumps frames until then, giving up after 10 s.
        Application.logMessageReceived += (message, _, _) => answered |= message.Contains("シートを取得できません");

        // A sheet id with no API key stops the load before any request, with the 未設定 message.
        PlayerPrefs.SetString("AchievementMasters_SheetId", "AchievementMasters");
        scene.SheetLoader.LoadFromSheet();
        // Both keys are set but the sheet is unknown, so the server answers 404.
        PlayerPrefs.SetString("AchievementMasters_SheetId", "NoSuchSheet");
        PlayerPrefs.SetString("AchievementMasters_Api", "local-key");
        scene.SheetLoader.LoadFromSheet();
        for (var clock = Stopwatch.StartNew(); !answered && clock.ElapsedMilliseconds < 10000;) GameRun.Frames(1.0 / 60);
        // The list still holds the same master objects in the same order.
        Assert.Equal(before, MasterManager.Instance.AchievementMasters.datas);
    }

    [Fact]
    public void ParserReadsHeaderSpellingsAndShortRows()
    {
        // Header names are matched ignoring case, and Name and Description fill displayName and
        // explain.
        List<AchievementMaster> masters = AchievementMastersParser.Parse(
            new[] { "Id", "achieveName", "Name", "Description", "order", "nameHide", "IconHide" },
            new List<string[]> { new[] { "5", "Achievement_Clear_Level4", "四", "説明", "9", "TRUE", "TRUE" }, new[] { "6", "Achievement_Clear_Level5" } });

        // The second row has only two cells: the missing ones give an empty name, order 0 and
        // false flags.
        AchievementMaster full = masters[0], shortRow = masters[1];
        Assert.Equal((5, Name.Achievement_Clear_Level4, "四", "説明", 9, true, true), (full.id, full.achieveName, full.displayName, full.explain, full.order, full.nameHide, full.iconHide));
        Assert.Equal((6, Name.Achievement_Clear_Level5, "", 0, false), (shortRow.id, shortRow.achieveName, shortRow.displayName, shortRow.order, shortRow.nameHide));
    }

    [Fact]
    public void ParserReadsNumbersNamesAndYesNoCells()
    {
        // All-caps ID, and a header with neither a name nor an explanation column.
        string[] header = { "ID", "AchieveName", "Order", "NameHide", "IconHide", "ExplainHide" };
        List<AchievementMaster> masters = AchievementMastersParser.Parse(header, new List<string[]>
        {
            new[] { "x", "12", "3", "yes", "1", "On" },
            new[] { "7", "NoSuchName", "", "No", "0", "maybe" },
            new[] { "8", "achievement_clear_level2", "4", "FALSE", "y", "" },
        });

        // Row 1: an unreadable id becomes 0, the name cell 12 is read as the enum value 12, and
        // yes, 1 and On all mean true.
        Assert.Equal((0, Name.Achievement_Clear_OshigamaMax, 3, true, true, true), Row(masters[0]));
        // Row 2: an unknown name falls back to Achievement_Start_Level1, an empty order gives 0,
        // and No, 0 and an unrecognised word all mean false.
        Assert.Equal((7, Name.Achievement_Start_Level1, 0, false, false, false), Row(masters[1]));
        // Row 3: the name matches in lower case, y means true and an empty cell means false.
        Assert.Equal((8, Name.Achievement_Clear_Level2, 4, false, true, false), Row(masters[2]));
    }

    private static (int, Name, int, bool, bool, bool) Row(AchievementMaster m) => (m.id, m.achieveName, m.order, m.nameHide, m.iconHide, m.explainHide);
}

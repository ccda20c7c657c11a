/*
 * Drives the mod through Host.Run, which runs the example program with a map, a save path and the
 * ids of touched berries, then checks the printed trace of entities, draws, audio, particles and
 * routine timings, or the save JSON. Some tests play the heart room in process through
 * Host.PlayHeartRoom and then call Everest.Unregister, so the next test starts without that
 * module's hooks. Within a test the save file carries state from one run to the next, so the order
 * of runs matters: a first run completes the chapter side, and later runs on that save see it
 * completed.
 */
using System.Text.Json.Nodes;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.DiamondBerry;
using Celeste.Mod.DiamondBerry.Entities;
using Monocle;
using Xunit;

public class JobTests
{
    [Fact]
    public void LoadInstallsEveryHookOnceAndUnloadRemovesThem()
    {
        DiamondBerryModule module = new();
        Everest.Register(module);
        module.Load();
        // Map loading gives 4 golden berries with the module loaded and 2 without it. Test 113
        // names them: two goldenBerry entries and two DiamondBerry entries.
        Assert.Equal(4, new MapData(Host.Data("Diamond")).Goldenberries.Count);
        Everest.Unregister(module);
        // After Everest.Unregister the count is back to 2, so the map hooks are gone.
        Assert.Equal(2, new MapData(Host.Data("Diamond")).Goldenberries.Count);
    }

    [Fact]
    public void DiamondBerryIsRemovedUntilTheSideIsCompletedAndTakesItsStyleAndAttributes()
    {
        string save = Host.NewSave();
        // On a new save the side is not completed, so room a lists only the player and
        // strawberries, with no DiamondBerry a:4.
        Assert.Contains("room a: Player, Strawberry a:1, Strawberry a:2, Strawberry a:3\n", Host.Run("Diamond", save));

        // This run reuses the save from the first run, which completed the side, so both diamond
        // berries are now placed, each with its own sprite style and sound.
        string completed = Host.Run("Diamond", save, 1, 2, 5, 6);
        Assert.Contains("draw: Gameplay:collectables/DiamondBerry/diamond/idle00 at {X:64 Y:8}", completed);
        Assert.Contains("draw: Gameplay:collectables/DiamondBerry/diamondNerf/idle00 at {X:32 Y:24}", completed);
        Assert.Contains("audio: event:/diamond_berry_sleek at {X:32 Y:24}", completed);

        // Another run on the same save, after the earlier collection, draws the same berry with
        // its ghost sprite.
        Assert.Contains("draw: Gameplay:collectables/DiamondBerry/ghostDiamondNerf/idle00 at {X:32 Y:24}", Host.Run("Diamond", save, 1));
    }

    [Fact]
    public void MapLoadingListsDiamondBerriesAmongGoldenBerries() =>
        Assert.Contains("golden berries: goldenBerry 3, goldenBerry 7, DiamondBerry/DiamondBerry 4, DiamondBerry/DiamondBerry 6", Host.Run("Diamond", Host.NewSave()));

    [Fact]
    public void DiamondBerryIsCollectedOnCompletionOnlyWithEveryRedBerry()
    {
        string save = Host.CompletedSave("Diamond");
        // Touching 1 and 4 leaves red berry 2 untouched, so berry 4 is not collected.
        Assert.DoesNotContain("DiamondBerry a:4 collected", Host.Run("Diamond", save, 1, 4));

        string output = Host.Run("Diamond", save, 1, 2, 4, 5);
        // Berry 4 is only collected after the level is completed, not when the player touches it.
        Assert.True(output.IndexOf("DiamondBerry a:4 collected") > output.IndexOf("level completed"));

        DiamondBerryModule module = new();
        // The carried berry implements IStrawberry but is not a Strawberry, and berry 6 is still
        // collected.
        string carrying = Host.Capture(() => Host.PlayHeartRoom(module, new OtherModBerry()));
        Everest.Unregister(module);
        Assert.Contains("DiamondBerry a:6 collected", carrying);
    }

    [Fact]
    public void CollectionIsRecordedPerChapterWithItsStyleAndOldSavesAreMigrated()
    {
        string save = Host.CompletedSave("Diamond");
        Host.Run("Diamond", save, 1, 2, 5, 6);
        JsonNode record = JsonNode.Parse(File.ReadAllText(save))["DiamondBerryModule"]["DiamondBerryCountNew"]["Diamond"];
        // The save keys the record by chapter name and stores the style and the count.
        Assert.Equal(("Galvovan", 1), ((string)record["type"], (int)record["count"]));

        string old = Host.NewSave();
        File.Copy(Host.Data("OldFormat"), old);
        Host.Run("Diamond", old, 1, 2, 4, 5);
        JsonNode data = JsonNode.Parse(File.ReadAllText(old))["DiamondBerryModule"];
        // The old DiamondBerryCount field is gone after the run, and the result sits under
        // DiamondBerryCountNew.
        Assert.Null(data["DiamondBerryCount"]);
        Assert.Equal(3, (int)data["DiamondBerryCountNew"]["Diamond"]["count"]);
    }

    [Fact]
    public void DiamondBerryPlaysItsOwnSoundAndTheOneUpLateInAChain()
    {
        string save = Host.CompletedSave("Heart");
        // Berry 6 at {X:96 Y:8} is touched last, after five berries, so it plays its 1-up event
        // instead of strawberry_get. The strawberry at {X:16 Y:8} keeps the usual sound.
        string sixth = Host.Run("Heart", save, 1, 2, 3, 4, 5, 6);
        Assert.Contains("audio: event:/diamond_berry_1_up at {X:96 Y:8}", sixth);
        Assert.DoesNotContain("strawberry_get at {X:96 Y:8}", sixth);
        Assert.Contains("audio: event:/game/general/strawberry_get at {X:16 Y:8}", sixth);

        // When berry 6 is touched first, it plays its normal event.
        Assert.Contains("audio: event:/diamond_berry_normal at {X:96 Y:8}", Host.Run("Heart", save, 6, 1, 2, 3, 4, 5));
    }

    [Fact]
    public void CollectAnimationEmitsParticlesOneShakeAndOneBurst()
    {
        DiamondBerryModule module = new();
        DiamondBerry diamond = null;
        string output = Host.Capture(() =>
        {
            Level level = Host.PlayHeartRoom(module);
            diamond = level.Entities.entities.OfType<DiamondBerry>().Single();
            // Eight updates and renders cover the collect animation.
            for (int frame = 0; frame < 8; frame++)
            {
                level.Update();
                diamond.Render();
            }
        });
        Everest.Unregister(module);

        // Exactly four dust lines, exactly one displacement burst, and a collect frame drawn away
        // from the spawn point.
        Assert.Equal(4, output.Split('\n').Count(line => line.StartsWith("particles: 1 x Gameplay:particles/diamondberry/dust1 at {X:96 Y:8}")));
        Assert.Single(output.Split('\n'), line => line.StartsWith("displacement: burst at {X:96 Y:8}"));
        Assert.Contains(output.Split('\n'), line => line.StartsWith("draw: Gameplay:collectables/DiamondBerry/diamond/collect00") && !line.EndsWith("at {X:96 Y:8}"));
    }

    [Fact]
    public void GoldenBerriesAndTheDiamondBerryExcludeEachOther()
    {
        string save = Host.CompletedSave("Diamond");
        string diamondTouched = Host.Run("Diamond", save, 4);
        // Touching diamond berry 4 removes golden berry 3. The diamond berry then follows the
        // player into room b.
        Assert.Contains("after touching: Player, Strawberry a:1, Strawberry a:2, DiamondBerry a:4\n", diamondTouched);
        Assert.Contains("room b: Player, DiamondBerry a:4, Strawberry b:5\n", diamondTouched);

        // Touching golden berry 3 removes the diamond berry instead.
        Assert.Contains("after touching: Player, Strawberry a:1, Strawberry a:2, Strawberry a:3\n", Host.Run("Diamond", save, 3));
        Assert.Contains("after touching: Player, Strawberry a:1, Strawberry a:2\n", Host.Run("Goldens", Host.NewSave(), 1));
    }

    [Fact]
    public void ChapterPanelShowsTheCollectedDiamondBerryInItsStyle()
    {
        Assert.Contains("chapter panel:\ndraw: Gui:areaselect/DiamondBerry/cardtop_diamond at {X:0 Y:0}\ndraw: Gui:areaselect/DiamondBerry/card_diamond at {X:0 Y:0}\n" +
            "draw: Gui:collectables/DiamondBerry/diamondberry", Host.Run("Diamond", Host.CompletedSave("Diamond"), 1, 2, 4, 5));
        Assert.Contains("chapter panel:\ndraw: Gui:areaselect/DiamondBerry/cardtop_diamond_galvovan at {X:0 Y:0}\ndraw: Gui:areaselect/DiamondBerry/card_diamond_galvovan",
            Host.Run("Diamond", Host.CompletedSave("Diamond"), 1, 2, 5, 6));
        // The heart map with no diamond berry collected keeps the default card and strawberry
        // icon.
        Assert.Contains("chapter panel:\ndraw: Gui:areaselect/cardtop at {X:0 Y:0}\ndraw: Gui:areaselect/card at {X:0 Y:0}\ndraw: Gui:collectables/strawberry",
            Host.Run("Heart", Host.NewSave(), 1, 2, 3, 4, 5));
    }

    [Fact]
    public void StrawberryIconStaysOutsideTheChapterPanel()
    {
        DiamondBerryModule module = new();
        string output = Host.Capture(() =>
        {
            Level level = Host.PlayHeartRoom(module);
            Entity hud = new();
            hud.Add(new StrawberriesCounter());
            level.Add(hud);
            // The counter is rendered once before the chapter panel is added and once after.
            hud.Render();
            level.Add(new OuiChapterPanel(level.Session.Area, level.Session.MapData));
            hud.Render();
        });
        Everest.Unregister(module);

        Assert.Contains("draw: Gui:collectables/strawberry at {X:0 Y:0}\ndraw: Gui:collectables/DiamondBerry/diamondberry at {X:0 Y:0}\n", output);
    }

    [Fact]
    public void HeartGemIsSlowedOnlyWhenItCollectsADiamondBerry()
    {
        string save = Host.CompletedSave("Heart");
        // The heart routine takes 6.18 s in either touch order when it collects diamond berry 6,
        // and 2.75 s without it.
        Assert.Contains("HeartGem routine ended after 6.18 s", Host.Run("Heart", save, 1, 2, 3, 4, 5, 6));
        Assert.Contains("HeartGem routine ended after 6.18 s", Host.Run("Heart", save, 6, 1, 2, 3, 4, 5));
        Assert.Contains("HeartGem routine ended after 2.75 s", Host.Run("Heart", save, 1, 2, 3, 4, 5));
    }
}

// The start: plays the mod loader's and the game's part for the mod, as far as a run needs.
// Usage: Example <map.json> <save.json> [ids of the berries the player touches, in order]
using Celeste;
using Celeste.Mod;
using Celeste.Mod.DiamondBerry;
using Monocle;

if (args.Length < 2)
{
    Console.WriteLine("usage: Example <map.json> <save.json> [berry ids to touch, in order; default: every berry]");
    return 1;
}
string savePath = args[1];
// Each extra argument must be a whole number, or int.Parse throws before anything runs; with none,
// every berry in each room is touched in map order.
int[] touchIds = args.Skip(2).Select(int.Parse).ToArray();

DiamondBerryModule module = new();
// The module is registered before the save is read, because SaveData.Load fills save data only for
// modules already in Everest.Modules.
Everest.Register(module);
SaveData.Load(savePath);

MapData map = new(args[0]);
Console.WriteLine($"map {map.SID}: {map.DetectedStrawberries} strawberries; golden berries: {string.Join(", ", map.Goldenberries.Select(e => $"{e.Name} {e.ID}"))}");

// The session enters the chapter in the loaded save, so it must come after SaveData.Load, which
// replaces SaveData.Instance.
Level level = new(new Session(map));
Engine.Scene = level;
Player player = level.Tracker.GetEntity<Player>();
string Entities() => string.Join(", ", level.Entities.entities.Select(e => e is Strawberry berry ? $"{e.GetType().Name} {berry.ID}" : e.GetType().Name));
void Frames(int count)
{
    for (int i = 0; i < count; i++)
    {
        level.Update();
    }
}

foreach (LevelData room in map.Levels)
{
    level.LoadLevel(room);
    Console.WriteLine($"room {room.Name}: {Entities()}");
    level.Render();
    // Only this room's berries are taken, because berries following the player from earlier rooms
    // stay in the scene across LoadLevel.
    List<Strawberry> berries = level.Entities.entities.OfType<Strawberry>().Where(berry => berry.ID.Level == room.Name).ToList();
    // An id given twice touches its berry twice, and an id with no berry in this room is skipped.
    foreach (Strawberry berry in touchIds.Length > 0 ? touchIds.SelectMany(id => berries.Where(berry => berry.ID.ID == id)) : berries)
    {
        if (berry.Scene == level)
        {
            Console.WriteLine($"touch {berry.GetType().Name} {berry.ID}");
            berry.OnPlayer(player);
        }
    }
    foreach (HeartGem heart in level.Entities.entities.OfType<HeartGem>().ToList())
    {
        Console.WriteLine("touch HeartGem");
        heart.OnPlayer(player);
    }
    Console.WriteLine($"after touching: {Entities()}");
    // At the fixed 1/60 s step, 600 frames are ten seconds, which is enough for the collect
    // routines and their waits of 0.5 s and 2 s to end.
    Frames(600);
}

Console.WriteLine("level completed");
// Completed lets golden berries still following the player be collected during the frames that
// follow.
level.Completed = true;
Frames(600);

SaveData.Instance.Stats(level.Session.Area).Completed = true;
Console.WriteLine($"save: {level.Session.Area.SID} completed, diamond berries: " +
    string.Join(", ", DiamondBerryModule.SaveData.DiamondBerryCountNew.Select(pair => $"{pair.Key} = {pair.Value.count} ({pair.Value.type})")));
SaveData.Save(savePath);

Console.WriteLine("chapter panel:");
Engine.Scene = new Scene();
Engine.Scene.Add(new OuiChapterPanel(level.Session.Area, map));
Engine.Scene.Render();

Everest.Unregister(module);
return 0;

using System.Reflection;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.DiamondBerry;
using Monocle;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Runs the mod as the start (example/) runs it, in this process, and returns what it printed.</summary>
static class Host
{
    public static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name + ".json");

    public static string NewSave() => Path.Combine(Directory.CreateTempSubdirectory().FullName, "save.json");

    public static string Capture(Action action)
    {
        StringWriter output = new();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    public static string Run(string map, string save, params int[] touch) =>
        Capture(() => Assembly.Load("Example").EntryPoint.Invoke(null, new object[] { touch.Select(id => id.ToString()).Prepend(save).Prepend(Data(map)).ToArray() }));

    /// <summary>A save on which the map's chapter side was completed once.</summary>
    public static string CompletedSave(string map)
    {
        string save = NewSave();
        Run(map, save);
        return save;
    }

    /// <summary>In this process, on a save where the heart map was completed: the player, carrying any berry given, touches every berry, then the heart.</summary>
    public static Level PlayHeartRoom(DiamondBerryModule module, OtherModBerry carried = null)
    {
        Everest.Register(module);
        SaveData.Instance = new SaveData();
        SaveData.Instance.Stats(SaveData.Instance.Enter("Heart")).Completed = true;
        MapData map = new(Data("Heart"));
        Level level = new(new Session(map));
        Engine.Scene = level;
        level.LoadLevel(map.Levels[0]);
        Player player = level.Tracker.GetEntity<Player>();
        if (carried != null)
        {
            level.Add(carried);
            player.Leader.GainFollower(carried.Follower);
        }
        level.Entities.entities.OfType<Strawberry>().ToList().ForEach(berry => berry.OnPlayer(player));
        level.Entities.entities.OfType<HeartGem>().Single().OnPlayer(player);
        return level;
    }
}

/// <summary>A berry of another mod: a berry through the interface alone, not a Strawberry.</summary>
class OtherModBerry : Entity, IStrawberry
{
    public Follower Follower = new();

    public OtherModBerry() => Add(Follower);

    public void OnCollect() { }
}

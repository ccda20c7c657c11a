// Stand-in for the game itself, written from what the mod calls: the level and its session, the save,
// maps in a plain JSON form, the player and its followers, strawberries, heart gems and the chapter
// panel. The six methods the mod patches have the shapes its IL patches look for.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

// The mod compiles against the game as its loader publicizes it; at run time these members stay non-public.
[assembly: InternalsVisibleTo("DiamondBerry")]

namespace Celeste
{
    public class Celeste : Engine { }

    public static class GFX
    {
        public static readonly Atlas Game = new("Gameplay"), Gui = new("Gui");
        public static readonly SpriteBank SpriteBank = new();

        /// <summary>
        /// In this stub, sprite definitions come from this inline XML, where the game loads its
        /// Graphics/Sprites.xml; only the strawberry and goldberry sprites exist here.
        /// </summary>
        static GFX() => SpriteBank.Load(XDocument.Parse("""
            <Sprites>
              <strawberry path="collectables/strawberry/" start="idle"><Loop id="idle" path="idle"/><Anim id="collect" path="collect"/></strawberry>
              <goldberry path="collectables/goldberry/" start="idle"><Loop id="idle" path="idle"/><Anim id="collect" path="collect"/></goldberry>
            </Sprites>
            """));
    }

    public static class Audio
    {
        /// <summary>
        /// This stub only prints the event path and returns that path, where the game starts an
        /// FMOD event and returns its instance.
        /// </summary>
        public static string Play(string path, Vector2 position)
        {
            Console.WriteLine($"audio: {path} at {position}");
            return path;
        }
    }

    public class DisplacementRenderer
    {
        public void AddBurst(Vector2 position, float duration, float radiusFrom, float radiusTo, float alpha, Func<float, float> alphaEaser) =>
            Console.WriteLine($"displacement: burst at {position}, radius {radiusFrom} to {radiusTo}, {duration} s");
    }

    public enum AreaMode { Normal, BSide, CSide }

    public record struct AreaKey(int ID, string SID, AreaMode Mode = AreaMode.Normal);

    public record struct EntityID(string Level, int ID)
    {
        public override readonly string ToString() => $"{Level}:{ID}";
    }

    public class AreaModeStats
    {
        public bool Completed;
        public HashSet<EntityID> Strawberries = new();
    }

    public class AreaStats
    {
        public string SID;
        public AreaModeStats[] Modes = { new(), new(), new() };
    }

    /// <summary>The save file: the game's part under "Game", each module's save data under its type name.</summary>
    public class SaveData
    {
        public static SaveData Instance = new();
        internal static readonly JsonSerializerOptions Json = new() { IncludeFields = true, WriteIndented = true };

        public List<AreaStats> Areas_Safe = new();
        public AreaKey LastArea_Safe;

        public AreaModeStats Stats(AreaKey area) => Areas_Safe[area.ID].Modes[(int)area.Mode];

        public bool CheckStrawberry(EntityID id) => Stats(LastArea_Safe).Strawberries.Contains(id);

        /// <summary>Makes the chapter with this SID the last one played, adding it the first time.</summary>
        public AreaKey Enter(string sid)
        {
            int id = Areas_Safe.FindIndex(area => area.SID == sid);
            if (id < 0)
            {
                id = Areas_Safe.Count;
                Areas_Safe.Add(new AreaStats { SID = sid });
            }
            return LastArea_Safe = new AreaKey(id, sid);
        }

        /// <summary>
        /// In this stub, one JSON file holds the game's part and each registered module's save
        /// data, where the game reads XML saves and the loader keeps module save data in files of
        /// their own.
        /// </summary>
        public static void Load(string path)
        {
            JsonNode root = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) : new JsonObject();
            Instance = root["Game"]?.Deserialize<SaveData>(Json) ?? new SaveData();
            foreach (EverestModule module in Everest.Modules)
            {
                module._SaveData = (EverestModuleSaveData)(root[module.GetType().Name]?.Deserialize(module.SaveDataType, Json)
                    ?? Activator.CreateInstance(module.SaveDataType));
            }
        }

        public static void Save(string path)
        {
            JsonObject root = new() { ["Game"] = JsonSerializer.SerializeToNode(Instance, Json) };
            foreach (EverestModule module in Everest.Modules)
            {
                root[module.GetType().Name] = JsonSerializer.SerializeToNode(module._SaveData, module.SaveDataType, Json);
            }
            File.WriteAllText(path, root.ToJsonString(Json));
        }
    }

    public class EntityData
    {
        public string Name;
        public int ID;
        public Vector2 Position;
        public Dictionary<string, string> Values = new();
        public LevelData Level;

        public string Attr(string key, string defaultValue = "") => Values.TryGetValue(key, out string value) ? value : defaultValue;

        public string String(string key, string defaultValue = null) => Attr(key, defaultValue);
    }

    public class LevelData
    {
        public string Name;
        public List<EntityData> Entities = new();
    }

    /// <summary>A map: a JSON list of rooms (LevelData); its file name is the chapter's SID.</summary>
    public class MapData
    {
        public readonly string Filepath;
        public List<LevelData> Levels;
        public List<EntityData> Goldenberries = new();
        public int DetectedStrawberries;

        public MapData(string filepath)
        {
            Filepath = filepath;
            Load();
        }

        public string SID => Path.GetFileNameWithoutExtension(Filepath);

        public void Load() => On.Celeste.MapData.CallLoad(this);

        /// <summary>
        /// This stub reads a JSON list of rooms, where the game reads binary map files.
        /// </summary>
        public void orig_Load()
        {
            Levels = JsonSerializer.Deserialize<List<LevelData>>(File.ReadAllText(Filepath), SaveData.Json);
            foreach (LevelData level in Levels)
            {
                foreach (EntityData entity in level.Entities)
                {
                    entity.Level = level;
                    if (entity.Name == "strawberry")
                    {
                        DetectedStrawberries++;
                    }
                    else if (entity.Name == "goldenBerry")
                    {
                        Goldenberries.Add(entity);
                    }
                }
            }
        }
    }

    public class Session
    {
        public AreaKey Area;
        public MapData MapData;
        public HashSet<EntityID> Strawberries = new();

        /// <summary>A new session also starts every module's session anew.</summary>
        public Session(MapData mapData)
        {
            MapData = mapData;
            Area = SaveData.Instance.Enter(mapData.SID);
            foreach (EverestModule module in Everest.Modules)
            {
                module._Session = (EverestModuleSession)Activator.CreateInstance(module.SessionType);
            }
        }
    }

    public class Level : Scene
    {
        public static readonly Dictionary<string, Func<EntityData, Vector2, EntityID, Entity>> EntityLoaders = new()
        {
            ["strawberry"] = (data, offset, id) => new Strawberry(data, offset, id),
            ["goldenBerry"] = (data, offset, id) => new Strawberry(data, offset, id),
            ["heartGem"] = (data, offset, id) => new HeartGem(data, offset),
        };

        public Session Session;
        public bool Completed;
        public ParticleSystem ParticlesFG = new();
        public DisplacementRenderer Displacement = new();

        public Level(Session session)
        {
            Session = session;
            Add(new Player());
        }

        /// <summary>Enters a room: the player and the berries following it stay, the rest of the last room goes.</summary>
        public void LoadLevel(LevelData room)
        {
            foreach (Entity entity in Entities.entities.ToArray())
            {
                if (entity is not Player && entity is not Strawberry { Follower.HasLeader: true })
                {
                    Remove(entity);
                }
            }
            foreach (EntityData data in room.Entities)
            {
                // In this stub, each entity is placed with a zero offset, where the game offsets
                // it by the room's position.
                Add(EntityLoaders[data.Name](data, Vector2.Zero, new EntityID(room.Name, data.ID)));
            }
        }
    }

    public class Leader : Component
    {
        public List<Follower> Followers = new();

        public Leader() : base(false, false) { }

        public void GainFollower(Follower follower)
        {
            Followers.Add(follower);
            follower.Leader = this;
        }

        public void LoseFollower(Follower follower)
        {
            Followers.Remove(follower);
            follower.Leader = null;
        }
    }

    public class Follower : Component
    {
        public Leader Leader;

        public Follower() : base(false, false) { }

        public bool HasLeader => Leader != null;
    }

    public class Player : Entity
    {
        public Leader Leader = new();

        /// <summary>How many berries the player has collected in a row.</summary>
        public int StrawberryCollectIndex;

        public Player() => Add(Leader);
    }

    public interface IStrawberry
    {
        void OnCollect();
    }

    public class Strawberry : Entity, IStrawberry
    {
        public EntityID ID;
        public bool Golden;
        public bool isGhostBerry;
        public Follower Follower = new();
        protected Sprite sprite;

        public Strawberry(EntityData data, Vector2 offset, EntityID gid)
        {
            ID = gid;
            Position = data.Position + offset;
            Golden = data.Name == "goldenBerry";
            isGhostBerry = SaveData.Instance.CheckStrawberry(gid);
            Collider = new Collider { Width = 14f, Height = 14f };
            Add(Follower);
        }

        public override void Added(Scene scene) => On.Celeste.Strawberry.CallAdded(this, scene);

        public void orig_Added(Scene scene)
        {
            base.Added(scene);
            Add(sprite = GFX.SpriteBank.Create(Golden ? "goldberry" : "strawberry"));
        }

        /// <summary>Touched by the player: the berry follows it.</summary>
        public void OnPlayer(Player player) => On.Celeste.Strawberry.CallOnPlayer(this, player);

        /// <summary>
        /// In this stub, the berry only takes the player as its leader; the game also plays a touch
        /// sound.
        /// </summary>
        public void orig_OnPlayer(Player player)
        {
            if (!Follower.HasLeader)
            {
                player.Leader.GainFollower(Follower);
            }
        }

        public void OnCollect() => On.Celeste.Strawberry.CallOnCollect(this);

        public void orig_OnCollect()
        {
            Level level = SceneAs<Level>();
            Follower.Leader?.LoseFollower(Follower);
            level.Session.Strawberries.Add(ID);
            SaveData.Instance.Stats(level.Session.Area).Strawberries.Add(ID);
            Add(new Coroutine(CollectRoutine(level.Tracker.GetEntity<Player>().StrawberryCollectIndex++)));
        }

        public override void Update() => orig_Update();

        /// <summary>A berry following the player is collected: a red one at once, a golden one once the level is completed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void orig_Update()
        {
            base.Update();
            // In this stub, a red berry is collected on the first update after it gains a leader,
            // where the game waits until the player stands on safe ground.
            if (Follower.HasLeader)
            {
                bool collectable = !Golden;
                if (Golden && (Scene as Level).Completed)
                {
                    collectable = true;
                }
                if (collectable)
                {
                    OnCollect();
                }
            }
        }

        protected internal IEnumerator CollectRoutine(int collectIndex)
        {
            Console.WriteLine($"strawberry: {GetType().Name} {ID} collected, chain index {collectIndex}");
            Audio.Play("event:/game/general/strawberry_get", Position);
            sprite.Play("collect");
            yield return 0.5f;
            RemoveSelf();
        }
    }

    public class HeartGem : Entity
    {
        public HeartGem(EntityData data, Vector2 offset) => Position = data.Position + offset;

        public void OnPlayer(Player player) => Add(new Coroutine(CollectRoutine(player)));

        /// <summary>Collects the followers that are berries of other kinds, then runs the heart's own routine.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected IEnumerator CollectRoutine(Player player)
        {
            foreach (Follower follower in player.Leader.Followers.ToArray())
            {
                if (follower.Entity is IStrawberry berry && follower.Entity is not Strawberry)
                {
                    berry.OnCollect();
                }
            }
            return orig_CollectRoutine(player);
        }

        /// <summary>Collects the strawberries following the player, grows to full size, then waits.</summary>
        protected IEnumerator orig_CollectRoutine(Player player)
        {
            Follower[] followers = player.Leader.Followers.ToArray();
            List<Strawberry> berries = new();
            foreach (Follower follower in followers)
            {
                if (follower.Entity is Strawberry berry)
                {
                    berries.Add(berry);
                }
            }
            foreach (Strawberry berry in berries)
            {
                berry.OnCollect();
            }
            float scale = 0f;
            while (scale < 0.99f)
            {
                scale += (1f - scale) * 0.1f;
                yield return null;
            }
            yield return 2f;
            RemoveSelf();
        }
    }

    public class StrawberriesCounter : Component
    {
        public bool Golden;

        public StrawberriesCounter() : base(true, true) { }

        public override void Render()
        {
            string icon = "collectables/strawberry";
            if (Golden)
            {
                icon = "collectables/goldberry";
            }
            GFX.Gui[icon].Draw(Entity.Position);
        }
    }

    /// <summary>The chapter panel of the overworld, showing one chapter side.</summary>
    public class OuiChapterPanel : Entity
    {
        public AreaKey Area;
        public MapData Data;
        public StrawberriesCounter strawberries = new();

        public OuiChapterPanel(AreaKey area, MapData data)
        {
            Area = area;
            Data = data;
            Add(strawberries);
        }

        /// <summary>The golden card shows once one of the map's golden berries is recorded in the save.</summary>
        public override void Render()
        {
            AreaModeStats stats = SaveData.Instance.Stats(Area);
            strawberries.Golden = Data.Goldenberries.Any(berry => stats.Strawberries.Contains(new EntityID(berry.Level.Name, berry.ID)));
            string cardTop = "areaselect/cardtop", card = "areaselect/card";
            if (strawberries.Golden)
            {
                cardTop = "areaselect/cardtop_golden";
                card = "areaselect/card_golden";
            }
            GFX.Gui[cardTop].Draw(Position);
            GFX.Gui[card].Draw(Position);
            base.Render();
        }
    }
}

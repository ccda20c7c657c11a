// Stand-in for the game's engine library (Monocle), written from what the mod calls: scenes,
// entities, components, the tracker, sprites, textures, particles, shakes and coroutines.
// Host services print one line each, so a run shows what the mod asked of the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xna.Framework;

namespace Monocle
{
    public class Engine
    {
        public static Engine Instance = new global::Celeste.Celeste();
        /// <summary>
        /// This stub uses a fixed step of one sixtieth of a second, where the engine measures each
        /// frame's time.
        /// </summary>
        public static float DeltaTime = 1f / 60f;

        public Scene scene;

        public static Scene Scene
        {
            get => Instance.scene;
            set => Instance.scene = value;
        }
    }

    public class EntityList
    {
        public List<Entity> entities = new();
    }

    public class Scene
    {
        public EntityList Entities = new();
        public Tracker Tracker;

        public Scene() => Tracker = new Tracker(this);

        public void Add(Entity entity)
        {
            // In this stub, the entity joins the list and gets Added at once, where Monocle queues
            // it until the entity lists update.
            Entities.entities.Add(entity);
            entity.Added(this);
        }

        public void Remove(Entity entity)
        {
            // In this stub, removal is also immediate, where Monocle queues it.
            if (Entities.entities.Remove(entity))
            {
                entity.Removed(this);
            }
        }

        public virtual void Update()
        {
            foreach (Entity entity in Entities.entities.ToArray())
            {
                if (entity.Scene == this && entity.Active)
                {
                    entity.Update();
                }
            }
        }

        public virtual void Render()
        {
            foreach (Entity entity in Entities.entities.Where(e => e.Visible).ToArray())
            {
                entity.Render();
            }
        }
    }

    /// <summary>Lists a scene's entities by type; only the types added to the tracker can be asked for.</summary>
    public class Tracker
    {
        static readonly Dictionary<Type, bool> trackedTypes = new() { [typeof(global::Celeste.Player)] = false };
        readonly Scene scene;

        public Tracker(Scene scene) => this.scene = scene;

        /// <summary>
        /// In this stub, types are known only through this call and the seeded Player, where
        /// Monocle also tracks each type marked with its Tracked attribute.
        /// </summary>
        public static void AddTypeToTracker(Type type, Type trackedAs = null, bool inheritAll = false) => trackedTypes[trackedAs ?? type] = inheritAll;

        public List<Entity> GetEntities<T>() where T : Entity =>
            trackedTypes.TryGetValue(typeof(T), out bool inheritAll)
                ? scene.Entities.entities.Where(e => inheritAll ? e is T : e.GetType() == typeof(T)).ToList()
                : throw new Exception($"Type {typeof(T).Name} is not tracked");

        public T GetEntity<T>() where T : Entity => GetEntities<T>().FirstOrDefault() as T;
    }

    public class Collider
    {
        public float Width, Height;
        public Vector2 HalfSize => new(Width / 2f, Height / 2f);
    }

    public class Entity
    {
        public Vector2 Position;
        public Scene Scene;
        public bool Active = true, Visible = true;
        public Collider Collider;
        public List<Component> Components = new();

        /// <summary>Colliders are centred on the entity.</summary>
        public Vector2 Center => Position;

        public T SceneAs<T>() where T : Scene => Scene as T;

        public void Add(Component component)
        {
            Components.Add(component);
            component.Entity = this;
        }

        public void Remove(Component component)
        {
            if (Components.Remove(component))
            {
                component.Entity = null;
            }
        }

        public void RemoveSelf() => Scene?.Remove(this);

        public virtual void Added(Scene scene) => Scene = scene;

        public virtual void Removed(Scene scene) => Scene = null;

        public virtual void Update()
        {
            foreach (Component component in Components.Where(c => c.Active).ToArray())
            {
                component.Update();
            }
        }

        public virtual void Render()
        {
            foreach (Component component in Components.Where(c => c.Visible).ToArray())
            {
                component.Render();
            }
        }
    }

    public class Component
    {
        public Entity Entity;
        public bool Active, Visible;

        public Component(bool active, bool visible)
        {
            Active = active;
            Visible = visible;
        }

        public virtual void Update() { }

        public virtual void Render() { }

        public void RemoveSelf() => Entity?.Remove(this);
    }

    /// <summary>Runs an iterator: its first step at once, then one step a frame; a float it yields waits that many seconds.</summary>
    public class Coroutine : Component
    {
        readonly IEnumerator routine;
        float wait;
        public float Time;

        public Coroutine(IEnumerator routine) : base(true, false)
        {
            this.routine = routine;
            // In this stub, the first step runs in the constructor, where Monocle's coroutine
            // waits for its first update.
            Step();
        }

        public override void Update()
        {
            Time += Engine.DeltaTime;
            if ((wait -= Engine.DeltaTime) <= 0f)
            {
                Step();
            }
        }

        void Step()
        {
            if (routine.MoveNext())
            {
                // A yielded IEnumerator counts as no wait here and is not run as a nested routine,
                // unlike in Monocle.
                wait = routine.Current is float seconds ? seconds : 0f;
                return;
            }
            // In this stub, a finished routine is only deactivated, where Monocle removes the
            // coroutine by default.
            Active = false;
            Console.WriteLine($"coroutine: {Entity?.GetType().Name} routine ended after {Time:0.00} s");
        }
    }

    public class Shaker : Component
    {
        public Vector2 Value;
        float timer;
        bool removeOnFinish;

        public Shaker() : base(true, false) { }

        public void ShakeFor(float seconds, bool removeOnFinish)
        {
            timer = seconds;
            this.removeOnFinish = removeOnFinish;
        }

        public override void Update()
        {
            timer -= Engine.DeltaTime;
            Value = timer > 0f ? new Vector2(Random.Shared.Next(2) * 2 - 1, Random.Shared.Next(2) * 2 - 1) : Vector2.Zero;
            if (timer <= 0f && removeOnFinish)
            {
                RemoveSelf();
            }
        }
    }

    public class MTexture
    {
        public readonly string Path;

        public MTexture(string path) => Path = path;

        public void Draw(Vector2 position) => Console.WriteLine($"draw: {Path} at {position}");
    }

    public class Atlas
    {
        readonly string name;

        public Atlas(string name) => this.name = name;

        public MTexture this[string path] => new($"{name}:{path}");
    }

    /// <summary>A sprite built from a Sprites.xml element: its texture path and its animations by id.</summary>
    public class Sprite : Component
    {
        readonly XElement definition;
        XElement animation;
        public string CurrentAnimationID;
        public Color Color = Color.White;
        public Vector2 Position;

        public Sprite(XElement definition) : base(false, true)
        {
            this.definition = definition;
            Play((string)definition.Attribute("start"));
        }

        public Vector2 RenderPosition
        {
            get => Entity.Position + Position;
            set => Position = value - Entity.Position;
        }

        public void Play(string id)
        {
            animation = definition.Elements().FirstOrDefault(a => (string)a.Attribute("id") == id)
                ?? throw new Exception($"No animation '{id}' in sprite '{definition.Name}'");
            CurrentAnimationID = id;
        }

        /// <summary>
        /// This stub always draws frame 00 of the current animation, where Monocle's sprite steps
        /// through the frames.
        /// </summary>
        public override void Render() =>
            global::Celeste.GFX.Game[$"{definition.Attribute("path")?.Value}{animation.Attribute("path")?.Value}00"].Draw(RenderPosition);
    }

    public class SpriteBank
    {
        readonly Dictionary<string, XElement> sprites = new();

        public void Load(XDocument document)
        {
            foreach (XElement sprite in document.Root.Elements())
            {
                sprites[sprite.Name.LocalName] = sprite;
            }
        }

        public Sprite Create(string id) =>
            new(sprites.TryGetValue(id, out XElement definition) ? definition : throw new Exception($"Sprite bank holds no sprite '{id}'"));
    }

    public class Chooser<T>
    {
        readonly T[] choices;

        public Chooser(params T[] choices) => this.choices = choices;

        public T Choose() => choices[Random.Shared.Next(choices.Length)];
    }

    public class ParticleType
    {
        public enum RotationModes { None }

        public Chooser<MTexture> SourceChooser;
        public Color Color;
        public Vector2 Acceleration;
        public float LifeMin, LifeMax, Size, SizeRange, Direction, DirectionRange, SpeedMin, SpeedMax;
        public RotationModes RotationMode;
        public bool ScaleOut, UseActualDeltaTime;
    }

    public class ParticleSystem
    {
        public void Emit(ParticleType type, int amount, Vector2 position, Vector2 positionRange, Color color) =>
            Console.WriteLine($"particles: {amount} x {type.SourceChooser.Choose().Path} at {position} +- {positionRange}");
    }
}

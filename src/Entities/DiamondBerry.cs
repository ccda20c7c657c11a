/*
 * Defines a golden-type berry that stays in a level only when the current chapter side is
 * completed, and that can be collected only while every red strawberry in the map is collected or
 * following the player. Static Load installs IL and On hooks into Strawberry, HeartGem, MapData,
 * StrawberriesCounter and OuiChapterPanel, and Unload removes them; the _hooksLoaded flag stops
 * either from running twice in a row. Touching a golden while a diamond berry is in the level
 * removes the other goldens and sets a session flag that removes goldens as they are added later.
 * On collection, the per-chapter count and sprite style are written to module save data, which the
 * counter and chapter-panel hooks read to swap icons and card art. In the heart collection
 * routine, the shared foundDiamondBerry flag is reset and then set by injected delegates, so that
 * the speed and wait-time delegates change only runs where a diamond berry is among the collected
 * berries.
 */
using System;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste;
using Celeste.Mod;
using System.Collections.Generic;
using MonoMod.ModInterop;
using MonoMod.RuntimeDetour;

using System.Reflection;
using System.Runtime.CompilerServices;

using MonoMod.Utils;

using Mono.Cecil;
using Mono.Cecil.Cil;

using MonoMod.Cil;

using Celeste.Mod.UI;
using System.Linq;
using static Celeste.Mod.DiamondBerry.DiamondBerryModule;
using Microsoft.Xna.Framework.Graphics;

namespace Celeste.Mod.DiamondBerry.Entities
{
    [global::Celeste.Mod.Entities.CustomEntity("DiamondBerry/DiamondBerry")]
    [global::Celeste.Mod.Entities.RegisterStrawberry(tracked: false, blocksCollection: true)]
    public class DiamondBerry : Strawberry
    {
        /// <summary>
        /// Always set to true by the constructor; OnPlayerPatch checks it on every diamond berry in
        /// the level to decide whether touching a golden removes the other goldens.
        /// </summary>
        private bool MutuallyExclusiveGoldens; 
        private bool RemoveOnLeaveRoom;
        /// <summary>
        /// Chosen from the map's style attribute; it selects the sprite bank entries in Added, and
        /// its enum name is stored in save data when the berry is registered.
        /// </summary>
        private SpriteStyle spriteStyle;

        /// <summary>
        /// Shared by every instance and built by the first constructor that finds it null, so the
        /// dust texture is fetched from GFX only once.
        /// </summary>
        private static ParticleType diamondParticle;

        /// <summary>
        /// Counts frames since the sprite left its idle animation and stops at 5; it drives both
        /// the particle emission in Update and the shake scale in Render.
        /// </summary>
        private int frameCount = 0;
        private Shaker shaker;

        /// <summary>
        /// Defaults used when the map entity gives no attribute; the constructor reads attributes
        /// named after these fields.
        /// </summary>
        private string collectAudioPath = "event:/diamond_berry_normal";
        private string collectAudio1UpPath = "event:/diamond_berry_1_up";

        /// <summary>
        /// GetStateMachineTarget resolves each coroutine to the MoveNext of its iterator, so the IL
        /// hooks patch the routine's body rather than the method that only creates the iterator.
        /// </summary>
        static MethodInfo
            Strawberry_OrigUpdate = typeof(Strawberry).GetMethod("orig_Update"),
            Strawberry_OnCollect = typeof(Strawberry).GetMethod("OnCollect"),
            Strawberry_CollectRoutine = typeof(Strawberry).GetMethod("CollectRoutine", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetStateMachineTarget(),
            HeartGem_CollectRoutine = typeof(HeartGem).GetMethod("orig_CollectRoutine", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetStateMachineTarget();

        /// <summary>
        /// Kept in fields so that Unload can dispose exactly the hooks that Load created.
        /// </summary>
        static ILHook  orig_UpdateHook,
                       orig_StrawberryCollectRoutineHook,
                       orig_HeartCollectRoutineHook;

        static bool _hooksLoaded = false;

        /// <summary>
        /// Shared only by the delegates injected into HeartGem's collect routine: it is reset
        /// before the berries are collected, set when any of them is a DiamondBerry, and then read
        /// by GetEndSpeed and GetEndTime.
        /// </summary>
        static bool foundDiamondBerry = false;

        /// <summary>
        /// The Vanilla paths are used when the stored style is the default one, and the Sleek paths
        /// are used for any other style.
        /// </summary>
        static string
            diamondCardFilePathVanilla = "areaselect/DiamondBerry/card_diamond",
            diamondCardTopFilePathVanilla = "areaselect/DiamondBerry/cardtop_diamond",
            diamondCardFilePathSleek = "areaselect/DiamondBerry/card_diamond_galvovan",
            diamondCardTopFilePathSleek = "areaselect/DiamondBerry/cardtop_diamond_galvovan";

        /// <summary>
        /// Upper bound that GetEndSpeed places on the heart routine's value when a diamond berry
        /// was collected.
        /// </summary>
        static float diamondCollectRate = 0.035f;

        /// <summary>
        /// collectIndex belongs to the iterator state-machine class of CollectRoutine, so it is
        /// reached through MoveNext's real declaring type; the collect-routine IL hook loads it to
        /// pick the diamond audio.
        /// </summary>
        static FieldInfo collectIndexFieldReference = typeof(Strawberry)
            .GetMethod(nameof(Strawberry.CollectRoutine),
                BindingFlags.Instance | BindingFlags.NonPublic).GetStateMachineTarget().GetRealDeclaringType().GetField("collectIndex");

        public DiamondBerry(EntityData data, Vector2 offset, EntityID gid) : base(data, offset, gid)
        {
            // The attribute key is the field name, so renaming collectAudioPath or
            // collectAudio1UpPath changes which map attribute is read.
            collectAudioPath = data.String(nameof(collectAudioPath), "event:/diamond_berry_normal");
            collectAudio1UpPath = data.String(nameof(collectAudio1UpPath), "event:/diamond_berry_1_up");

            if (diamondParticle == null)
            {
                diamondParticle = new ParticleType
                {
                    SourceChooser = new Chooser<MTexture>(
                        GFX.Game["particles/diamondberry/dust1"]
                    ),
                    Color = Color.White,
                    Acceleration = new Vector2(0f, 4f),
                    LifeMin = 0.3f,
                    LifeMax = 0.5f,
                    Size = 0.7f,
                    SizeRange = 0.2f,
                    Direction = (float)Math.PI / 2f,
                    DirectionRange = 0.5f,
                    SpeedMin = 5f,
                    SpeedMax = 15f,
                    RotationMode = ParticleType.RotationModes.None,
                    ScaleOut = true,
                    UseActualDeltaTime = true
                };
            }

            // Marking the berry golden is what the golden-only checks in OnPlayerPatch and
            // OnAddedPatch depend on; Added sets it again before base.Added runs.
            Golden = true;
            MutuallyExclusiveGoldens = true;
            RemoveOnLeaveRoom = true;

            // Any style value other than the default text selects Galvovan.
            if (data.Attr("style", "Vanilla Styling by Zalvino") == "Vanilla Styling by Zalvino")
            {
                spriteStyle = SpriteStyle.Zalvino;
            }
            else
            {
                spriteStyle = SpriteStyle.Galvovan;
            }
        }

        public override void Render()
        {
            // The entity is hidden only while base.Render runs, and its previous visibility is
            // then restored, so code after rendering sees the value unchanged.
            bool oldVisible = Visible;
            Visible = false;
            base.Render();
            Visible = oldVisible;
            // This is set after base.Render, so nothing drawn inside that call uses the offset.
            // The factor frameCount / 2 grows to 2.5 at frameCount 5, so a shake of (2, 0) moves
            // the sprite 5 pixels; with no shaker the sprite sits at Position.
            sprite.RenderPosition = Position + (frameCount / 2f) * (shaker?.Value ?? Vector2.Zero);
        }

        public override void Update()
        {
            base.Update();

            // Counts at most five frames once the sprite is no longer idle.
            if (sprite.CurrentAnimationID != "idle" && frameCount < 5)
            {
                 frameCount++;
            }

            // This is tested after the increment, so particles are emitted on the frames where
            // frameCount becomes 1 through 4, and they stop once it reaches 5.
            if (sprite.CurrentAnimationID != "idle" && frameCount < 5)
            {
                 SceneAs<Level>().ParticlesFG.Emit(diamondParticle, 1, Center, Collider.HalfSize, Color.White);

                // Only the first non-idle frame creates the shaker, starts the 0.3 second shake
                // and adds the displacement burst. The field stays set after the shaker removes
                // itself, so this happens once per instance.
                if (shaker == null)
                {
                    Add(shaker = new Shaker());
                    shaker.ShakeFor(0.3f, removeOnFinish: true);
                    SceneAs<Level>().Displacement.AddBurst(Position, 0.40f, 12, 36, 0.20f, null);
                }
            }
        }
        public override void Added(Scene scene)
        {
            // Set before base.Added so that the vanilla Added and the OnAddedPatch hook already
            // see this berry as golden.
            Golden = true;
            base.Added(scene);

            Level level = scene as Level;

            // The berry exists only on chapter sides that the save marks as completed. Otherwise
            // it is removed from the scene and hidden at once, before any sprite is built.
            if (!SaveData.Instance.Areas_Safe[level.Session.Area.ID].Modes[(int)level.Session.Area.Mode].Completed)
            {
                scene.Remove(this);
                Visible = false;
                return;
            }

            // The sprite built by the base class is replaced by one from the sprite bank, chosen
            // by style.
            Remove(sprite);

            //Sprites
            switch (spriteStyle)
            {
                case SpriteStyle.Zalvino:
                    {
                        // A berry already recorded as collected in the save uses the ghost sprite,
                        // tinted to 80 percent white.
                        if (SaveData.Instance.CheckStrawberry(ID))
                        {
                            sprite = GFX.SpriteBank.Create("ghostDiamondBerry");
                            sprite.Color = Color.White * 0.8f;
                        }
                        else
                        {
                            sprite = GFX.SpriteBank.Create("diamondBerry");
                        }
                        break;
                    }

                case SpriteStyle.Galvovan:
                    {
                        if (SaveData.Instance.CheckStrawberry(ID))
                        {
                            sprite = GFX.SpriteBank.Create("ghostDiamondBerryNerf");
                            sprite.Color = Color.White * 0.8f;
                        }
                        else
                        {
                            sprite = GFX.SpriteBank.Create("diamondBerryNerf");
                        }
                        break;
                    }
            }

            Add(sprite);
        }
        /// <summary>
        /// Returns true when the red strawberries collected in this session, plus the non-golden
        /// berries that follow the player but are not yet collected, equal the map's detected
        /// strawberry count. Collected goldens are subtracted, and these include diamond berries,
        /// which OnLoadPatch adds to Goldenberries. Example: 20 detected, 19 collected IDs of which
        /// 1 is golden, and 2 red berries in the train gives 19 - 1 + 2 = 20, so the result is
        /// true.
        /// </summary>
        private static bool HasAllRedBerries()
        {
            // Basic stuff to gather up all the berries. Count the total amount of strawberries, store the countable goldens and the collected strawberries
            Session session = (Engine.Scene as Level)?.Session;

            // Without a Level scene there is no session, so the check fails.
            if (session == null)
            {
                return false;
            }

            int strawberryCount = session.MapData.DetectedStrawberries,
                countGoldenCollected = 0;

            List<EntityData> goldenBerries = session.MapData.Goldenberries;

            HashSet<EntityID> collectedStrawberries = session.Strawberries;

            foreach (EntityData entityData in goldenBerries)
            {
                EntityID berryID = new(entityData.Level.Name, entityData.ID);

                if (collectedStrawberries.Contains(berryID))
                {
                    countGoldenCollected++;
                }
            }

            // Now count the follower berries in the player's train that are not golden or stored in memory.
            List<Strawberry> followingBerries = new();

            Player player = Engine.Scene.Tracker.GetEntity<Player>();

            if (player != null)
            {
                foreach (Follower follower in player.Leader.Followers)
                {
                    if (follower.Entity is Strawberry strawberry)
                    {
                        followingBerries.Add(strawberry);
                    }
                }
            }

            int notCollectedButStillFollowingBerriesCount = 0;

            foreach (Strawberry strawberry in followingBerries)
            {
                // A berry already in the collected set was counted there, so it is skipped here to
                // avoid counting it twice; goldens are left out, just as they were subtracted
                // above.
                if (strawberry.Follower.HasLeader && !collectedStrawberries.Contains(strawberry.ID) && !strawberry.Golden)
                {
                    notCollectedButStillFollowingBerriesCount++;
                }
            }

            //Check if the amount of strawberries are all collected, including the "ghost" strawberries in the train
            return strawberryCount == collectedStrawberries.Count - countGoldenCollected + notCollectedButStillFollowingBerriesCount;
        }

        #region Hooks and ILHooks

        public static void Load()
        {
            if (_hooksLoaded)
            {
                return;
            }

            // The three ILHooks target methods found by reflection, so they are created directly
            // and held in fields for disposal; the other hooks use the On and IL events.
            orig_UpdateHook = new ILHook(Strawberry_OrigUpdate, UpdatePatch);
            orig_StrawberryCollectRoutineHook = new ILHook(Strawberry_CollectRoutine, StrawberryCollectRoutinePatch);
            orig_HeartCollectRoutineHook = new ILHook(HeartGem_CollectRoutine, Heartorig_CollectRoutinePatch);

            On.Celeste.Strawberry.OnPlayer += OnPlayerPatch;
            On.Celeste.Strawberry.OnCollect += OnCollectPatch;
            On.Celeste.MapData.Load += OnLoadPatch;
            On.Celeste.Strawberry.Added += OnAddedPatch;

            IL.Celeste.StrawberriesCounter.Render += StrawberriesCounterRenderPatch;
            IL.Celeste.OuiChapterPanel.Render += OuiChapterPanelRenderPatch;

            IL.Celeste.HeartGem.CollectRoutine += HeartCollectRoutinePatch;

            _hooksLoaded = true;
        }

        public static void Unload()
        {
            if (!_hooksLoaded)
            {
                return;
            }

            // Disposing the ILHooks restores the routines, and the event removals below mirror
            // Load one for one.
            orig_UpdateHook.Dispose();
            orig_StrawberryCollectRoutineHook.Dispose();
            orig_HeartCollectRoutineHook.Dispose();

            On.Celeste.Strawberry.OnPlayer -= OnPlayerPatch;
            On.Celeste.Strawberry.OnCollect -= OnCollectPatch;
            On.Celeste.MapData.Load -= OnLoadPatch;
            On.Celeste.Strawberry.Added -= OnAddedPatch;

            IL.Celeste.StrawberriesCounter.Render -= StrawberriesCounterRenderPatch;
            IL.Celeste.OuiChapterPanel.Render -= OuiChapterPanelRenderPatch;

            IL.Celeste.HeartGem.CollectRoutine -= HeartCollectRoutinePatch;

            _hooksLoaded = false;
        }

        #region ILHooks

        private static void HeartCollectRoutinePatch(ILContext il)
        {
            ILCursor cursor = new(il);

            // hook into strawberry collection call - so we can adjust the collect rate
            cursor.TryGotoNext(instruction => instruction.MatchCallOrCallvirt<IStrawberry>("OnCollect"));
            // The cursor sits before the OnCollect call with the berry on top of the stack. The
            // dup gives CheckAndLogDiamondBerry its own copy, which the delegate consumes, so the
            // call still receives the berry.
            cursor.EmitDup();
            cursor.EmitDelegate<Action<Strawberry>>(CheckAndLogDiamondBerry);
        }

        /// <summary>
        /// This patch is used to change the icon in the chapter panel (changing it from the strawberry to the diamond berry)
        /// </summary>
        /// <param name="ilContext"></param>
        private static void StrawberriesCounterRenderPatch(ILContext ilContext)
        {
            ILCursor cursor = new(ilContext);
            cursor.TryGotoNext(MoveType.After, instr => instr.MatchLdstr("collectables/strawberry"));
            // After the ldstr the path string is on the stack; the delegate takes it and pushes a
            // replacement, so the code that loads the texture is unchanged.
            cursor.EmitDelegate(ReplaceStrawberry);
            cursor.TryGotoNext(MoveType.After, instr => instr.MatchLdstr("collectables/goldberry"));
            // The gold icon is swapped whenever the current area has a recorded diamond berry,
            // whereas the red icon also needs the chapter panel to be open.
            cursor.EmitDelegate(ReplaceGoldBerry);
        }

        /// <summary>
        /// Ignores its input and returns either the diamond icon or the vanilla strawberry path.
        /// The diamond icon appears only on an open chapter panel for an area with a recorded
        /// diamond berry.
        /// </summary>
        private static string ReplaceStrawberry(string str)
        {
            if (DiamondBerryObtained() && IsChapterPanel())
            {
                return "collectables/DiamondBerry/diamondberry";
            }

            return "collectables/strawberry";
        }

        private static bool IsChapterPanel()
        {
            // Scans every entity of the running scene for an OuiChapterPanel that is both active
            // and visible.
            return Celeste.Instance.scene.Entities.entities.Any(entity =>
                (entity is OuiChapterPanel && entity.Active && entity.Visible));
        }

        private static string ReplaceGoldBerry(string str)
        {
            if (DiamondBerryObtained())
            {
                return "collectables/DiamondBerry/diamondberry";
            }

            return "collectables/goldberry";
        }

        /// <summary>
        /// Hooks into the Heart gem collect routine to add a delay for collection speed. Since they don't
        /// have collection times, I am forced to use "magic numbers" to reduce the lerping speeds.
        /// </summary>
        /// <param name="il">The il context object for this routine.</param>
        private static void Heartorig_CollectRoutinePatch(ILContext il)
        {
            ILCursor cursor = new(il);

            // hook into strawberry collection call - so we can adjust the collect rate
            // mark found strawberries as collected
            cursor.TryGotoNext(instruction => instruction.MatchCallOrCallvirt<Strawberry>("OnCollect"));
            // Moves back to the load just before the first OnCollect and clears the flag there;
            // CheckAndLogDiamondBerry afterwards only ORs into it.
            cursor.TryGotoPrev(instruction => instruction.MatchLdloc3());
            // The delegate takes nothing from the stack and leaves nothing on it, so the flag is
            // cleared each time execution reaches this point without disturbing the routine.
            cursor.EmitDelegate(ResetFoundDiamondBerry);

            // hook into strawberry collection call - so we can adjust the collect rate
            cursor.TryGotoNext(instruction => instruction.MatchCallOrCallvirt<Strawberry>("OnCollect"));
            cursor.EmitDup();
            cursor.EmitDelegate<Action<Strawberry>>(CheckAndLogDiamondBerry);

            // increase levels lerp dramatically instantly
            cursor.TryGotoNext(instr => instr.MatchMul());
            // Inserted before the first mul after that call, so GetEndSpeed rewrites the float on
            // top of the stack just before the multiplication.
            cursor.EmitDelegate<Func<float, float>>(GetEndSpeed);
            cursor.TryGotoNext(MoveType.After, instr => instr.MatchLdcR4(2f));
            // The 2f constant just pushed passes through GetEndTime, which turns it into 4f when a
            // diamond berry was found.
            cursor.EmitDelegate(GetEndTime);
        }

        private static void ResetFoundDiamondBerry()
        {
            foundDiamondBerry = false;
        }

        private static void CheckAndLogDiamondBerry(Strawberry strawberry)
        {
            foundDiamondBerry |= strawberry is DiamondBerry;
        }

        /// <summary>
        /// Time delay speed of heart collection
        /// </summary>
        private static float GetEndSpeed(float f)
        {
            // Caps the value at diamondCollectRate only when a diamond berry was collected. For
            // example, 0.1 becomes 0.035, while 0.02, or any value in a run without a diamond
            // berry, passes through unchanged.
            if (f <= diamondCollectRate)
            {
                return f;
            }

            // if didn't find diamond berry, continue as usual
            if (!foundDiamondBerry)
            {
                return f;
            }

            return diamondCollectRate;
        }

        /// <summary>
        /// Change wait time delay of heart gem collection
        /// </summary>
        private static float GetEndTime(float f)
        {
            // When a diamond berry was collected, any value below 2.5 is replaced by 4; the 2
            // pushed in the heart routine becomes 4, and values of 2.5 or more are left alone.
            if (f >= 2.5f) // check if heart gem
            {
                return f;
            }

            // if didn't find diamond berry, continue as usual
            if (!foundDiamondBerry)
            {
                return f;
            }

            return 4f;
        }

        #endregion


        #region OuiChapterPanel Hooks
        /// <summary>
        /// Looks up the entry for the last selected area's SID and is true only when that entry
        /// exists with a count above zero. It returns false when no vanilla save is loaded, and it
        /// creates an empty dictionary if the field is null, so the card replacers that call it
        /// first can look up entries.
        /// </summary>
        private static bool DiamondBerryObtained()
        {
            if (SaveData.Instance == null)
            {
                return false;
            }

            var curArea = SaveData.Instance.LastArea_Safe;

            if (DiamondBerryModule.SaveData.DiamondBerryCountNew == null)
            {
                DiamondBerryModule.SaveData.DiamondBerryCountNew = new();
            }

            return DiamondBerryModule.SaveData.DiamondBerryCountNew.TryGetValue(curArea.SID, out DiamondBerryModuleSaveData.BerryCount berryCount) && berryCount.count > 0;
        }

        /// <summary>
        /// The stored type string is compared with the default style's enum name. A berry collected
        /// in that style gets the Vanilla card top, and any other style gets the Sleek one; without
        /// a recorded berry the original path is kept.
        /// </summary>
        private static string ReplaceGoldenCardTop(string str)
        {
            var curArea = SaveData.Instance.LastArea_Safe;

            if (DiamondBerryObtained() && DiamondBerryModule.SaveData.DiamondBerryCountNew.TryGetValue(curArea.SID, out DiamondBerryModuleSaveData.BerryCount berryCount))
            {
                return berryCount.type == SpriteStyle.Zalvino.ToString() ? diamondCardTopFilePathVanilla : diamondCardTopFilePathSleek;
            }
            else if (!DiamondBerryObtained())
            {
                return str;
            }

            return diamondCardTopFilePathVanilla;
        }

        /// <summary>
        /// Makes the same style choice for the card body as ReplaceGoldenCardTop makes for the top,
        /// so both parts come from the same set.
        /// </summary>
        private static string ReplaceGoldenCard(string str)
        {
            var curArea = SaveData.Instance.LastArea_Safe;

            if (DiamondBerryObtained() && DiamondBerryModule.SaveData.DiamondBerryCountNew.TryGetValue(curArea.SID, out DiamondBerryModuleSaveData.BerryCount berryCount))
            {
                return berryCount.type == SpriteStyle.Zalvino.ToString() ? diamondCardFilePathVanilla : diamondCardFilePathSleek;
            }

            return str;
        }

        private static void OuiChapterPanelRenderPatch(ILContext il)
        {
            ILCursor cursor = new(il);

            // Change the card's top part
            cursor.TryGotoNext(MoveType.After, instr => instr.MatchLdstr("areaselect/cardtop_golden"));
            // Each delegate is emitted right after its ldstr and swaps the pushed path, leaving
            // the rest of the render code to load whichever texture is returned.
            cursor.EmitDelegate(ReplaceGoldenCardTop);

            // Change the rest of the card
            cursor.TryGotoNext(MoveType.After, instr => instr.MatchLdstr("areaselect/card_golden"));
            cursor.EmitDelegate(ReplaceGoldenCard);
        }
        #endregion

        /// <summary>
        /// Runs the vanilla Added first. Once the session flag is set, it then removes any golden
        /// berry, including diamond berries, because they set Golden before base.Added.
        /// </summary>
        private static void OnAddedPatch(On.Celeste.Strawberry.orig_Added orig, Strawberry self, Scene scene)
        {
            orig(self, scene);
            if (self.Golden && DiamondBerryModule.Session.MutuallyExclusiveGoldens)
            {
                scene.Remove(self);
            }
        }

        private static void OnPlayerPatch(On.Celeste.Strawberry.orig_OnPlayer orig, Strawberry self, Player player)
        {
            if (self.Golden)
            {
                // GetEntities<Strawberry> depends on the module's Initialize having registered
                // Strawberry with the tracker.
                List<Entity> berries = self.SceneAs<Level>().Tracker.GetEntities<Strawberry>();
                // Touching a golden, including a diamond berry itself, removes every other golden
                // in the level and sets the session flag that OnAddedPatch checks. This happens
                // only when some diamond berry in the level has MutuallyExclusiveGoldens set.
                if (berries.Any(entity => entity is DiamondBerry diamondBerry && diamondBerry.MutuallyExclusiveGoldens))
                {
                    foreach (Strawberry straw in berries)
                    {
                        if (self != straw && straw.Golden)
                        {
                            self.SceneAs<Level>().Remove(straw);
                        }
                    }

                    DiamondBerryModule.Session.MutuallyExclusiveGoldens = true;
                }
            }

            // The vanilla handling runs afterwards in every case, whether or not other goldens
            // were removed.
            orig(self, player);
        }

        private static void OnLoadPatch(On.Celeste.MapData.orig_Load orig, MapData self)
        {
            orig(self);
            //add berries to strawberry count there's almost definitely a better way to do this
            foreach (LevelData levelData in self.Levels)
            {
                foreach (EntityData entityData in levelData.Entities)
                {
                    // Listing diamond berries among the goldens lets HasAllRedBerries subtract a
                    // collected diamond berry from the session's collected set.
                    if (entityData.Name == "DiamondBerry/DiamondBerry")
                    {
                        self.Goldenberries.Add(entityData);
                    }
                }
            }
        }

        /// <summary>
        /// Receives the int that orig_Update's IL has just pushed, along with the berry. For a
        /// diamond berry the value becomes 1 if HasAllRedBerries holds and 0 otherwise; any other
        /// berry keeps the original value.
        /// </summary>
        private static int CanCollectDiamondBerry(int storedStackValue, Strawberry strawberry)
        {
            if (strawberry is DiamondBerry)
            {
                return HasAllRedBerries() ? 1 : 0;
            }

            return storedStackValue;
        }

        private static void UpdatePatch(ILContext il)
        {
            ILCursor cursor = new(il);

            // The cursor lands after the first ldc.i4.1 that follows the load of Level.Completed,
            // with that constant on the stack.
            cursor.TryGotoNext(MoveType.After, instr => instr.MatchLdfld<Level>("Completed"));
            cursor.TryGotoNext(MoveType.After, instr => instr.MatchLdcI4(1));
            // Pushing this after the constant matches CanCollectDiamondBerry's parameter order
            // (int, Strawberry); the delegate pops both and pushes the int that the following code
            // uses.
            cursor.EmitLdarg0();
            cursor.EmitDelegate(CanCollectDiamondBerry);
        }

        /// <summary>
        /// Patch for things that happen on berry collection
        /// </summary>
        private static void OnCollectPatch(On.Celeste.Strawberry.orig_OnCollect orig, Strawberry self)
        {
            // A diamond berry is not collected at all, and vanilla OnCollect is skipped too,
            // unless every red berry is collected or following.
            if (self is DiamondBerry && !HasAllRedBerries())
            {
                return;
            }

            // Save data is written before vanilla OnCollect runs.
            if (self is DiamondBerry diamondBerry)
            {
                RegisterDiamondBerry(diamondBerry);
            }

            orig(self);
        }

        private static void RegisterDiamondBerry(DiamondBerry diamondBerry)
        {
            // Migration runs on every collection, ghost berries included, before any lookup in the
            // new format.
            AttemptUpdateSaveData(diamondBerry);

            // A berry already recorded in the save is not counted again.
            if (diamondBerry.isGhostBerry)
            {
                return;
            }

            Logger.Log(LogLevel.Verbose, "DiamondBerry", "Registering diamond berry");

            var curArea = SaveData.Instance.LastArea_Safe;

            DiamondBerryModuleSaveData.BerryCount value =
                new()
                {
                    type = diamondBerry.spriteStyle.ToString(),
                    count = 1,
                };

            // The first collection for an SID stores count 1, and later ones go through Increment,
            // which also overwrites the type with this berry's style. For example, a default-style
            // entry with count 2, collected again in the other style, becomes that other style
            // with count 3.
            if (!DiamondBerryModule.SaveData.DiamondBerryCountNew.TryAdd(curArea.SID, value)) // You only omit the count, since type should be the same always
            {
                DiamondBerryModule.SaveData.DiamondBerryCountNew[curArea.SID] = DiamondBerryModuleSaveData.BerryCount.Increment(DiamondBerryModule.SaveData.DiamondBerryCountNew[curArea.SID], type: diamondBerry.spriteStyle.ToString(), amount: diamondBerry.isGhostBerry ? 0 : 1);
            }
        }

        /// <summary>
        /// Attempt to update the berry save system to include a berry type now, if an older save is found, otherwise
        /// this does nothing.
        /// </summary>
        /// <param name="diamondBerry"></param>
        private static void AttemptUpdateSaveData(DiamondBerry diamondBerry)
        {
            // Entries of the old int dictionary are copied into the new one, tagged with the
            // current berry's style, and the old dictionary is then set to null so later calls
            // skip this block. An empty old dictionary copies nothing but is still cleared.
            if (DiamondBerryModule.SaveData != null && DiamondBerryModule.SaveData.DiamondBerryCount != null)
            {
                Logger.Log(LogLevel.Warn, "DiamondBerryModule", "Old DiamondBerry save system found, updating save data to new format...");
                if (DiamondBerryModule.SaveData.DiamondBerryCountNew == null)
                {
                    DiamondBerryModule.SaveData.DiamondBerryCountNew = new();
                }

                // Dictionary.Add throws ArgumentException if an SID is already present in the new
                // dictionary.
                foreach (var pair in DiamondBerryModule.SaveData.DiamondBerryCount)
                {
                    DiamondBerryModule.SaveData.DiamondBerryCountNew.Add(pair.Key, new DiamondBerryModuleSaveData.BerryCount
                        { type = diamondBerry.spriteStyle.ToString(), count = pair.Value }
                    );
                }

                Logger.Log(LogLevel.Warn, "DiamondBerryModule", "DiamondBerry save system has been updated");

                DiamondBerryModule.SaveData.DiamondBerryCount = null;
            }
        }

        private static void StrawberryCollectRoutinePatch(ILContext il)
        {
            ILCursor cursor = new(il);

            cursor.TryGotoNext(MoveType.After, instr => instr.MatchLdstr("event:/game/general/strawberry_get"));
            // The instruction after the first pop that follows the path string is saved as the
            // branch target.
            cursor.TryGotoNext(MoveType.After, instr => instr.MatchPop());
            var afterAudioPlay = cursor.Next;
            cursor.TryGotoPrev(MoveType.After, instr => instr.MatchLdstr("event:/game/general/strawberry_get"));
            // The cursor is back right after the ldstr. The pushed path is popped, local 1 and the
            // state machine's collectIndex are passed to TryPlayDiamondAudio, and when it returns
            // true the branch skips to the saved target. On false the same path is pushed again,
            // so the vanilla instructions see the stack exactly as before.
            cursor.EmitPop();
            cursor.EmitLdloc1();
            cursor.EmitLdarg0();
            cursor.EmitLdfld(collectIndexFieldReference);
            cursor.EmitDelegate(TryPlayDiamondAudio);
            cursor.EmitBrtrue(afterAudioPlay);
            cursor.EmitLdstr("event:/game/general/strawberry_get");
        }

        /// <summary>
        /// Plays the map-configured sound for a diamond berry: collectIndex 4 plays
        /// collectAudioPath, and 5 or more plays collectAudio1UpPath. It returns true only for
        /// diamond berries, so the vanilla sound is skipped just for them.
        /// </summary>
        private static bool TryPlayDiamondAudio(Strawberry strawberry, int collectIndex)
        {
            if (strawberry is DiamondBerry diamondBerry)
            {
                Audio.Play(collectIndex >= 5 ? diamondBerry.collectAudio1UpPath : diamondBerry.collectAudioPath, strawberry.Position);
            }

            return strawberry is DiamondBerry;
        }

        #endregion
        /// <summary>
        /// Member names are stored as text in save data by RegisterDiamondBerry and compared in the
        /// card replacers, so renaming a member stops existing saves from matching it.
        /// </summary>
        public enum SpriteStyle
        {
            Zalvino,
            Galvovan
        }
    }
}

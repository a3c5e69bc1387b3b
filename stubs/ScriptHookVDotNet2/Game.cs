// Stand-in for GTA V and ScriptHookVDotNet (v2 API): the game's world, entities, scripts and
// settings that Shield Mod calls, as plain in-memory state. Nothing is drawn. Members marked
// "scene" are not called by the mod: the host example and the tests set the scene with them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using GTA.Math;

namespace GTA
{
    public enum PedHash { Swat01SMY = -1920001264, Cop01SMY = 1581098148, Sheriff01SMY = -1320879687, Ranger01SMY = -277793362 }
    public enum WeaponHash { Unarmed = -1569615261, Nightstick = 1737195953, Pistol = 453432689 }
    public enum Bone { SKEL_ROOT = 0, SKEL_Head = 31086, IK_L_Hand = 36029 }
    public enum Control { CharacterWheel = 19 }

    public struct Model
    {
        public int Hash;
        public bool IsLoaded;

        public Model(string name) : this() { Hash = Jenkins(name); }
        public static implicit operator Model(PedHash hash) { return new Model { Hash = (int)hash }; }
        public static bool operator ==(Model a, Model b) { return a.Hash == b.Hash; }
        public static bool operator !=(Model a, Model b) { return a.Hash != b.Hash; }
        public override bool Equals(object other) { return other is Model && (Model)other == this; }
        public override int GetHashCode() { return Hash; }

        /// <summary>
        /// Any nonzero hash passes here, while the game checks the model against its own model
        /// list.
        /// </summary>
        public bool IsInCdImage { get { return Hash != 0; } }
        public bool IsValid { get { return Hash != 0; } }
        public void Request(int timeout) { IsLoaded = true; }

        // The game's string hash: Jenkins one-at-a-time of the lower-cased name.
        internal static int Jenkins(string text)
        {
            uint h = 0;
            foreach (char c in text.ToLowerInvariant())
            {
                h += c; h += h << 10; h ^= h >> 6;
            }
            h += h << 3; h ^= h >> 11; h += h << 15;
            return unchecked((int)h);
        }
    }

    public abstract class Entity
    {
        static int lastHandle;
        public int Handle { get; } = ++lastHandle;
        public Model Model { get; internal set; }
        public Vector3 Position { get; set; }
        public int Health { get; set; } = 100;
        public int Alpha { get; set; } = 255;
        public bool IsPersistent { get; set; }
        public bool IsFireProof { get; set; }
        public bool IsMeleeProof { get; set; }
        public bool IsInvincible { get; set; }
        public bool IsOccluded { get; set; } // scene
        public Entity AttachedTo { get; internal set; }
        public int AttachedBone { get; internal set; }
        public Vector3 AttachOffset { get; internal set; }
        public Vector3 AttachRotation { get; internal set; }

        public bool Exists() { return World.Entities.Contains(this); }
        public void Delete() { World.Entities.Remove(this); }
        public void MarkAsNoLongerNeeded() { IsPersistent = false; }
    }

    public class Prop : Entity
    {
        /// <summary>
        /// Always straight up here, whatever the prop's rotation, while in the game it turns with
        /// the prop.
        /// </summary>
        public Vector3 UpVector { get { return new Vector3(0f, 0f, 1f); } }
    }

    public class Ped : Entity
    {
        public Ped() { Task = new Tasks(this); }
        public int Armor { get; set; }
        public bool IsAlive { get { return Health > 0; } }
        public bool IsDead { get { return !IsAlive; } }
        public bool IsHuman { get; set; } = true; // scene
        public bool IsOnFoot { get; set; } = true; // scene
        public bool IsRagdoll { get; set; } // scene
        public bool IsInCombat { get; set; } // scene
        public bool IsInWrithe { get; set; } // scene
        public int RelationshipGroup { get; set; }
        public Blip CurrentBlip { get; private set; } = new Blip { Removed = true };
        public WeaponCollection Weapons { get; } = new WeaponCollection();
        public Tasks Task { get; }
        public PedGroup CurrentPedGroup { get; } = new PedGroup();
        public HashSet<int> ActiveTasks { get; } = new HashSet<int>(); // scene
        public HashSet<string> PlayingAnims { get; } = new HashSet<string>();

        public Blip AddBlip() { return CurrentBlip = new Blip(); }
        /// <summary>
        /// Every bone gives the ped's own position in this stub, where the game gives that bone's
        /// place in the world.
        /// </summary>
        public Vector3 GetBoneCoord(Bone bone) { return Position; }
    }

    public class Blip
    {
        public float Scale { get; set; }
        public bool Removed { get; internal set; }
        public void Remove() { Removed = true; }
    }

    public class PedGroup
    {
        readonly List<Ped> members = new List<Ped>();
        public int MemberCount { get { return members.Count; } }
        public bool Contains(Ped ped) { return members.Contains(ped); }
        public void Remove(Ped ped) { members.Remove(ped); }
        public Ped GetMember(int index) { return members[index]; }
        public void Add(Ped ped) { members.Add(ped); } // scene
    }

    public class Tasks
    {
        readonly Ped ped;
        internal Tasks(Ped ped) { this.ped = ped; }

        public void ClearAllImmediately()
        {
            ped.ActiveTasks.Clear();
            ped.PlayingAnims.Clear();
        }

        public void ClearAnimation(string dict, string name) { ped.PlayingAnims.Remove(dict + "/" + name); }
    }

    public class Weapon
    {
        public WeaponHash Hash { get; internal set; }
        public int Ammo { get; internal set; }
    }

    public class WeaponCollection
    {
        readonly Dictionary<WeaponHash, Weapon> owned = new Dictionary<WeaponHash, Weapon>();
        public Weapon Current { get; private set; } = new Weapon { Hash = WeaponHash.Unarmed };

        public void Give(WeaponHash hash, int ammo, bool equipNow, bool loaded)
        {
            owned[hash] = new Weapon { Hash = hash, Ammo = ammo };
            if (equipNow) Current = owned[hash];
        }

        public void Select(WeaponHash hash, bool equipNow)
        {
            Weapon weapon;
            Current = owned.TryGetValue(hash, out weapon) ? weapon : new Weapon { Hash = hash };
        }

        public void RemoveAll()
        {
            owned.Clear();
            Current = new Weapon { Hash = WeaponHash.Unarmed };
        }
    }

    public struct RaycastResult
    {
        public Vector3 HitCoords { get; internal set; }
    }

    public static class World
    {
        public static readonly List<Entity> Entities = new List<Entity>(); // read by the host
        public static Vector3 CrosshairCoordinates { get; set; } // scene; Zero when nothing is hit

        public static Ped CreatePed(Model model, Vector3 position)
        {
            return Add(new Ped { Model = model, Position = position });
        }

        /// <summary>
        /// dynamic and onGround are ignored, so the prop stays at the given height, where the game
        /// can set it on the ground.
        /// </summary>
        public static Prop CreateProp(Model model, Vector3 position, bool dynamic, bool onGround)
        {
            return Add(new Prop { Model = model, Position = position });
        }

        static T Add<T>(T entity) where T : Entity
        {
            Entities.Add(entity);
            return entity;
        }

        public static Ped[] GetNearbyPeds(Vector3 position, float radius)
        {
            return Entities.OfType<Ped>().Where(p => p.Position.DistanceTo(position) <= radius).ToArray();
        }

        public static Ped GetClosestPed(Vector3 position, float radius)
        {
            return GetNearbyPeds(position, radius).Where(p => p != Game.Player.Character)
                .OrderBy(p => p.Position.DistanceTo(position)).FirstOrDefault();
        }

        public static RaycastResult GetCrosshairCoordinates()
        {
            return new RaycastResult { HitCoords = CrosshairCoordinates };
        }
    }

    public class Player
    {
        Ped character;
        public int WantedLevel { get; set; }
        public Ped Character
        {
            get { return character ?? (character = World.CreatePed(new Model("player_zero"), new Vector3(100f, 100f, 30f))); }
            set { character = value; } // the game's own switch of the player's ped, for a scene
        }
    }

    public static class Game
    {
        internal static readonly HashSet<Control> PressedControls = new HashSet<Control>();
        public static readonly HashSet<Control> DisabledControls = new HashSet<Control>();
        public static Player Player { get; internal set; } = new Player();
        public static int GameTime { get; internal set; }

        public static bool IsControlJustPressed(int index, Control control) { return PressedControls.Contains(control); }
        public static void DisableControlThisFrame(int index, Control control) { DisabledControls.Add(control); }
    }

    public static class UI
    {
        public static void Notify(string text) { Console.WriteLine(text); }
        public static void ShowSubtitle(string text, int duration) { Console.WriteLine(text); }
    }

    public abstract class Script : IDisposable
    {
        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;
        public int Interval { get; set; }
        internal int NextTick;

        /// <summary>
        /// Returns at once, while in ScriptHookVDotNet it holds the script back for the given time.
        /// </summary>
        public static void Wait(int ms) { }

        internal void RaiseTick() { Tick?.Invoke(this, EventArgs.Empty); }
        internal void RaiseKeyDown(Keys key) { KeyDown?.Invoke(this, new KeyEventArgs(key)); }

        public void Dispose() { Dispose(true); }
        protected virtual void Dispose(bool disposing) { }
    }

    public class ScriptSettings
    {
        IniParser.Model.IniData data;

        public static ScriptSettings Load(string path)
        {
            var settings = new ScriptSettings();
            if (System.IO.File.Exists(path)) settings.data = new IniParser.FileIniDataParser().ReadFile(path);
            return settings;
        }

        public T GetValue<T>(string section, string name, T defaultValue)
        {
            string value;
            if (data == null || !data.TryGetKey(section + "." + name, out value)) return defaultValue;
            try
            {
                if (typeof(T).IsEnum) return (T)Enum.Parse(typeof(T), value.Trim(), true);
                return (T)Convert.ChangeType(value.Trim(), typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
    }
}

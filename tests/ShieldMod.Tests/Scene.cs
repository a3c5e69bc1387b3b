using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FightTest;
using GTA;
using GTA.Math;
using GTA.Native;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShieldMod.Tests
{
    // A fresh world with the mod's scripts loaded as the game loads them.
    static class Scene
    {
        public static Ped Player { get { return Game.Player.Character; } }

        // ini: the text of scripts\ShieldMod.ini; null: no file.
        public static Ped Load(string ini = "")
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            Directory.CreateDirectory("scripts");
            // null removes the file, the case in which the mod's missing-settings notice is
            // expected.
            if (ini == null) File.Delete("scripts\\ShieldMod.ini");
            else File.WriteAllText("scripts\\ShieldMod.ini", ini);
            // Main's ShieldOwner and Shields are static and outlive the world reset, so they are
            // emptied before the scripts load, or owners from an earlier test would remain.
            ScriptDomain.Reset();
            Main.ShieldOwner.Clear();
            Main.Shields.Clear();
            ScriptDomain.Load(typeof(Main).Assembly);
            return Player;
        }

        // Game time in frames of 100 ms, the interval of Main: its tick is in the last frame's log.
        public static void Run(int ms)
        {
            // Whole 100 ms frames from zero, so Run(150) gives two ticks (200 ms) and Run(50)
            // gives one.
            for (int t = 0; t < ms; t += 100) ScriptDomain.Tick(100);
        }

        // Aims at the ped and presses the toggle key, with the player's shield out.
        public static void GiveShieldTo(Ped ped)
        {
            // The mod takes the aimed spot from the crosshair, so the ped's own position counts as
            // the hit.
            World.CrosshairCoordinates = ped.Position;
            ScriptDomain.KeyDown(Keys.O);
        }

        public static Ped PedAt(float x, float y, PedHash model = PedHash.Cop01SMY)
        {
            return World.CreatePed(model, Player.Position + new Vector3(x, y, 0f));
        }

        public static Ped CopAt(float x, float y, PedHash model = PedHash.Swat01SMY)
        {
            Ped cop = PedAt(x, y, model);
            // The same group hash the mod reads for cops, and hidden, because a SWAT cop in sight
            // gets no shield.
            cop.RelationshipGroup = Function.Call<int>(Hash.GET_HASH_KEY, "COP");
            cop.IsOccluded = true;
            return cop;
        }

        // A SWAT cop out of sight that the mod gave a shield to when the player was wanted.
        public static Ped DispatchedCop()
        {
            Load();
            Ped cop = CopAt(10f, 0f);
            Game.Player.WantedLevel = 3;
            // 4900 ms of wanted level give no shield and 5000 ms give one.
            Run(5000);
            return cop;
        }

        // A ped that the player gave his shield to.
        public static Ped GivenShieldOwner(string ini)
        {
            Load("[GAMEPLAY]\nCanGiveShieldToAnyone=true\n" + ini);
            // This first press puts the shield on the player's back, so there is one to give.
            ScriptDomain.KeyDown(Keys.O);
            Ped owner = PedAt(1.5f, 0f);
            GiveShieldTo(owner);
            return owner;
        }

        // The prop attached to the ped, if any.
        public static Prop ShieldOf(Ped ped)
        {
            return World.Entities.OfType<Prop>().FirstOrDefault(p => p.AttachedTo == ped);
        }

        public static bool Called(Hash hash, params object[] args)
        {
            // Only the leading arguments are compared, so extra ones are ignored and no arguments
            // match any call of that hash.
            return Function.Log.Any(c => c.Key == hash && args.SequenceEqual(c.Value.Take(args.Length)));
        }
    }
}

// Stand-in for the game's part: a fresh world with the player and two SWAT cops out of sight,
// Shield Mod's scripts loaded as ScriptHookVDotNet loads them, a few seconds of play, then unload.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;

static class Program
{
    static void Main()
    {
        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        Directory.CreateDirectory("scripts");
        File.Copy("ShieldMod.ini", "scripts\\ShieldMod.ini", true);

        ScriptDomain.Reset();
        Ped player = Game.Player.Character;
        Ped[] cops = new[] { new Vector3(10f, 0f, 0f), new Vector3(-10f, 5f, 0f) }.Select(offset => World.CreatePed(PedHash.Swat01SMY, player.Position + offset)).ToArray();
        foreach (Ped cop in cops)
        {
            cop.RelationshipGroup = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_HASH_KEY, "COP");
            cop.IsOccluded = true;
        }

        ScriptDomain.Load(typeof(FightTest.Main).Assembly);
        ScriptDomain.KeyDown(Keys.O);
        player.Weapons.Give(WeaponHash.Pistol, 50, true, true);
        Game.Player.WantedLevel = 3;
        for (int ms = 0; ms < 30000; ms += 10) ScriptDomain.Tick(10);

        Prop shield = World.Entities.OfType<Prop>().FirstOrDefault(p => p.AttachedTo == player);
        if (shield == null) Console.WriteLine("The player has no shield.");
        else Console.WriteLine("The player's shield: model {0}, attached to {1}, alpha {2}",
            shield.Model == new Model("prop_ballistic_shield") ? "prop_ballistic_shield" : shield.Model.Hash.ToString(), (Bone)shield.AttachedBone, shield.Alpha);
        foreach (Ped cop in cops) Console.WriteLine("SWAT cop {0}: {1}", cop.Handle, FightTest.Main.ShieldOwner.Contains(cop) ? "owns a shield" : "no shield");
        ScriptDomain.Unload();
    }
}

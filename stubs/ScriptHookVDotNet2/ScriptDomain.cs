// Stand-in for ScriptHookVDotNet's host part: what it does with a mod in GTA V. It loads the
// scripts, raises their ticks and keys, and disposes them on unload. Exceptions are not caught.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GTA.Native;

namespace GTA
{
    public static class ScriptDomain
    {
        static readonly List<Script> scripts = new List<Script>();

        // A fresh world: no entities, a new player, clock 0, wanted level 0, nothing aimed at, empty log.
        public static void Reset()
        {
            scripts.Clear();
            World.Entities.Clear();
            World.CrosshairCoordinates = Math.Vector3.Zero;
            Game.Player = new Player();
            Game.GameTime = 0;
            Game.PressedControls.Clear();
            Game.DisabledControls.Clear();
            Function.Log.Clear();
            Function.LoadedAnimDicts.Clear();
        }

        public static void Load(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Script)) && !t.IsAbstract).OrderBy(t => t.Name))
            {
                scripts.Add((Script)Activator.CreateInstance(type));
            }
        }

        public static void Tick(int ms)
        {
            Function.Log.Clear();
            Game.DisabledControls.Clear();
            Game.GameTime += ms;
            foreach (Script script in scripts.Where(s => Game.GameTime >= s.NextTick))
            {
                script.NextTick = Game.GameTime + script.Interval;
                script.RaiseTick();
            }
            Game.PressedControls.Clear();
        }

        public static void KeyDown(Keys key)
        {
            foreach (Script script in scripts) script.RaiseKeyDown(key);
        }

        public static void PressControl(Control control)
        {
            Game.PressedControls.Add(control);
        }

        public static void Unload()
        {
            foreach (Script script in scripts) script.Dispose();
            scripts.Clear();
        }
    }
}

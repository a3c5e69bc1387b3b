/*
 * Reads the mod's options from scripts\ShieldMod.ini into static fields that the other scripts
 * read, such as the toggle key, cop shield limits and the debug switch. A missing file only adds
 * an on-screen notice, because the same defaults are passed to every lookup below.
 */
using System.IO;
using GTA;
using GTA.Native;
using System.Windows.Forms;
using GTA.Math;



namespace FightTest
{
    public class CustomSettings : Script
    {
        ScriptSettings iniFile = ScriptSettings.Load("scripts\\ShieldMod.ini");

        public static Keys ToggleKey;
        public static bool EnableCopShield;
        public static bool SWATOnly;
        public static int MinWantedLevel;
        public static int MaxShields;
        public static int Delay;
        public static int ShieldModel;
        public static bool CanGiveShieldToAnyone;
        public static bool Debug;

        public CustomSettings()
        {
            // The defaults set here are overwritten straight after by the reads below, which fall
            // back to the same values when the file or a key is absent.
            if (!FileExists())
            {
                UI.Notify("~y~[Shield Mod] : ~w~~n~> Custom settings not found.~n~> Check the ~h~ReadMe.txt");
                ToggleKey = Keys.O;
                EnableCopShield = true;
                SWATOnly = true;
                MinWantedLevel = 3;
                MaxShields = 2;
                Delay = 8000;
                ShieldModel = 0;
                CanGiveShieldToAnyone = false;
                Debug = false;
            }
                ToggleKey = iniFile.GetValue<Keys>("KEYS", "Toggle", Keys.O);
                EnableCopShield = iniFile.GetValue<bool>("COPS", "Enable", true);
                SWATOnly = iniFile.GetValue<bool>("COPS", "SWATOnly", true);
                MinWantedLevel = iniFile.GetValue<int>("COPS", "MinWantedLevel", 3);
                MaxShields = iniFile.GetValue<int>("COPS", "MaxShields", 2);
                // Delay is the upper bound of the random wait between cop checks in Main, so it is
                // clamped: 3000 or 25000 becomes 8000, while 12000 stays as it is.
                Delay = NoCheating(iniFile.GetValue<int>("COPS", "Delay", 8000));
                ShieldModel = iniFile.GetValue<int>("MODEL", "ShieldModel", 0);
                CanGiveShieldToAnyone = iniFile.GetValue<bool>("GAMEPLAY", "CanGiveShieldToAnyone", false);
                Debug = iniFile.GetValue<bool>("DEBUG", "Enable", false);
        }

        bool FileExists()
        {
            return File.Exists("scripts\\ShieldMod.ini");
        }

        int NoCheating(int n)
        {
            if (n > 20000 || n < 5000) return 8000;
            else return n;
        }
    }
}

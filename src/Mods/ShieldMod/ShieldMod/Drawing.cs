/*
 * Draws debug labels in the world while the Debug setting is on. Every tick it walks Main's static
 * owner and shield lists, labels each living shield owner above the head with health, armor and
 * handle, and labels each shield prop with its health and handle. Text size shrinks with distance
 * from the player. The label text, scale and position are handed to game natives, called by raw
 * hash in a fixed sequence.
 */
using System;
using GTA;
using GTA.Native;
using System.Windows.Forms;
using GTA.Math;

namespace FightTest
{
    public class Drawing : Script
    {
        public Ped player { get { return Game.Player.Character; } }
        System.Random rnd = new System.Random();

        public Drawing()
        {
            KeyDown += new KeyEventHandler(OnKeyDown);
            Tick += new EventHandler(OnTick);
            // Ticks every 10 ms, a tenth of Main's interval.
            Interval = 10;
        }

        public void OnKeyDown(object sender, KeyEventArgs e)
        {
        }

        public void OnTick(object sender, EventArgs e)
        {
            if (CustomSettings.Debug){
                for (int i = 0; i < Main.ShieldOwner.Count; i++)
                {
                    if (Main.ShieldOwner[i].IsAlive)
                    {
                        DrawData(Main.ShieldOwner[i]);
                    }
                }

                // Props are labelled on their own, whether or not the owner at the same index is
                // still alive.
                for (int i = 0; i < Main.Shields.Count; i++)
                {
                    if (Main.Shields[i].GetProp() != null)
                    {
                        DrawObjectData(Main.Shields[i].GetProp());
                    }
                }
            }
        }

        public void DrawObjectData(Prop prop)
        {
            string s = "";


            s = "[SHIELD]" +
                        "~n~Health : ~c~" + prop.Health +

                        "~n~~w~ID : ~b~" + prop.Handle;

            float[] scale = DistanceObjectRender(player, prop);


            bool useLongString = false;

            // The setup natives take the scale pair and fixed color values before the text is
            // supplied. useLongString is false here, so the string goes through the two calls in
            // the else branch.
            Function.Call((Hash)0x66E0276CC5F6B9DA, 0);
            Function.Call((Hash)0x07C837F9A01C34C9, scale[0], scale[1]);
            Function.Call((Hash)0xBE6B23FFA53FB442, 255, 255, 255, 255);
            Function.Call((Hash)0x63145D9C883A1A70, 0f, 1f);
            Function.Call((Hash)0xC02F4DBFB51D988B, 0);
            Function.Call((Hash)0x465C84BC39F1C351, 2, 255, 255, 255, 255);
            Function.Call((Hash)0x441603240D202FA6, 1, 0, 0, 0, 205);

            if (useLongString)
            {
                Function.Call((Hash)0x25FBB336DF1804CB, s);
            }
            else
            {
                Function.Call((Hash)0x25FBB336DF1804CB, "STRING");
                Function.Call((Hash)0x6C188BE134E074AA, s);
            }

            // Anchors the label just off the prop along the prop's own up axis.
            Vector3 pos = prop.Position + prop.UpVector * 0.02f;

            Function.Call((Hash)0xAA0008F3BBB8F416, pos.X, pos.Y, pos.Z, 0);
            Function.Call((Hash)0xCD015E5BB0D96A57, -0.01f, -0.015f);
            Function.Call((Hash)0xFF0B610F6BE0D7AF);
        }

        public void DrawData(Ped ped)
        {
            string s = "";


            s = "[PED]" +
                        "~n~Health : " + GetHealth(ped.Health, ped) +
                        "~n~Armor : ~c~" + ped.Armor +

                        "~w~~n~ID : ~b~" + ped.Handle;

            float[] scale = DistanceRender(player, ped);


            bool useLongString = false;

            Function.Call((Hash)0x66E0276CC5F6B9DA, 0);
            Function.Call((Hash)0x07C837F9A01C34C9, scale[0], scale[1]);
            Function.Call((Hash)0xBE6B23FFA53FB442, 255, 255, 255, 255);
            Function.Call((Hash)0x63145D9C883A1A70, 0f, 1f);
            Function.Call((Hash)0xC02F4DBFB51D988B, 0);
            Function.Call((Hash)0x465C84BC39F1C351, 2, 255, 255, 255, 255);
            Function.Call((Hash)0x441603240D202FA6, 1, 0, 0, 0, 205);

            if (useLongString)
            {
                Function.Call((Hash)0x25FBB336DF1804CB, s);
            }
            else
            {
                Function.Call((Hash)0x25FBB336DF1804CB, "STRING");
                Function.Call((Hash)0x6C188BE134E074AA, s);
            }

            // Placed 0.55 units above the head bone rather than at the ped's position.
            Vector3 pos = ped.GetBoneCoord(Bone.SKEL_Head) + new Vector3(0f, 0f, 0.55f);

            Function.Call((Hash)0xAA0008F3BBB8F416, pos.X, pos.Y, pos.Z, 0);
            Function.Call((Hash)0xCD015E5BB0D96A57, -0.01f, -0.015f);
            Function.Call((Hash)0xFF0B610F6BE0D7AF);
        }

        public float[] DistanceRender(Ped player, Ped target)
        {
            float[] scale = new float[2];

            Vector3 p = player.Position;
            Vector3 t = target.Position;
            float d = p.DistanceTo(t);

            // Linear falloff over 100 units: 0 units gives 0.25, 20 gives 0.2 and 100 gives 0.
            // Both axes use the same value.
            scale[0] = 0.25f - ((d / 100) * 0.25f);
            scale[1] = 0.25f - ((d / 100) * 0.25f);

            return scale;
        }

        public float[] DistanceObjectRender(Ped player, Prop target)
        {
            float[] scale = new float[2];

            Vector3 p = player.Position;
            Vector3 t = target.Position;
            float d = p.DistanceTo(t);

            // Same falloff with a 0.2 base, so at 50 units a shield label is 0.1 against 0.125 for
            // a ped.
            scale[0] = 0.2f - ((d / 100) * 0.2f);
            scale[1] = 0.2f - ((d / 100) * 0.2f);

            return scale;
        }

        public string GetHealth(int health, Ped ped)
        {
            string txt = "";
            // The injured tag depends only on the writhe check, independent of the color band.
            if (Function.Call<bool>(Hash.IS_PED_IN_WRITHE, ped))
            {
                txt = " (INJURED)";
            }

            // Colors by band: below 30 is red, 30 to 49 is orange, 50 and up is green. Each number
            // is followed by a reset to white before the tag, so 45 prints as an orange 45.
            if (health < 30) return "~r~" + health + "~w~" + txt;
            else if (health >= 30 && health < 50) return "~o~" + health + "~w~" + txt;
            else if (health >= 50) return "~g~" + health + "~w~" + txt;
            else return health.ToString() + txt;
        }
    }
}

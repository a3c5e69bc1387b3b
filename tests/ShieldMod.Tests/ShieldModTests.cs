using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FightTest;
using GTA;
using GTA.Math;
using GTA.Native;
using Xunit;
using static ShieldMod.Tests.Scene;

namespace ShieldMod.Tests
{
    public class ShieldModTests
    {
        const string Anim = "combat@aim_variations@1h@gang/aim_variation_b";
        /// <summary>
        /// The native whose calls count as drawn overlay text. DrawnTexts reads the text from its
        /// first argument.
        /// </summary>
        static readonly Hash DrawText = (Hash)0x6C188BE134E074AA;

        static void AssertAttached(Prop shield, Ped ped, Bone bone, Vector3 offset)
        {
            Assert.Same(ped, shield.AttachedTo);
            Assert.Equal((int)bone, shield.AttachedBone);
            Assert.Equal(offset, shield.AttachOffset);
            // An attached shield is always fully opaque.
            Assert.Equal(255, shield.Alpha);
        }

        [Fact]
        public void SettingsAreReadFromTheIni()
        {
            Load("[KEYS]\nToggle=P\n[COPS]\nEnable=false\nSWATOnly=false\nMinWantedLevel=1\nMaxShields=4\nDelay=12000\n" +
                "[MODEL]\nShieldModel=2\n[GAMEPLAY]\nCanGiveShieldToAnyone=true\n[DEBUG]\nEnable=true");
            // Expected values in the same order as the settings listed below.
            Assert.Equal(new object[] { Keys.P, false, false, 1, 4, 12000, 2, true, true }, new object[] {
                CustomSettings.ToggleKey, CustomSettings.EnableCopShield, CustomSettings.SWATOnly, CustomSettings.MinWantedLevel,
                CustomSettings.MaxShields, CustomSettings.Delay, CustomSettings.ShieldModel, CustomSettings.CanGiveShieldToAnyone, CustomSettings.Debug });
        }

        [Fact]
        public void NoIniGivesNoticeAndDefaults_DelayOutOfRangeReadsAs8000()
        {
            var console = new StringWriter();
            TextWriter stdout = Console.Out;
            Console.SetOut(console);
            try { Load(null); }
            finally { Console.SetOut(stdout); }
            Assert.Contains("Custom settings not found.~n~> Check the ~h~ReadMe.txt", console.ToString());
            // Defaults are key O, cops on and SWAT only, wanted level 3, two shields, 8000 ms,
            // model 0, group members only and no debug.
            Assert.Equal(new object[] { Keys.O, true, true, 3, 2, 8000, 0, false, false }, new object[] {
                CustomSettings.ToggleKey, CustomSettings.EnableCopShield, CustomSettings.SWATOnly, CustomSettings.MinWantedLevel,
                CustomSettings.MaxShields, CustomSettings.Delay, CustomSettings.ShieldModel, CustomSettings.CanGiveShieldToAnyone, CustomSettings.Debug });

            // Values just outside the range read as 8000, not as the nearest bound. 5000 itself is
            // kept.
            foreach (string delay in new[] { "4999", "20001" })
            {
                Load("[COPS]\nDelay=" + delay);
                Assert.Equal(8000, CustomSettings.Delay);
            }
            Load("[COPS]\nDelay=5000");
            Assert.Equal(5000, CustomSettings.Delay);
        }

        [Fact]
        public void ToggleKeyPutsTheShieldOnTheBackThenReleasesIt()
        {
            Ped player = Load();
            ScriptDomain.KeyDown(Keys.O);
            Prop shield = ShieldOf(player);
            Assert.True(shield.Model == new Model("prop_ballistic_shield"));
            Assert.True(shield.IsPersistent && shield.IsFireProof && shield.IsMeleeProof && shield.IsInvincible);
            AssertAttached(shield, player, Bone.SKEL_ROOT, new Vector3(0.0899995f, -0.255f, 0.260001f));

            // The second press lets the shield go, but it stays in the world, only no longer
            // persistent.
            ScriptDomain.KeyDown(Keys.O);
            Assert.Null(shield.AttachedTo);
            Assert.False(shield.IsPersistent);

            // The press must act on the current player ped, not on the one seen at load.
            Game.Player.Character = PedAt(3f, 0f); // a character switch after the mod loaded
            ScriptDomain.KeyDown(Keys.O);
            Assert.NotNull(ShieldOf(Game.Player.Character));
        }

        [Fact]
        public void ShieldModelChoosesTheProp()
        {
            // ShieldModel 3 gives the ballistic shield, as 0 does.
            string[] props = { "prop_ballistic_shield", "prop_ballistic_shield_lod1", "prop_riot_shield", "prop_ballistic_shield" };
            for (int model = 0; model < props.Length; model++)
            {
                Ped player = Load("[MODEL]\nShieldModel=" + model);
                ScriptDomain.KeyDown(Keys.O);
                Assert.True(ShieldOf(player).Model == new Model(props[model]), props[model]);
            }
        }

        [Fact]
        public void StanceFollowsThePlayersWeapon()
        {
            Ped player = Load();
            ScriptDomain.KeyDown(Keys.O);
            Prop shield = ShieldOf(player);

            player.Weapons.Give(WeaponHash.Nightstick, 1, true, true);
            Run(200);
            AssertAttached(shield, player, Bone.IK_L_Hand, new Vector3(0.0f, -0.0700002f, 0.0f));

            // From melee to a gun the shield passes through the back stance, so one frame is not
            // enough.
            player.Weapons.Give(WeaponHash.Pistol, 10, true, true);
            Run(300); // from melee through the back to armed
            AssertAttached(shield, player, Bone.IK_L_Hand, new Vector3(-0.135f, 0.11f, -0.135f));
            // Gang1H while armed and default on the back, so both overrides are checked.
            Assert.True(Called(Hash.SET_WEAPON_ANIMATION_OVERRIDE, player, Function.Call<int>(Hash.GET_HASH_KEY, "Gang1H")));
            Assert.Contains(Anim, player.PlayingAnims);

            player.Weapons.Select(WeaponHash.Unarmed, true);
            Run(200);
            AssertAttached(shield, player, Bone.SKEL_ROOT, new Vector3(0.0899995f, -0.255f, 0.260001f));
            Assert.DoesNotContain(Anim, player.PlayingAnims);
            Assert.True(Called(Hash.SET_WEAPON_ANIMATION_OVERRIDE, player, Function.Call<int>(Hash.GET_HASH_KEY, "default")));

            player.Weapons.Select(WeaponHash.Pistol, true);
            Run(200);
            // With task 162 running, the next tick leaves the player unarmed with no tasks.
            player.ActiveTasks.Add(162);
            Run(100);
            Assert.Equal(WeaponHash.Unarmed, player.Weapons.Current.Hash);
            Assert.Empty(player.ActiveTasks);
        }

        [Fact]
        public void AimedGroupMemberGetsThePlayersShield()
        {
            Ped player = Load();
            ScriptDomain.KeyDown(Keys.O);
            Prop playerShield = ShieldOf(player);
            Ped buddy = PedAt(1.5f, 0f);
            player.CurrentPedGroup.Add(buddy);
            GiveShieldTo(buddy);

            Assert.False(playerShield.Exists());
            Assert.True(Called(Hash._PLAY_AMBIENT_SPEECH1, buddy, "Generic_Thanks"));
            Assert.Equal(new[] { buddy }, Main.ShieldOwner);
            AssertAttached(ShieldOf(buddy), buddy, Bone.SKEL_ROOT, new Vector3(0.0899995f, -0.255f, 0.260001f));
            Assert.Equal(WeaponHash.Pistol, buddy.Weapons.Current.Hash);
            // A given shield also brings a pistol with 100 rounds, 200 armour and config flag 281.
            Assert.Equal(100, buddy.Weapons.Current.Ammo);
            Assert.Equal(200, buddy.Armor);
            Assert.True(Called(Hash.SET_PED_CONFIG_FLAG, buddy, 281, 1));
        }

        [Fact]
        public void OnlyGroupMembersOrAnyoneBySetting_NeverASecondShield()
        {
            Ped player = Load();
            ScriptDomain.KeyDown(Keys.O);
            Ped stranger = PedAt(1.5f, 0f);
            GiveShieldTo(stranger);
            Assert.Empty(Main.ShieldOwner);
            Assert.NotNull(ShieldOf(player));

            player = Load("[GAMEPLAY]\nCanGiveShieldToAnyone=true");
            ScriptDomain.KeyDown(Keys.O);
            stranger = PedAt(1.5f, 0f);
            GiveShieldTo(stranger);
            Assert.Equal(new[] { stranger }, Main.ShieldOwner);

            // A new shield for the player. Aiming at a ped who already owns one must not add a
            // second to Shields, and the player keeps his.
            ScriptDomain.KeyDown(Keys.O);
            GiveShieldTo(stranger);
            Assert.Single(Main.Shields);
            Assert.NotNull(ShieldOf(player));
        }

        [Fact]
        public void HiddenSwatCopsGetShieldsWhenWanted()
        {
            Load();
            Ped hidden = CopAt(10f, 0f);
            // A cop in sight is skipped. One in a car with task 152 is still armed. Owners are
            // listed in creation order.
            CopAt(0f, 10f).IsOccluded = false;
            Ped inCar = CopAt(-10f, 0f);
            inCar.IsOnFoot = false;
            inCar.ActiveTasks.Add(152);
            Game.Player.WantedLevel = 3;
            Run(5000);
            Assert.Equal(new[] { hidden, inCar }, Main.ShieldOwner);
            AssertAttached(ShieldOf(hidden), hidden, Bone.IK_L_Hand, new Vector3(-0.135f, 0.11f, -0.135f));
            Assert.Equal(WeaponHash.Pistol, hidden.Weapons.Current.Hash);
            Assert.Equal(200, hidden.Armor);
        }

        static int CopsWithShields(string ini, int wantedLevel, int ms, Action scene)
        {
            Load(ini);
            scene();
            Game.Player.WantedLevel = wantedLevel;
            Run(ms);
            return Main.ShieldOwner.Count;
        }

        [Fact]
        public void WhenCopsGetNoShield_OtherCopsBySetting_AtMostMaxShields()
        {
            Assert.Equal(0, CopsWithShields("", 2, 5000, () => CopAt(10f, 0f)));
            Assert.Equal(0, CopsWithShields("[COPS]\nEnable=false", 3, 5000, () => CopAt(10f, 0f)));
            Assert.Equal(0, CopsWithShields("", 3, 4900, () => CopAt(10f, 0f)));
            Run(100);
            Assert.Single(Main.ShieldOwner);
            // A plain cop gets nothing while SWATOnly is on.
            Assert.Equal(0, CopsWithShields("", 3, 5000, () => CopAt(10f, 0f, PedHash.Cop01SMY)));

            Ped cop = null;
            Assert.Equal(1, CopsWithShields("[COPS]\nSWATOnly=false", 3, 5000, () => cop = CopAt(10f, 0f, PedHash.Cop01SMY)));
            // A non-SWAT cop given a shield gets this call with these arguments.
            Assert.True(Called((Hash)0x262B14F48D29DE80, cop, 9, 2, 0, 2));

            Ped[] cops = null;
            // Three cops and the default MaxShields of 2 give two owners.
            Assert.Equal(2, CopsWithShields("", 3, 30000, () => cops = new[] { CopAt(10f, 0f), CopAt(-10f, 0f), CopAt(0f, 10f) }));
            // After one of the two owners dies, 30 s still leave one owner. Only once the second
            // dies does the third cop get a shield within 10 s.
            cops[0].Health = 0;
            Run(30000);
            Assert.Single(Main.ShieldOwner);
            cops[1].Health = 0;
            Run(10000);
            Assert.Equal(new[] { cops[2] }, Main.ShieldOwner);
        }

        [Fact]
        public void OwnersShieldFollowsItsWeapon_DeadOwnerIsLetGo()
        {
            Ped cop = DispatchedCop(), player = Scene.Player;
            Prop shield = ShieldOf(cop);
            AssertAttached(shield, cop, Bone.IK_L_Hand, new Vector3(-0.135f, 0.11f, -0.135f));
            cop.Weapons.Give(WeaponHash.Nightstick, 1, true, true);
            Run(100);
            AssertAttached(shield, cop, Bone.IK_L_Hand, new Vector3(0.0f, -0.0700002f, 0.0f));
            // Task 162 disarms the owner. The tick after, the shield goes to the back.
            cop.ActiveTasks.Add(162);
            Run(100);
            Assert.Equal(WeaponHash.Unarmed, cop.Weapons.Current.Hash);
            Assert.Empty(cop.ActiveTasks);
            Run(100);
            AssertAttached(shield, cop, Bone.SKEL_ROOT, new Vector3(0.0899995f, -0.255f, 0.260001f));

            player.CurrentPedGroup.Add(cop);
            cop.AddBlip();
            // A dead owner leaves the player's group, loses his blip and persistence, and his
            // shield is released.
            cop.Health = 0;
            Run(100);
            Assert.False(player.CurrentPedGroup.Contains(cop));
            Assert.True(cop.CurrentBlip.Removed);
            Assert.False(cop.IsPersistent);
            Assert.Null(shield.AttachedTo);
            Assert.False(shield.IsPersistent);
            Assert.Empty(Main.ShieldOwner);
            Assert.Empty(Main.Shields);
        }

        [Fact]
        public void BodyguardsHolsterWhenThePlayerIsUnarmed()
        {
            Ped player = Load();
            Ped calm = PedAt(2f, 0f), fighting = PedAt(-2f, 0f);
            // A bodyguard already in combat keeps his weapon when the others holster.
            fighting.IsInCombat = true;
            foreach (Ped bodyguard in new[] { calm, fighting })
            {
                player.CurrentPedGroup.Add(bodyguard);
                bodyguard.Weapons.Give(WeaponHash.Pistol, 10, true, true);
            }
            player.Weapons.Give(WeaponHash.Pistol, 10, true, true);
            Run(100);
            Assert.Equal(WeaponHash.Pistol, calm.Weapons.Current.Hash);

            player.Weapons.Select(WeaponHash.Unarmed, true);
            // While the player fights, bodyguards stay armed even if he is unarmed.
            player.IsInCombat = true;
            Run(100);
            Assert.Equal(WeaponHash.Pistol, calm.Weapons.Current.Hash);

            player.IsInCombat = false;
            Run(100);
            Assert.Equal(WeaponHash.Unarmed, calm.Weapons.Current.Hash);
            Assert.Equal(WeaponHash.Pistol, fighting.Weapons.Current.Hash);
        }

        [Fact]
        public void CharacterWheelIsDisabledWhileTheShieldIsOut()
        {
            Ped player = Load();
            ScriptDomain.KeyDown(Keys.O);
            Prop shield = ShieldOf(player);
            Run(100);
            Assert.Contains(GTA.Control.CharacterWheel, Game.DisabledControls);
            ScriptDomain.PressControl(GTA.Control.CharacterWheel);
            // Pressing the wheel with the shield out sends this call for the shield.
            Run(100);
            Assert.True(Called(unchecked((Hash)(-3677438968903013191L)), shield));

            ScriptDomain.KeyDown(Keys.O);
            Run(100);
            // The list is emptied each tick, so it stays empty once the mod stops disabling the
            // wheel.
            Assert.Empty(Game.DisabledControls);
        }

        static string[] DrawnTexts()
        {
            return Function.Log.Where(c => c.Key == DrawText).Select(c => (string)c.Value[0]).ToArray();
        }

        [Fact]
        public void DebugOverlayShowsOwnersAndShields()
        {
            Ped owner = GivenShieldOwner("[DEBUG]\nEnable=true");
            Prop shield = ShieldOf(owner);
            Run(100);
            Assert.Equal(new[] {
                "[PED]~n~Health : ~g~100~w~~n~Armor : ~c~200~w~~n~ID : ~b~" + owner.Handle,
                "[SHIELD]~n~Health : ~c~100~n~~w~ID : ~b~" + shield.Handle }, DrawnTexts());

            Game.Player.Character = PedAt(1.5f, 0f); // a character switch: text is sized from the new ped
            Run(100);
            Assert.True(Called((Hash)0x07C837F9A01C34C9, 0.25f, 0.25f));
        }

        [Fact]
        public void HealthColourBandsAndInjured_DebugOffDrawsNothing()
        {
            Ped owner = GivenShieldOwner("[DEBUG]\nEnable=true");
            // 29 is red, 30 orange and 50 green, so 30 is the lowest orange value.
            foreach (var band in new[] { Tuple.Create(29, "~r~29~w~"), Tuple.Create(30, "~o~30~w~"), Tuple.Create(50, "~g~50~w~") })
            {
                owner.Health = band.Item1;
                Run(100);
                Assert.StartsWith("[PED]~n~Health : " + band.Item2 + "~n~", DrawnTexts()[0]);
            }
            // A ped in writhe gets " (INJURED)" after his health.
            owner.IsInWrithe = true;
            Run(100);
            Assert.StartsWith("[PED]~n~Health : ~g~50~w~ (INJURED)~n~", DrawnTexts()[0]);

            GivenShieldOwner("");
            Run(100);
            Assert.Empty(DrawnTexts());
        }

        [Fact]
        public void UnloadReleasesShieldsAndDeletesOwners()
        {
            Ped cop = DispatchedCop(), player = Scene.Player;
            ScriptDomain.KeyDown(Keys.O);
            Prop playerShield = ShieldOf(player), copShield = ShieldOf(cop);

            ScriptDomain.Unload();
            foreach (Prop shield in new[] { playerShield, copShield })
            {
                Assert.Null(shield.AttachedTo);
                Assert.False(shield.IsPersistent);
            }
            // Unload deletes the cop owner but keeps both shields, released.
            Assert.False(cop.Exists());
        }
    }
}

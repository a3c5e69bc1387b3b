/*
 * Runs the shield gameplay. The toggle key gives the player a Shield, or passes it to a ped being
 * aimed at, and at random intervals while the wanted level is high enough, nearby cops are
 * equipped with shields. ShieldOwner and Shields are parallel static lists, where index i of one
 * belongs to index i of the other. Every tick, each owner's current weapon is mapped to a shield
 * position and dead owners are dropped from both lists. The player's own shield follows a small
 * state value updated by SafePosition, and Dispose destroys shields and deletes owner and cop peds
 * when the script is unloaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;

namespace FightTest
{
    public class Main : Script
    {
        Shield PlayerShield;
        System.Random rnd = new System.Random();
        Ped player { get { return Game.Player.Character; } }

        /// <summary>
        /// Zone values compared against the native result in CopModel to pick a model set.
        /// </summary>
        const int CountrySide = 207209373;
        const int City = -289320599;

        /// <summary>
        /// Game time in ms at which the next cop check runs.
        /// </summary>
        int timer;
        /// <summary>
        /// Cops taken over by this script. Its count is what MaxShields limits, and entries leave
        /// only when their owner is removed in OnTick.
        /// </summary>
        List<Ped> DispatchedCops = new List<Ped>();

        /// <summary>
        /// Parallel to Shields and also read by Drawing. GiveShieldToPed adds to both and OnTick
        /// removes at the same index, so the two must never be changed separately.
        /// </summary>
        public static List<Ped> ShieldOwner = new List<Ped>();
        public static List<Shield> Shields = new List<Shield>();
        bool HasShieldSpawned = false;

        /// <summary>
        /// Player shield position: 0 inactive, 1 melee (nightstick), 2 armed (pistol), kept up to
        /// date by SafePosition.
        /// </summary>
        int state = 0;
        /// <summary>
        /// Latch that stops new cop shields once the cap is reached and reopens only when the
        /// dispatched list is empty.
        /// </summary>
        bool canCreateCops = true;

        /// <summary>
        /// Unload cleanup: the player's shield first, then every remaining shield, then all owner
        /// and dispatched peds are deleted.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (HasShieldSpawned)
            {
                DisableShieldForPlayer();
            }

            foreach (Shield s in Shields)
            {
                s.Destroy_Clean();
            }

            foreach(Ped ped in ShieldOwner)
            {
                ped.Delete();
            }

            foreach(Ped ped in DispatchedCops)
            {
                ped.Delete();
            }
            base.Dispose(disposing);
        }

        public Main()
        {
            KeyDown += new KeyEventHandler(OnKeyDown);
            Tick += new EventHandler(OnTick);

            Interval = 100;

            // timer starts at 0, so this puts the first cop check 5000 ms after construction.
            if (!(Game.GameTime < timer))
            {
                timer = Game.GameTime + 5000;
            }

        }

        /// <summary>
        /// Without a shield, the key creates one for the player. With a shield, aiming at a live
        /// ped near the crosshair tries to hand it over, and aiming anywhere else removes it.
        /// Aiming at a ped that already owns a shield, or that is not allowed, does nothing.
        /// </summary>
        public void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == CustomSettings.ToggleKey && !HasShieldSpawned)
            {
                EnableShieldForPlayer();
            }
            else if (e.KeyCode == CustomSettings.ToggleKey && HasShieldSpawned)
            {
                if (IsThereClosestPedWherePlayerIsAimingAt())
                {
                    Ped target = GetClosestPedPlayerIsAimingAt();

                    if (HasShieldSpawned && !IsPedInList(target, ShieldOwner) && IsInPlayerGroup(target))
                    {
                        // GiveTo is called on the player's shield, then GiveShieldToPed registers
                        // the target with a new Shield entry in the parallel lists and arms it.
                        PlayerShield.GiveTo(target);
                        HasShieldSpawned = false;
                        GiveShieldToPed(target);
                    }
                    else
                    {
                    }
                }
                else
                {
                    DisableShieldForPlayer();
                }
            }
        }

        /// <summary>
        /// Creates MaxShields cops 5 units around the player, each counted in DispatchedCops,
        /// shielded and given a blip at 0.75 scale.
        /// </summary>
        public void SpawnShieldedCops()
        {
            Ped[] cops = new Ped[CustomSettings.MaxShields];

            for (int i = 0; i < cops.Length; i++)
            {
                cops[i] = World.CreatePed(CopModel(), player.Position.Around(5f));
                FixPropsAndComp(cops[i]);
                cops[i].IsPersistent = false;
                DispatchedCops.Add(cops[i]);
                GiveShieldToPed(cops[i]);
                cops[i].AddBlip();
                cops[i].CurrentBlip.Scale = 0.75f;
            }
        }

        /// <summary>
        /// Recruits existing cops within 45 units rather than spawning new ones. A ped qualifies
        /// when its relationship group is COP, it is neither dispatched nor an owner, and the
        /// dispatched count has not reached MaxShields. With SWATOnly, only the SWAT model is
        /// taken; otherwise any cop model is taken and its props are adjusted first.
        /// </summary>
        public void GiveShieldsToNearbyCops()
        {
            Ped[] nearbyPeds = World.GetNearbyPeds(player.Position, 45);

            for (int i = 0; i < nearbyPeds.Length; i++)
            {
                if (nearbyPeds[i].IsAlive && nearbyPeds[i] != player && nearbyPeds[i] != null && nearbyPeds[i].IsHuman)
                {
                    if (IsACop(nearbyPeds[i]) && CustomSettings.SWATOnly && !IsPedInList(nearbyPeds[i], DispatchedCops) && !IsPedInList(nearbyPeds[i], ShieldOwner))
                    {
                        if (nearbyPeds[i].Model == PedHash.Swat01SMY && !(DispatchedCops.Count == CustomSettings.MaxShields))
                        {
                            // Reads as (on foot and out of the player's line of sight) or in the
                            // vehicle task, so an on-foot cop in plain view is skipped.
                            if (nearbyPeds[i].IsOnFoot && !CanPlayerSee(nearbyPeds[i]) || SittingInVehicle(nearbyPeds[i]))
                            {
                                nearbyPeds[i].IsPersistent = false;
                                DispatchedCops.Add(nearbyPeds[i]);
                                GiveShieldToPed(nearbyPeds[i]);
                            }
                        }
                    }
                    else if (IsACop(nearbyPeds[i]) && !CustomSettings.SWATOnly && !IsPedInList(nearbyPeds[i], DispatchedCops) && !IsPedInList(nearbyPeds[i], ShieldOwner) && !(DispatchedCops.Count == CustomSettings.MaxShields))
                    {
                        if (nearbyPeds[i].IsOnFoot && !CanPlayerSee(nearbyPeds[i]) || SittingInVehicle(nearbyPeds[i]))
                        {
                            FixPropsAndComp(nearbyPeds[i]);
                            nearbyPeds[i].IsPersistent = false;
                            DispatchedCops.Add(nearbyPeds[i]);
                            GiveShieldToPed(nearbyPeds[i]);
                        }
                    }
                }
            }
        }

        public void OnTick(object sender, EventArgs e)
        {
            if (Game.GameTime >= timer)
            {
                // A cop check needs the wanted level reached, an on-foot living human player, the
                // open latch and the setting enabled.
                if (HasReachedWantedLevel() && IsPlayerValid() && canCreateCops && CustomSettings.EnableCopShield)
                {
                    GiveShieldsToNearbyCops();
                }

                // Delay is the exclusive upper bound. With the default 8000, the next check comes
                // 2000 to 7999 ms later, and CustomSettings keeps Delay at 5000 or more so the
                // range is never empty.
                timer = Game.GameTime + rnd.Next(2000, CustomSettings.Delay);
            }

            // With MaxShields 2, the latch closes at 2 dispatched cops, stays closed at 1, and
            // reopens only when both have been removed.
            if (DispatchedCops.Count == CustomSettings.MaxShields || DispatchedCops.Count > CustomSettings.MaxShields)
            {
                canCreateCops = false;
            }
            else if (DispatchedCops.Count == 0)
            {
                canCreateCops = true;
            }

            // Runs before the owner loop, so an owner holstered here has its shield set to
            // Inactive in the same tick.
            FixBodyguardBehaviour();

            if (!(ShieldOwner.Count < 0))
            {
                for (int i = 0; i < ShieldOwner.Count; i++)
                {
                    if (ShieldOwner[i] != null && ShieldOwner[i].IsAlive)
                    {
                        // The weapon decides the shield position. Any weapon other than these
                        // three leaves the last position in place.
                        if (ShieldOwner[i].Weapons.Current.Hash == WeaponHash.Unarmed)
                        {
                            Shields[i].SetPosition(Shield.State.Inactive);
                        }
                        else if (ShieldOwner[i].Weapons.Current.Hash == WeaponHash.Nightstick)
                        {
                            Shields[i].SetPosition(Shield.State.Melee);
                        }
                        else if (ShieldOwner[i].Weapons.Current.Hash == WeaponHash.Pistol)
                        {
                            Shields[i].SetPosition(Shield.State.Armed);
                        }

                        // An armed owner that starts the car entry task has its tasks cleared and
                        // is then holstered.
                        if (ShieldOwner[i].Weapons.Current.Hash != WeaponHash.Unarmed && TryingToEnterInCar(ShieldOwner[i]))
                        {
                            ShieldOwner[i].Task.ClearAllImmediately();
                            ShieldOwner[i].Weapons.Select(WeaponHash.Unarmed, true);
                        }

                    }
                    else if (ShieldOwner[i].IsDead || ShieldOwner[i].Position.DistanceTo(player.Position) >= 100f)
                    {
                        if (player.CurrentPedGroup.Contains(ShieldOwner[i]))
                        {
                            player.CurrentPedGroup.Remove(ShieldOwner[i]);
                        }

                        if (IsPedInList(ShieldOwner[i], DispatchedCops))
                        {
                            DispatchedCops.RemoveAt(ReturnIndex(ShieldOwner[i], DispatchedCops));
                            ShieldOwner[i].CurrentBlip.Remove();
                        }

                        ShieldOwner[i].CurrentBlip.Remove();

                        ShieldOwner[i].MarkAsNoLongerNeeded();
                        // Removes both parallel entries at i and steps i back, so the next owner,
                        // now shifted into slot i, is not skipped.
                        ShieldOwner.RemoveAt(i);
                        Shields[i].Destroy_Clean();
                        Shields.RemoveAt(i);

                        i--;

                    }
                }
            }


            // Blocks the character wheel control while shielded; the just-pressed check below uses
            // that control to call Clean on the shield.
            DisableCharacterSwitch();

            if (HasShieldSpawned)
            {
                if (Game.IsControlJustPressed(2, GTA.Control.CharacterWheel))
                {
                    PlayerShield.Clean();
                }

                // The position applied here comes from the state set by the previous SafePosition
                // call, so the shield lags a weapon change by one 100 ms tick.
                if (state == 0)
                {
                    PlayerShield.SetPosition(Shield.State.Inactive);
                }
                else if (state == 1)
                {
                    PlayerShield.SetPosition(Shield.State.Melee);
                }
                else if (state == 2)
                {
                    PlayerShield.SetPosition(Shield.State.Armed);
                }

                SafePosition();

                // As with owners, starting to enter a vehicle while holding the nightstick or
                // pistol cancels tasks and holsters.
                if (state != 0 && TryingToEnterInCar(player))
                {
                    player.Task.ClearAllImmediately();
                    player.Weapons.Select(WeaponHash.Unarmed, true);
                }

            }
        }

        public void EnableShieldForPlayer()
        {
            PlayerShield = new Shield(player);
            HasShieldSpawned = true;
        }

        public void DisableShieldForPlayer()
        {
            PlayerShield.Destroy_Clean();
            HasShieldSpawned = false;
        }

        /// <summary>
        /// Both aiming helpers use the same test: the crosshair hit point must be within 5 units of
        /// the player, and the closest ped within 2 units of that point must exist and be alive.
        /// GetClosestPedPlayerIsAimingAt returns that ped or null.
        /// </summary>
        public bool IsThereClosestPedWherePlayerIsAimingAt()
        {
            bool closest = false;

            Vector3 t = World.GetCrosshairCoordinates().HitCoords;
            
            if (t.DistanceTo(player.Position) <= 5f)
            {
                Ped target = World.GetClosestPed(t, 2f);

                if (target != null && target.IsAlive)
                {
                    closest = true;
                }
                else
                {
                }
            }


            return closest;
        }

        public Ped GetClosestPedPlayerIsAimingAt()
        {
            Ped target = null;

            Vector3 t = World.GetCrosshairCoordinates().HitCoords;
            
            if (t.DistanceTo(player.Position) <= 5f)
            {
                    Ped other = World.GetClosestPed(t, 2f);

                if (other != null && other.IsAlive)
                {
                    target = other;
                }
                else
                {
                }
            }

            return target;
        }

        /// <summary>
        /// Does nothing for a ped that already owns a shield. Otherwise the ped is appended to both
        /// parallel lists in one step, stripped of weapons, given a selected pistol with 100 rounds
        /// and 200 armor, and config flag 281 is set.
        /// </summary>
        public void GiveShieldToPed(Ped ped)
        {
            if (!IsPedInList(ped, ShieldOwner))
            {
                ShieldOwner.Add(ped);
                Shield s = new Shield(ped);
                Shields.Add(s);
                ped.Weapons.RemoveAll();
                ped.Weapons.Give(WeaponHash.Pistol, 100, true, true);
                ped.Weapons.Select(WeaponHash.Pistol, true);
                ped.Armor = 200;
                Function.Call(GTA.Native.Hash.SET_PED_CONFIG_FLAG, ped, 281, 1);
            }
        }

        /// <summary>
        /// Matches by Handle rather than by reference.
        /// </summary>
        private bool IsPedInList(Ped ped, List<Ped> list)
        {
            foreach (Ped c in list)
            {
                if (c.Handle == ped.Handle)
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsOnFoot()
        {
            return player.IsOnFoot;
        }

        public bool TryingToEnterInCar(Ped ped)
        {
            return Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, ped, 162);
        }

        /// <summary>
        /// Transitions: 0 goes to 1 on a nightstick or to 2 on a pistol; 1 falls to 0 without a
        /// nightstick, and 2 falls to 0 without a pistol. Switching from pistol to nightstick goes
        /// 2 to 0 in one call and 0 to 1 in the next, so the shield passes through Inactive for a
        /// tick.
        /// </summary>
        public void SafePosition()
        {
            if (state == 0 && HasAllowedWeaponForMelee(player))
            {
                state = 1;
            }
            if (state == 0 && HasAllowedWeaponForArmed(player))
            {
                state = 2;
            }

            if (state == 1 && !HasAllowedWeaponForMelee(player))
            {
                state = 0;
            } else if (state == 1 && !HasAllowedWeaponForMelee(player) && HasAllowedWeaponForArmed(player))
            {
                state = 2;
            }
            if (state == 1 && HasAllowedWeaponForMelee(player))
            {
                state = 1;
            }

            if (state == 2 && !HasAllowedWeaponForArmed(player))
            {
                state = 0;
            }
            if (state == 2 && HasAllowedWeaponForArmed(player))
            {
                state = 2;
            }
        }

        public void DisableCharacterSwitch()
        {
            if (HasShieldSpawned)
            {
                Game.DisableControlThisFrame(2, GTA.Control.CharacterWheel);
            }
        }

        public bool SwitchState()
        {
            return Game.IsControlJustPressed(2, GTA.Control.CharacterWheel) && HasShieldSpawned;
        }

        public bool HasAllowedWeaponForMelee(Ped ped)
        {
            return ped.Weapons.Current.Hash == WeaponHash.Nightstick;
        }

        public bool HasAllowedWeaponForArmed(Ped ped)
        {
            return ped.Weapons.Current.Hash == WeaponHash.Pistol;
        }

        /// <summary>
        /// CanGiveShieldToAnyone skips the group check, so any aimed-at ped qualifies.
        /// </summary>
        public bool IsInPlayerGroup(Ped ped)
        {
            if (CustomSettings.CanGiveShieldToAnyone) return true;
            else return player.CurrentPedGroup.Contains(ped);
        }

        /// <summary>
        /// When the player is unarmed and out of combat, every group member not in combat is made
        /// unarmed too.
        /// </summary>
        public void FixBodyguardBehaviour()
        {
            if (player.CurrentPedGroup.MemberCount > 0)
            {
                if (player.Weapons.Current.Hash == WeaponHash.Unarmed && !player.IsInCombat)
                {
                    for (int i = 0; i < player.CurrentPedGroup.MemberCount; i++)
                    {
                        Ped bodyguard = player.CurrentPedGroup.GetMember(i);
                        {
                            if (!bodyguard.IsInCombat)
                            {
                                bodyguard.Weapons.Select(WeaponHash.Unarmed, true);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the index of the last element with the same Handle, or 0 when none matches.
        /// OnTick calls it only after IsPedInList succeeds.
        /// </summary>
        public int ReturnIndex(Ped ped, List<Ped> list)
        {
            int output = 0;
            foreach (Ped c in list)
            {
                if (ped.Handle == c.Handle)
                {
                    output = list.IndexOf(c);
                }
            }
            return output;
        }

        /// <summary>
        /// Both forward their arguments to a native by raw hash, adding a fixed trailing argument
        /// of 1 or 2.
        /// </summary>
        public void SetPropsTo(Ped ped, int where, int id, int textureID)
        {
            Function.Call((Hash)0x93376B65A266EB5F, ped, where, id, textureID, 1);
        }
        public static void SetComponentsTo(Ped ped, int where, int id, int texture = 0)
        {
            Function.Call((Hash)0x262B14F48D29DE80, ped, where, id, texture, 2);
        }
        /// <summary>
        /// SWATOnly always yields SWAT. Otherwise the zone at the player's position picks a random
        /// one of three models from the matching set, and any other zone falls back to SWAT.
        /// </summary>
        public PedHash CopModel()
        {
            int zone = Function.Call<int>((Hash)0x7EE64D51E8498728, player.Position.X, player.Position.Y, player.Position.Z);

            PedHash[] countrySideModels = { PedHash.Ranger01SMY, PedHash.Sheriff01SMY, PedHash.Swat01SMY };
            PedHash[] cityModels = { PedHash.Cop01SMY, (PedHash)1558115333, PedHash.Swat01SMY };

            if (CustomSettings.SWATOnly) return PedHash.Swat01SMY;
            else if (!CustomSettings.SWATOnly && zone == CountrySide)
            {
                return countrySideModels[rnd.Next(0, countrySideModels.Length)];
            }
            else if (!CustomSettings.SWATOnly && zone == City)
            {
                return cityModels[rnd.Next(0, cityModels.Length)];
            }
            else return PedHash.Swat01SMY;
        }
        public bool IsACop(Ped p)
        {
            // Compares the ped's relationship group with the hash of the string COP.
            return (p.RelationshipGroup == Function.Call<int>(Hash.GET_HASH_KEY, "COP"));

        }
        public bool IsSwatOnly()
        {
            if (CustomSettings.SWATOnly) return true;
            else return false;
        }
        /// <summary>
        /// Adjusts prop slot 0 for SWAT, and component slot 9 for the sheriff and city cop models;
        /// other models are left as they are.
        /// </summary>
        public void FixPropsAndComp(Ped ped)
        {
            if (ped.Model == PedHash.Swat01SMY)
            {
                SetPropsTo(ped, 0, 0, 0);
            }
            else if (ped.Model == PedHash.Sheriff01SMY)
            {
                SetComponentsTo(ped, 9, 2, 0);
            }
            else if (ped.Model == PedHash.Cop01SMY)
            {
                SetComponentsTo(ped, 9, 2, 0);
            }
        }
        public bool SittingInVehicle(Ped ped)
        {
            return Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, ped, 152);
        }
        public bool CanPlayerSee(Ped ped)
        {
            // Line of sight from the player to the ped, using flag 17.
            return Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, player, ped, 17);
        }
        public bool HasReachedWantedLevel()
        {
            return Game.Player.WantedLevel >= CustomSettings.MinWantedLevel;
        }
        public bool IsPlayerValid()
        {
            return player.IsOnFoot && player.IsAlive && player.IsHuman;
        }
    }
}

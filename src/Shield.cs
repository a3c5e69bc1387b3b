/*
 * Gives a ped a shield prop and moves it between a back-carry pose and two left-hand poses. The
 * constructor loads the model chosen by CustomSettings.ShieldModel, spawns the prop hidden and
 * attaches it at the root bone. SetPosition then detaches it, reattaches it with the bone, offset
 * and rotation for the chosen State, and switches the ped's weapon animation to match. The
 * ShieldExists flag gates every operation and is cleared when the prop is deleted or released.
 */
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;

namespace FightTest
{
	public class Shield
	{

		/// <summary>
		/// The integer values 0, 1 and 2 are compared against CustomSettings.ShieldModel in Create.
		/// </summary>
		private enum ShieldType
		{
			Police, Army, Custom
		}

		private Ped ped;
		private Prop tempShield;
		private bool useDebug = false;
		/// <summary>
		/// This becomes true only once the prop is spawned, and false again in Destroy,
		/// Destroy_Clean and GiveTo.
		/// </summary>
		private bool ShieldExists = false;

		/// <summary>
		/// Index 1 is the animation dictionary and index 0 is the clip inside it, matching the
		/// argument order of the native calls below.
		/// </summary>
		private string[] animation = new string[] { "aim_variation_b", "combat@aim_variations@1h@gang" };

		public Shield(Ped _ped)
		{
			ped = _ped;
			// If the ped fails IsValid here, no prop is made, ShieldExists stays false and every
			// public method does nothing.
			Create();
		}

		private void Create()
		{
			int shieldType = CustomSettings.ShieldModel;
			string finalShield = "";

			// For example, a setting of 1 selects the Army model, and any value outside 0 to 2
			// falls back to the Police model.
			switch (shieldType)
			{
				case (int)ShieldType.Police:
					{
						finalShield = "prop_ballistic_shield";
						break;
					}

				case (int)ShieldType.Army:
					{
						finalShield = "prop_ballistic_shield_lod1";
						break;
					}

				case (int)ShieldType.Custom:
					{
						finalShield = "prop_riot_shield";
						break;
					}

				default:
					{
						finalShield = "prop_ballistic_shield";
						break;
					}
			}

			Model model = new Model(finalShield);
			// The request waits at most 250 ms, but the loop below blocks the script until the
			// model is loaded.
			model.Request(250);

			if (model.IsInCdImage && model.IsValid && IsValid(ped) && !ShieldExists)
			{
				while (!model.IsLoaded) Script.Wait(50);
				// The prop is spawned up to 5 units from the ped with alpha 0, so it stays
				// invisible until Attach makes it opaque.
				tempShield = World.CreateProp(model, ped.Position.Around(5.0f), true, true);
				tempShield.Alpha = 0;
				tempShield.IsPersistent = true;
				tempShield.IsFireProof = true;
				tempShield.IsMeleeProof = true;
				tempShield.IsInvincible = true;

				ShieldExists = true;
				Debug("Creating shield");

				Attach(State.Inactive);
			}

			else
			{
				Debug("Couldn't load model");
			}
		}

		private void Attach(State position)
		{
			if (IsValid(ped) && ShieldExists)
			{
				Vector3[] NewPos = GetPosition(position);

				int bone = GetBone(position);

				// NewPos[0] is the offset from the bone and NewPos[1] is the rotation.
				Function.Call(Hash.ATTACH_ENTITY_TO_ENTITY, tempShield, ped, bone, NewPos[0].X, NewPos[0].Y, NewPos[0].Z, NewPos[1].X, NewPos[1].Y, NewPos[1].Z, false, false, false, false, 2, true);

				tempShield.Alpha = 255;
				Debug("Attaching shield");
			}
		}

		private void Detach()
		{
			if (ShieldExists)
			{
				tempShield.Alpha = 0;
				Function.Call(Hash.DETACH_ENTITY, tempShield, true, true);
			}
		}

		/// <summary>
		/// An out-of-range State matches no case, so the shield is left where it is.
		/// </summary>
		public void SetPosition(State position)
		{
			if (IsValid(ped) && ShieldExists)
			{
				switch (position)
				{
					case State.Inactive:
						{
							Detach();
							Attach(State.Inactive);
							SetAnimation(State.Inactive);
							break;
						}

					case State.Melee:
						{
							Detach();
							Attach(State.Melee);
							SetAnimation(State.Melee);
							break;
						}

					case State.Armed:
						{
							Detach();
							Attach(State.Armed);
							SetAnimation(State.Armed);
							break;
						}
				}
			}
		}

		public void GiveTo(Ped target)
		{
			// The call succeeds only when this shield belongs to the player and the target is
			// another, non-null ped within 2.5 units. The prop is then deleted and the target only
			// speaks a line.
			if (ped == Game.Player.Character && ShieldExists && target != Game.Player.Character && target != null && Game.Player.Character.Position.DistanceTo(target.Position) <= 2.5)
			{
				FastCleanUp();
				tempShield.IsPersistent = false;
				tempShield.Delete();
				ShieldExists = false;
				Debug("[DEBUG] : Giving shield from player to ped");

				Function.Call(Hash._PLAY_AMBIENT_SPEECH1, target, "Generic_Thanks", "Speech_Params_Force_Shouted_Critical");
			}

			else
			{
				Debug("[ERROR] : Impossible action");
			}
		}

		public void Destroy()
		{
			if (ShieldExists)
			{
				FastCleanUp();
				tempShield.IsPersistent = false;
				tempShield.Delete();
				ShieldExists = false;
				Debug("Deleting shield");
			}
		}

		/// <summary>
		/// Unlike Destroy, this detaches the prop and hands it to the engine's cleanup instead of
		/// deleting it at once.
		/// </summary>
		public void Destroy_Clean()
		{
			if (ShieldExists)
			{
				FastCleanUp();
				tempShield.IsPersistent = false;
				Function.Call(Hash.DETACH_ENTITY, tempShield, true, true);
				tempShield.MarkAsNoLongerNeeded();
				ShieldExists = false;
				Debug("Deleting shield");
			}
		}

		public void Clean()
		{
			if (ShieldExists)
			{
				Function.Call((Hash)0xCCF71CBDDF5B6CB9, tempShield);
			}
		}

		/// <summary>
		/// Returns 0 when there is no shield.
		/// </summary>
		public int GetHandle()
		{
			int shield = 0;

			if (ShieldExists)
			{
				shield = tempShield.Handle;
			}

			else
			{
				shield = 0;
			}

			return shield;
		}

		public Prop GetProp()
		{
			if (ShieldExists)
				return tempShield;
			else
				return null;
		}

		private void SetAnimation(State state)
		{
			if (ShieldExists && IsValid(ped))
			{
				if (state == State.Inactive)
				{
					// The Inactive and Melee branches both stop the armed clip and reset the
					// override to "default".
					if (Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, ped, animation[1], animation[0], 3))
					{
						ped.Task.ClearAnimation(animation[1], animation[0]);
					}

					Function.Call(Hash.SET_WEAPON_ANIMATION_OVERRIDE, ped, Function.Call<int>(Hash.GET_HASH_KEY, "default"));
				}

				else if (state == State.Melee)
				{
					if (Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, ped, animation[1], animation[0], 3))
					{
						ped.Task.ClearAnimation(animation[1], animation[0]);
					}

					Function.Call(Hash.SET_WEAPON_ANIMATION_OVERRIDE, ped, Function.Call<int>(Hash.GET_HASH_KEY, "default"));
				}

				else if (state == State.Armed)
				{
					Function.Call((Hash)0x73518ECE2485412B, ped, 1);
					Function.Call(Hash.SET_WEAPON_ANIMATION_OVERRIDE, ped, Function.Call<int>(Hash.GET_HASH_KEY, "Gang1H"));
					if (!Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, ped, animation[1], animation[0], 3))
					{

						Function.Call(Hash.REQUEST_ANIM_DICT, animation[1]);
						while (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, animation[1])) Script.Wait(0);
						// Duration -1 keeps the clip running. Flag 49 combines the loop (1),
						// upper-body (16) and player-control (32) bits.
						Function.Call(Hash.TASK_PLAY_ANIM, ped, animation[1], animation[0], 8.0f, 0.0f, -1, 49, 1.0f, false, false, false);
						Function.Call(Hash.REMOVE_ANIM_DICT, animation[1]);
					}
				}

				else
				{
					Function.Call(Hash.SET_WEAPON_ANIMATION_OVERRIDE, ped, Function.Call<int>(Hash.GET_HASH_KEY, "default"));
				}
			}
		}

		/// <summary>
		/// Repeats the Inactive animation reset without needing a valid ped or an existing shield,
		/// so it can run just before the prop is removed.
		/// </summary>
		private void FastCleanUp()
		{
			if (Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, ped, animation[1], animation[0], 3))
			{
				ped.Task.ClearAnimation(animation[1], animation[0]);
			}

			Function.Call(Hash.SET_WEAPON_ANIMATION_OVERRIDE, ped, Function.Call<int>(Hash.GET_HASH_KEY, "default"));
		}

		private void Debug(string str)
		{
			if (useDebug)
			{
				UI.ShowSubtitle(str, 500);
				// While debug is on, each message pauses the script for 500 ms.
				Script.Wait(500);
			}
		}

		private bool IsValid(Ped ped)
		{
			// A ped in a vehicle or in ragdoll counts as invalid, so attaching and animating are
			// skipped at those times.
			return ped != null && ped.Exists() && ped.IsAlive && ped.IsHuman && ped.IsOnFoot && !ped.IsRagdoll;
		}

		/// <summary>
		/// Melee and Armed both hold the shield on the left-hand IK bone. Inactive and any other
		/// value use the skeleton root.
		/// </summary>
		private int GetBone(State position)
		{
			int bone = 0;

			if (position == State.Inactive)
			{
				bone = Function.Call<int>(Hash.GET_PED_BONE_INDEX, ped, (int)Bone.SKEL_ROOT);
			}

			else if (position == State.Melee)
			{
				bone = Function.Call<int>(Hash.GET_PED_BONE_INDEX, ped, (int)Bone.IK_L_Hand);
			}

			else if (position == State.Armed)
			{
				bone = Function.Call<int>(Hash.GET_PED_BONE_INDEX, ped, (int)Bone.IK_L_Hand);
			}

			else
			{
				bone = Function.Call<int>(Hash.GET_PED_BONE_INDEX, ped, (int)Bone.SKEL_ROOT);
			}

			return bone;
		}

		private Vector3[] GetPosition(State position)
		{
			// Element 0 is the attachment offset and element 1 the rotation. An unknown State
			// reuses the Inactive values.
			Vector3[] newPos = new Vector3[] { Vector3.Zero, Vector3.Zero };

			if (position == State.Inactive)
			{
				newPos[0] = new Vector3(0.0899995f, -0.255f, 0.260001f);
				newPos[1] = new Vector3(5.44001f, 1.08002f, -363.882f);
			}

			else if (position == State.Melee)
			{
				newPos[0] = new Vector3(0.0f, -0.0700002f, 0.0f);
				newPos[1] = new Vector3(39.0f, 188.5f, 4.0f);
			}

			else if (position == State.Armed)
			{
				newPos[0] = new Vector3(-0.135f, 0.11f, -0.135f);
				newPos[1] = new Vector3(62.6501f, 212.15f, 25.4501f);
			}

			else
			{
				newPos[0] = new Vector3(0.0899995f, -0.255f, 0.260001f);
				newPos[1] = new Vector3(5.44001f, 1.08002f, -363.882f);
			}

			return newPos;
		}

		public enum State
		{
			Inactive, Melee, Armed
		}
	}
}

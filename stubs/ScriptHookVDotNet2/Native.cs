// Stand-in for GTA V and ScriptHookVDotNet (v2 API): natives answered from the stand-in's
// in-memory state; every call is logged (the renderer stand-in "draws" that log).
using System.Collections.Generic;

namespace GTA.Native
{
    /// <summary>
    /// Answers natives from in-memory state and logs each call; unlike the game, these hash values
    /// are sequential, not real native hashes.
    /// </summary>
    public enum Hash : ulong
    {
        GET_HASH_KEY = 1, GET_PED_BONE_INDEX, ATTACH_ENTITY_TO_ENTITY, DETACH_ENTITY, IS_ENTITY_PLAYING_ANIM,
        TASK_PLAY_ANIM, REQUEST_ANIM_DICT, HAS_ANIM_DICT_LOADED, REMOVE_ANIM_DICT, SET_WEAPON_ANIMATION_OVERRIDE,
        GET_IS_TASK_ACTIVE, HAS_ENTITY_CLEAR_LOS_TO_ENTITY, IS_PED_IN_WRITHE, SET_PED_CONFIG_FLAG, _PLAY_AMBIENT_SPEECH1
    }

    public static class Function
    {
        public static readonly List<KeyValuePair<Hash, object[]>> Log = new List<KeyValuePair<Hash, object[]>>();
        internal static readonly HashSet<string> LoadedAnimDicts = new HashSet<string>();

        public static void Call(Hash hash, params object[] args)
        {
            Call<object>(hash, args);
        }

        public static T Call<T>(Hash hash, params object[] args)
        {
            Log.Add(new KeyValuePair<Hash, object[]>(hash, args));
            Entity entity = args.Length > 0 ? args[0] as Entity : null;
            Ped ped = entity as Ped;
            object result = null;
            switch (hash)
            {
                case Hash.GET_HASH_KEY: result = Model.Jenkins((string)args[0]); break;
                // Returns the bone id itself, not the game's bone index.
                case Hash.GET_PED_BONE_INDEX: result = args[1]; break;
                case Hash.ATTACH_ENTITY_TO_ENTITY:
                    entity.AttachedTo = (Entity)args[1];
                    entity.AttachedBone = (int)args[2];
                    entity.AttachOffset = new Math.Vector3((float)args[3], (float)args[4], (float)args[5]);
                    entity.AttachRotation = new Math.Vector3((float)args[6], (float)args[7], (float)args[8]);
                    break;
                case Hash.DETACH_ENTITY: entity.AttachedTo = null; break;
                // Loads at once, unlike the game, where a requested dictionary loads over later
                // frames.
                case Hash.REQUEST_ANIM_DICT: LoadedAnimDicts.Add((string)args[0]); break;
                case Hash.HAS_ANIM_DICT_LOADED: result = LoadedAnimDicts.Contains((string)args[0]); break;
                case Hash.REMOVE_ANIM_DICT: LoadedAnimDicts.Remove((string)args[0]); break;
                case Hash.TASK_PLAY_ANIM: ped.PlayingAnims.Add(args[1] + "/" + args[2]); break;
                case Hash.IS_ENTITY_PLAYING_ANIM: result = ped.PlayingAnims.Contains(args[1] + "/" + args[2]); break;
                case Hash.GET_IS_TASK_ACTIVE: result = ped.ActiveTasks.Contains((int)args[1]); break;
                case Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY: result = !((Entity)args[1]).IsOccluded; break;
                case Hash.IS_PED_IN_WRITHE: result = ped.IsInWrithe; break;
            }
            return result == null ? default(T) : (T)result;
        }
    }
}

// Stand-in for the game's native calls (namespace GTA.Native), not the real thing. The hash values
// are this stand-in's own; a hash the enum has no name for prints as hex. Natives that read or
// clear the player's damage, damaged bone or fire answer from the ped's state; every particle
// effect starts; the others are only printed.
using System;
using GTA.Math;

namespace GTA.Native
{
    public enum Hash : ulong
    {
        CLEAR_ENTITY_LAST_DAMAGE_ENTITY = 1,
        CLEAR_ENTITY_LAST_WEAPON_DAMAGE,
        CLEAR_PED_BLOOD_DAMAGE,
        CLEAR_PED_BLOOD_DAMAGE_BY_ZONE,
        CLEAR_PED_DAMAGE_DECAL_BY_ZONE,
        CLEAR_PED_WETNESS,
        DISABLE_PED_PAIN_AUDIO,
        DRAW_LIGHT_WITH_RANGE,
        GET_PED_BONE_COORDS,
        GET_PED_LAST_DAMAGE_BONE,
        HAS_ENTITY_BEEN_DAMAGED_BY_ANY_OBJECT,
        HAS_ENTITY_BEEN_DAMAGED_BY_ANY_PED,
        HAS_ENTITY_BEEN_DAMAGED_BY_ANY_VEHICLE,
        HAS_ENTITY_BEEN_DAMAGED_BY_WEAPON,
        PLAY_SOUND_FRONTEND,
        REMOVE_DECALS_FROM_OBJECT,
        REMOVE_DECALS_IN_RANGE,
        REMOVE_PARTICLE_FX_FROM_ENTITY,
        REMOVE_PARTICLE_FX_IN_RANGE,
        REQUEST_NAMED_PTFX_ASSET,
        RESET_PED_VISIBLE_DAMAGE,
        SET_ENTITY_PROOFS,
        SET_PED_CAN_RAGDOLL,
        SET_PED_SUFFERS_CRITICAL_HITS,
        START_PARTICLE_FX_NON_LOOPED_AT_COORD,
        STOP_ENTITY_FIRE,
    }

    public sealed class OutputArgument
    {
        internal object Value;

        public T GetResult<T>()
        {
            return (T)Value;
        }
    }

    public static class Function
    {
        public static void Call(Hash hash, params object[] args)
        {
            Call<object>(hash, args);
        }

        public static T Call<T>(Hash hash, params object[] args)
        {
            Game.Print(Enum.IsDefined(typeof(Hash), hash) ? hash.ToString() : "0x" + ((ulong)hash).ToString("X16"), args);

            if (hash == Hash.START_PARTICLE_FX_NON_LOOPED_AT_COORD)
                return (T)(object)true;

            // The first argument names the entity; the world holds only the player's ped.
            Ped p = Game.Player.Character;
            if (args.Length == 0 || !Equals(args[0], p.Handle))
                return default(T);

            object result = null;
            switch (hash)
            {
                case Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ANY_PED: result = p.DamagedByPed; break;
                case Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ANY_OBJECT: result = p.DamagedByObject; break;
                case Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ANY_VEHICLE: result = p.DamagedByVehicle; break;
                case Hash.HAS_ENTITY_BEEN_DAMAGED_BY_WEAPON: result = p.DamagedByWeapon; break;
                case Hash.CLEAR_ENTITY_LAST_DAMAGE_ENTITY:
                    p.DamagedByPed = p.DamagedByObject = p.DamagedByVehicle = false;
                    break;
                case Hash.CLEAR_ENTITY_LAST_WEAPON_DAMAGE:
                    p.DamagedByWeapon = false;
                    break;
                // The ped has one bone, number 0: the one the last hit struck.
                case Hash.GET_PED_LAST_DAMAGE_BONE:
                    result = p.DamagedBone.HasValue;
                    ((OutputArgument)args[1]).Value = 0;
                    break;
                case Hash.GET_PED_BONE_COORDS:
                    result = p.Position + p.DamagedBone.GetValueOrDefault() + new Vector3((float)args[2], (float)args[3], (float)args[4]);
                    break;
                case Hash.STOP_ENTITY_FIRE: p.IsOnFire = false; break;
            }
            return result == null ? default(T) : (T)result;
        }
    }
}

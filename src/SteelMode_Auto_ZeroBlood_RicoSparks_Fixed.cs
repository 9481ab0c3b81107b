/*
 * Keeps the player ped invulnerable, unable to ragdoll and free of blood, and turns each detected
 * hit into metal feedback: sound, spark bursts and a short light flash. The constructor loads
 * optional WAV lists, applies the protected state once and hooks a per-frame tick. Aborting the
 * script undoes that state. Each tick reapplies the proofs, wipes blood and nearby particles, and
 * checks the damage flags. When a hit is found, separate cooldowns against Game.GameTime gate the
 * sounds and the sparks, and the flash position and end time are shared by the hit handler, the
 * tick's light drawing and the cleanup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.IO;
using GTA;
using GTA.Math;
using GTA.Native;

public class SteelMode_Auto_ZeroBlood_RicoSparks_Fixed : Script
{
    // ========= NATIVES =========
    private const ulong NATIVE_SET_PTFX_NEXT = 0x6C38AF3693A69A91UL;

    // ========= FEEDBACK / SOUNDS =========
    private const bool METAL_CLANG_ON_HIT = true;
    private const string WAV_FOLDER_METAL = @"scripts\SteelMode\sounds"; // coloque seus WAV aqui
    /// <summary>
    /// Cooldowns are milliseconds of game time; with 120 here and 80 for ricochet, hits at 1000 and
    /// 1100 play only the ricochet the second time, since 100 is at least 80 but below 120.
    /// </summary>
    private const int METAL_CLANG_COOLDOWN = 120;

    // fallback (caso não tenha WAV)
    private const string FALLBACK_SOUND_NAME = "COLLECTED";
    private const string FALLBACK_SOUND_SET = "HUD_AWARDS";

    private const bool RICOCHET_SOUND_ON_HIT = true;
    private const string WAV_FOLDER_RICOCHET = @"scripts\SteelMode\sounds\ricochet"; // opcional
    private const int RICOCHET_COOLDOWN = 80;

    // ========= CLEANUP (sangue/decals/ptfx) =========
    private const float CLEAN_RADIUS = 6.0f;
    private const float PTFX_RADIUS = 6.0f;
    /// <summary>
    /// With this at 0, the OnTick check now - _lastClean &gt;= 0 passes on every tick.
    /// </summary>
    private const int CLEAN_EVERY_MS = 0; // 0 = todo tick (mais agressivo)
    private const bool CLEAN_WORLD_DECALS = true;
    private const bool CLEAN_PTFX = true;

    // ========= SPARKS ON HIT =========
    private const bool SPARKS_ON_HIT = true;
    private const float SPARK_SCALE = 2.8f;
    private const int SPARK_COOLDOWN_MS = 25;
    /// <summary>
    /// Number of spark effects started per accepted hit, each with its own jittered position and
    /// rotation.
    /// </summary>
    private const int SPARK_BURST_COUNT = 4;

    // Pequeno offset pra faísca não sair na cara
    private const float SPARK_RANDOM_OFFSET = 0.10f;
    private const float SPARK_RANDOM_ROT = 20.0f;

    // ========= IMPACT LIGHT (flash “rico” de impacto) =========
    private const bool FLASH_LIGHT_ON_HIT = true;
    private const float FLASH_LIGHT_RANGE = 7.5f;
    private const float FLASH_LIGHT_INTENS = 18.0f;
    private const int FLASH_LIGHT_TIME_MS = 90;

    // ========= NO STAGGER / NO PAIN AUDIO =========
    private const bool MUTE_PAIN_AUDIO = true;
    private const bool NO_FLINCH = true;

    // Fallback candidates (depende da build da Steam GTAV, alguns existem, outros não)
    private static readonly string[] SPARK_FX_CANDIDATES = new[]
    {
        "spark_large",                 // geralmente mais que scrape
        "spark_medium",                // extra persistente (se existir)
        "ent_sht_electrical_box"       // elétrico (fallback bom)
    };

    /// <summary>
    /// Game-time stamps of the last clang, ricochet, cleanup and spark burst; starting at 0, a hit
    /// passes a cooldown once game time has reached that cooldown's length.
    /// </summary>
    private int _lastClang = 0;
    private int _lastRicochet = 0;
    private int _lastClean = 0;
    private int _lastSpark = 0;

    /// <summary>
    /// Written by HandleHitFeedback; OnTick draws the light while GameTime is below _flashUntil,
    /// and ZeroBloodHard holds off range particle removal until then.
    /// </summary>
    private int _flashUntil = 0;
    private Vector3 _flashPos = Vector3.Zero;


    // ========= STATE =========
    private bool _enabled = true;

    /// <summary>
    /// An empty list means no WAV files were found or reading failed, and the play methods then
    /// fall back to the frontend sound.
    /// </summary>
    private List<string> _wavMetal = new List<string>();
    private List<string> _wavRico = new List<string>();
    private Random _rng = new Random();

    public SteelMode_Auto_ZeroBlood_RicoSparks_Fixed()
    {
        // carregar wavs (se existirem)
        try
        {
            // Only top-level .wav files are taken; any IO error is swallowed and the list stays
            // empty, so a missing folder does not stop the script from loading.
            if (Directory.Exists(WAV_FOLDER_METAL))
                _wavMetal = Directory.GetFiles(WAV_FOLDER_METAL, "*.wav", SearchOption.TopDirectoryOnly).ToList();
        }
        catch { }

        try
        {
            if (Directory.Exists(WAV_FOLDER_RICOCHET))
                _wavRico = Directory.GetFiles(WAV_FOLDER_RICOCHET, "*.wav", SearchOption.TopDirectoryOnly).ToList();
        }
        catch { }

        // An interval of 0 runs OnTick on every script frame, which the per-frame light drawing
        // and cleanup rely on.
        Interval = 0;
        Tick += OnTick;
        Aborted += OnAborted;

        // Applies the protection at load; KeepProofs and EnforceIronBody then reapply parts of it
        // on every tick.
        ApplyState(Game.Player.Character, true);
    }

    /// <summary>
    /// Turns the protection off for the current player ped when the script is aborted.
    /// </summary>
    private void OnAborted(object s, EventArgs e)
    {
        ApplyState(Game.Player.Character, false);
    }

    private void OnTick(object s, EventArgs e)
    {
        int now = Game.GameTime;
        Ped player = Game.Player.Character;
        // No work at all, including the flash, happens while the player ped is missing.
        if (player == null || !player.Exists())
            return;

        if (_enabled)
        {
            KeepProofs(player);
            EnforceIronBody(player);

            // limpeza agressiva sempre
            if (now - _lastClean >= CLEAN_EVERY_MS)
            {
                _lastClean = now;
                ZeroBloodHard(player, CLEAN_RADIUS, CLEAN_WORLD_DECALS, CLEAN_PTFX, PTFX_RADIUS);
            }

            HandleHitFeedback(player, now);
        }

        // light flash update
        if (FLASH_LIGHT_ON_HIT && now < _flashUntil)
        {
            try
            {
                // The colour is a warm white; the light is drawn on each tick of the flash window,
                // so it stays lit for about FLASH_LIGHT_TIME_MS.
                Function.Call(Hash.DRAW_LIGHT_WITH_RANGE,
                    _flashPos.X, _flashPos.Y, _flashPos.Z,
                    255, 245, 220,
                    FLASH_LIGHT_RANGE, FLASH_LIGHT_INTENS);
            }
            catch { }
        }
    }

    /// <summary>
    /// With on=true this sets invincibility, disables critical hits, sets the proofs and stops
    /// fire; with on=false it clears those flags and re-enables pain audio and ragdoll. Each native
    /// has its own try so one failure does not skip the rest.
    /// </summary>
    private void ApplyState(Ped p, bool on)
    {
        if (p == null || !p.Exists()) return;

        if (on)
        {
            try { p.IsInvincible = true; } catch { }
            try { Function.Call(Hash.SET_PED_SUFFERS_CRITICAL_HITS, p.Handle, false); } catch { }
            try { Function.Call(Hash.SET_ENTITY_PROOFS, p.Handle, true, true, true, false, true, true, false, true, false); } catch { }

            EnforceIronBody(p);

            try { if (p.IsOnFire) Function.Call(Hash.STOP_ENTITY_FIRE, p.Handle); } catch { }
        }
        else
        {
            try { p.IsInvincible = false; } catch { }
            try { Function.Call(Hash.SET_PED_SUFFERS_CRITICAL_HITS, p.Handle, true); } catch { }
            // The off branch passes false for all nine proof flags rather than restoring earlier
            // values.
            try { Function.Call(Hash.SET_ENTITY_PROOFS, p.Handle, false, false, false, false, false, false, false, false, false); } catch { }
            try { Function.Call(Hash.DISABLE_PED_PAIN_AUDIO, p.Handle, false); } catch { }
            try { Function.Call(Hash.SET_PED_CAN_RAGDOLL, p.Handle, true); } catch { }
        }
    }

    /// <summary>
    /// Called every tick; the proof flag pattern matches the on branch of ApplyState.
    /// </summary>
    private void KeepProofs(Ped p)
    {
        try { if (!p.IsInvincible) p.IsInvincible = true; } catch { }
        try { Function.Call(Hash.SET_PED_SUFFERS_CRITICAL_HITS, p.Handle, false); } catch { }
        try { Function.Call(Hash.SET_ENTITY_PROOFS, p.Handle, true, true, true, false, true, true, false, true, false); } catch { }
        try { if (NO_FLINCH) Function.Call(Hash.SET_PED_CAN_RAGDOLL, p.Handle, false); } catch { }
    }

    private void EnforceIronBody(Ped p)
    {
        try { if (MUTE_PAIN_AUDIO) Function.Call(Hash.DISABLE_PED_PAIN_AUDIO, p.Handle, true); } catch { }
        try { if (NO_FLINCH) Function.Call(Hash.SET_PED_CAN_RAGDOLL, p.Handle, false); } catch { }
    }

    private void HandleHitFeedback(Ped p, int now)
    {
        bool hit = false;

        try
        {
            // Any of the four damage sources counts as a hit.
            bool bp = Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ANY_PED, p.Handle);
            bool bo = Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ANY_OBJECT, p.Handle);
            bool bv = Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ANY_VEHICLE, p.Handle);
            bool bw = Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_WEAPON, p.Handle, 0, 2);
            hit = bp || bo || bv || bw;
        }
        catch
        {
            // If the flags cannot be read, every tick is treated as a hit and only the cooldowns
            // limit the feedback.
            hit = true; // se não der para ler, tenta mesmo assim
        }

        if (!hit)
            return;

        // SOM
        if (METAL_CLANG_ON_HIT && now - _lastClang >= METAL_CLANG_COOLDOWN)
        {
            _lastClang = now;
            PlayMetalSound();
        }

        // SOM de ricochete (se houver)
        if (RICOCHET_SOUND_ON_HIT && now - _lastRicochet >= RICOCHET_COOLDOWN)
        {
            _lastRicochet = now;
            PlayRicochetSound();
        }

        // Faíscas “ricochet style” no impacto + flash de luz
        if (now - _lastSpark >= SPARK_COOLDOWN_MS)
        {
            _lastSpark = now;

            Vector3 impactCoord;
            // Used when no damaged bone is known: 0.90 above the ped position.
            if (!TryGetImpactCoord(p, out impactCoord))
                impactCoord = p.Position + new Vector3(0f, 0f, 0.90f);

            _flashPos = impactCoord;
            // Each accepted burst pushes the flash end forward, so with hits every 25 ms the light
            // stays on continuously.
            _flashUntil = now + FLASH_LIGHT_TIME_MS;

            // múltiplos bursts pequenos dá aspecto “rico”
            for (int i = 0; SPARKS_ON_HIT && i < SPARK_BURST_COUNT; i++)
            {
                // SPARKS_ON_HIT sits in the loop condition, so when it is false no spark starts
                // but the flash is still set. NextDouble is in [0,1), so *2-1 gives [-1,1); a draw
                // of 0.75 gives 0.5 * 0.10 = 0.05 units of offset, and the rotations use the same
                // scheme with a range of plus or minus 20.
                float ox = (float)((_rng.NextDouble() * 2.0 - 1.0) * SPARK_RANDOM_OFFSET);
                float oy = (float)((_rng.NextDouble() * 2.0 - 1.0) * SPARK_RANDOM_OFFSET);
                float oz = (float)((_rng.NextDouble() * 2.0 - 1.0) * SPARK_RANDOM_OFFSET);
                Vector3 sc = new Vector3(impactCoord.X + ox, impactCoord.Y + oy, impactCoord.Z + oz);

                float rx = (float)((_rng.NextDouble() * 2.0 - 1.0) * SPARK_RANDOM_ROT);
                float ry = (float)((_rng.NextDouble() * 2.0 - 1.0) * SPARK_RANDOM_ROT);
                float rz = (float)((_rng.NextDouble() * 2.0 - 1.0) * SPARK_RANDOM_ROT);

                StartBestSparkAtCoord(sc, SPARK_SCALE, rx, ry, rz);
            }
        }

        // limpa sangue logo após hit
        ZeroBloodHard(p, CLEAN_RADIUS, CLEAN_WORLD_DECALS, CLEAN_PTFX, PTFX_RADIUS);

        // Cleanup has just run a second time this tick, after the new sparks; clearing the
        // recorded damage lets the next tick's checks report only damage taken after this point.
        try { Function.Call(Hash.CLEAR_ENTITY_LAST_WEAPON_DAMAGE, p.Handle); } catch { }
        try { Function.Call(Hash.CLEAR_ENTITY_LAST_DAMAGE_ENTITY, p.Handle); } catch { }
    }

    private void PlayMetalSound()
    {
        try
        {
            // A random file is picked from the list; with no files loaded the frontend sound plays
            // instead, and any exception also falls back to it.
            if (_wavMetal != null && _wavMetal.Count > 0)
            {
                using (SoundPlayer sp = new SoundPlayer(_wavMetal[_rng.Next(_wavMetal.Count)]))
                    sp.Play();
                return;
            }

            Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, FALLBACK_SOUND_NAME, FALLBACK_SOUND_SET, true);
        }
        catch
        {
            try { Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, FALLBACK_SOUND_NAME, FALLBACK_SOUND_SET, true); } catch { }
        }
    }

    private void PlayRicochetSound()
    {
        try
        {
            // The order of preference is a ricochet WAV, then a metal WAV, then the frontend
            // sound.
            if (_wavRico != null && _wavRico.Count > 0)
            {
                using (SoundPlayer sp = new SoundPlayer(_wavRico[_rng.Next(_wavRico.Count)]))
                    sp.Play();
                return;
            }

            if (_wavMetal != null && _wavMetal.Count > 0)
            {
                using (SoundPlayer sp = new SoundPlayer(_wavMetal[_rng.Next(_wavMetal.Count)]))
                    sp.Play();
                return;
            }

            Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, FALLBACK_SOUND_NAME, FALLBACK_SOUND_SET, true);
        }
        catch
        {
            try { Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, FALLBACK_SOUND_NAME, FALLBACK_SOUND_SET, true); } catch { }
        }
    }

    private bool TryGetImpactCoord(Ped ped, out Vector3 impactPos)
    {
        impactPos = Vector3.Zero;

        try
        {
            // The ped's last damaged bone marks where it was hit.
            var outBone = new OutputArgument();
            // The bone id comes back through the output argument, and its world coordinates with
            // zero offset become the impact point; a false return or an exception leaves
            // Vector3.Zero and returns false.
            if (Function.Call<bool>(Hash.GET_PED_LAST_DAMAGE_BONE, ped.Handle, outBone))
            {
                impactPos = Function.Call<Vector3>(Hash.GET_PED_BONE_COORDS, ped.Handle, outBone.GetResult<int>(), 0f, 0f, 0f);
                return true;
            }
        }
        catch { }

        return false;
    }

    private void StartBestSparkAtCoord(Vector3 pos, float scale, float rx, float ry, float rz)
    {
        // Candidates are tried in array order and the first one the native reports as started
        // wins; if none start, no spark appears for this burst.
        foreach (var fx in SPARK_FX_CANDIDATES)
        {
            if (StartSparkAtCoord(fx, pos, scale, rx, ry, rz))
                break;
        }
    }

    private bool StartSparkAtCoord(string fxName, Vector3 pos, float scale, float rx, float ry, float rz)
    {
        try
        {
            // The asset is requested on every call and the start is attempted at once, without
            // waiting for the asset to load.
            Function.Call(Hash.REQUEST_NAMED_PTFX_ASSET, "core");
            Function.Call((Hash)NATIVE_SET_PTFX_NEXT, "core");

            return Function.Call<bool>(Hash.START_PARTICLE_FX_NON_LOOPED_AT_COORD,
                fxName,
                pos.X, pos.Y, pos.Z,
                rx, ry, rz,
                scale,
                false, false, false
            );
        }
        catch { }

        return false;
    }

    // ========= CLEANUP HELPERS =========

    private void ZeroBloodHard(Ped ped, float radius, bool cleanWorld, bool cleanPtfx, float ptfxRadius)
    {
        try
        {
            // Clears blood, visible damage and wetness on the ped itself.
            Function.Call(Hash.CLEAR_PED_BLOOD_DAMAGE, ped.Handle);
            Function.Call(Hash.RESET_PED_VISIBLE_DAMAGE, ped.Handle);
            Function.Call(Hash.CLEAR_PED_WETNESS, ped.Handle);
            // Zones 0 to 7 inclusive give eight passes; each call has its own try so a failing
            // zone does not stop the rest.
            for (int i = 0; i <= 7; i++)
            {
                try { Function.Call(Hash.CLEAR_PED_BLOOD_DAMAGE_BY_ZONE, ped.Handle, i); } catch { }
                try { Function.Call(Hash.CLEAR_PED_DAMAGE_DECAL_BY_ZONE, ped.Handle, i, "ALL"); } catch { }
            }

            // World decals on the ped and within radius of its position are removed.
            if (cleanWorld)
            {
                Vector3 p = ped.Position;
                try { Function.Call(Hash.REMOVE_DECALS_FROM_OBJECT, ped.Handle); } catch { }
                try { Function.Call(Hash.REMOVE_DECALS_IN_RANGE, p.X, p.Y, p.Z, radius); } catch { }
            }

            if (cleanPtfx)
            {
                Vector3 p = ped.Position;
                // Particles attached to the ped are removed on every call, whether or not a flash
                // is running.
                try { Function.Call(Hash.REMOVE_PARTICLE_FX_FROM_ENTITY, ped.Handle); } catch { }
                // While a hit's flash lasts, the effects in range stay, so its sparks are not removed.
                try { if (!SPARKS_ON_HIT || Game.GameTime >= _flashUntil) Function.Call(Hash.REMOVE_PARTICLE_FX_IN_RANGE, p.X, p.Y, p.Z, ptfxRadius); } catch { }
            }
        }
        catch { }
    }
}

/*
 * Checks the SteelMode script end to end by feeding host commands and matching the native calls it
 * prints. The constructor builds a Host, which resets the static game time to 0 and makes a new
 * player ped, so each test, run on its own class instance, starts from the same world. Run passes
 * commands one by one and returns every line printed since that reset, not only those of the
 * current call. At narrows those lines to one frame and native. A wait of N ms runs one tick per
 * 16 ms step, so "wait 128" ticks at 16, 32 and so on up to 128.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using GTA;
using ScriptHost;
using Xunit;

// Each test drives the built script through the stand-in host, in a new stand-in world, and reads
// the lines the host prints: game time, native name, arguments. The script's cooldowns count
// from game time 0, so the hits come after "wait 128" and show at frame 144.
public class SteelModeTests
{
    private readonly StringWriter _output = new StringWriter();
    private readonly Host _host;

    public SteelModeTests()
    {
        _host = new Host(_output, typeof(SteelMode_Auto_ZeroBlood_RicoSparks_Fixed).Assembly);
    }

    private string[] Run(params string[] commands)
    {
        foreach (string c in commands)
            _host.Run(c);
        // Splitting on Environment.NewLine matches the separator StringWriter.WriteLine writes,
        // and dropping empty entries keeps the trailing newline from adding a blank line.
        return _output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
    }

    private static string[] At(string[] lines, int time, string native)
    {
        // The space after the time keeps frame 14 from matching 144. The native text is only a
        // prefix, so its arguments may be left off.
        return lines.Where(l => l.StartsWith(time + " " + native)).ToArray();
    }

    // The spark's position, words 3 to 5 of its line, lies within 0.1 of (x, y, z) on each axis.
    private static void AssertNear(string[] words, float x, float y, float z)
    {
        float[] v = words.Skip(3).Take(3).Select(w => float.Parse(w, CultureInfo.InvariantCulture)).ToArray();
        // The bound is 0.1001 rather than 0.1 so that a coordinate 0.1 off still passes despite
        // float rounding.
        Assert.InRange(v[0], x - 0.1001f, x + 0.1001f);
        Assert.InRange(v[1], y - 0.1001f, y + 0.1001f);
        Assert.InRange(v[2], z - 0.1001f, z + 0.1001f);
    }

    // Makes a new working folder with a valid PCM WAV file (mono, 8 kHz, 8 bits, no samples) in
    // wavFolder under it. Mono's SoundPlayer reads the file on a thread of its own, by the
    // script's relative path, so the folder before stays current a moment longer.
    private static void EnterFolderWithWav(string wavFolder)
    {
        Thread.Sleep(500);
        Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        Directory.CreateDirectory(wavFolder);
        using (var w = new BinaryWriter(File.Create(Path.Combine(wavFolder, "clang.wav"))))
        {
            // BinaryWriter writes these ASCII chars one byte each and the integers little-endian,
            // as the RIFF format expects.
            w.Write("RIFF".ToCharArray());
            // 36 is the size after this field: 4 for WAVE, 24 for the fmt chunk with its header,
            // and 8 for the data header.
            w.Write(36);
            w.Write("WAVEfmt ".ToCharArray());
            w.Write(16);
            // Format 1 (PCM), then 1 channel. The byte rate 8000 is 8000 samples times 1 byte, and
            // the block align is 1 byte.
            w.Write((short)1);
            w.Write((short)1);
            w.Write(8000);
            w.Write(8000);
            w.Write((short)1);
            w.Write((short)8);
            w.Write("data".ToCharArray());
            // A data chunk of length 0, so the file holds no samples.
            w.Write(0);
        }
    }

    [Fact]
    public void LoadMakesThePlayerSteel()
    {
        // No wait follows load, so no tick has run: the lines at time 0 come from creating the
        // script. Setting fire before it shows that creating the script also puts out the flames.
        string[] lines = Run("fire", "load");

        Assert.True(Game.Player.Character.IsInvincible);
        Assert.Contains("0 IsInvincible True", lines);
        Assert.Contains("0 SET_PED_SUFFERS_CRITICAL_HITS 1 False", lines);
        Assert.Contains("0 SET_ENTITY_PROOFS 1 True True True False True True False True False", lines);
        Assert.Contains("0 DISABLE_PED_PAIN_AUDIO 1 True", lines);
        Assert.Contains("0 SET_PED_CAN_RAGDOLL 1 False", lines);
        Assert.Contains("0 STOP_ENTITY_FIRE 1", lines);
        Assert.False(Game.Player.Character.IsOnFire);
    }

    [Fact]
    public void EachTickKeepsThePlayerSteel()
    {
        Run("load", "wait 16");
        // The setter prints at 16 too. The check at 32 shows that the first tick after this write
        // sets invincibility again.
        Game.Player.Character.IsInvincible = false;
        string[] lines = Run("wait 32");

        Assert.True(Game.Player.Character.IsInvincible);
        Assert.Contains("32 IsInvincible True", lines);
        // The lines for 16 come from the earlier Run, since the output keeps everything printed.
        foreach (int t in new[] { 16, 32, 48 })
        {
            Assert.Contains(t + " SET_PED_SUFFERS_CRITICAL_HITS 1 False", lines);
            Assert.Contains(t + " SET_ENTITY_PROOFS 1 True True True False True True False True False", lines);
            Assert.Contains(t + " SET_PED_CAN_RAGDOLL 1 False", lines);
            Assert.Contains(t + " DISABLE_PED_PAIN_AUDIO 1 True", lines);
        }
    }

    [Fact]
    public void EachTickWipesBloodAroundThePlayer()
    {
        string[] lines = Run("load", "at 1 2 3", "wait 16", "at 4 5 6", "wait 16");

        foreach (int t in new[] { 16, 32 })
        {
            Assert.Contains(t + " CLEAR_PED_BLOOD_DAMAGE 1", lines);
            Assert.Contains(t + " RESET_PED_VISIBLE_DAMAGE 1", lines);
            Assert.Contains(t + " CLEAR_PED_WETNESS 1", lines);
            for (int zone = 0; zone <= 7; zone++)
            {
                Assert.Contains(t + " CLEAR_PED_BLOOD_DAMAGE_BY_ZONE 1 " + zone, lines);
                Assert.Contains(t + " CLEAR_PED_DAMAGE_DECAL_BY_ZONE 1 " + zone + " ALL", lines);
            }
            Assert.Contains(t + " REMOVE_DECALS_FROM_OBJECT 1", lines);
            Assert.Contains(t + " REMOVE_PARTICLE_FX_FROM_ENTITY 1", lines);
        }
        // The in-range removals follow the ped, using its position at each tick: 1 2 3, then 4 5
        // 6, each with a last argument of 6.
        Assert.Contains("16 REMOVE_DECALS_IN_RANGE 1 2 3 6", lines);
        Assert.Contains("16 REMOVE_PARTICLE_FX_IN_RANGE 1 2 3 6", lines);
        Assert.Contains("32 REMOVE_DECALS_IN_RANGE 4 5 6 6", lines);
        Assert.Contains("32 REMOVE_PARTICLE_FX_IN_RANGE 4 5 6 6", lines);
    }

    [Fact]
    public void HitPlaysClangAndRicochetWithCooldowns()
    {
        const string SOUND = "PLAY_SOUND_FRONTEND -1 COLLECTED HUD_AWARDS True";
        // The first hit shows at frame 144 and the second at 160. Then wait 80 ticks 176 to 240,
        // and the third hit is handled at 240.
        string[] lines = Run("load", "wait 128", "hit ped", "wait 16", "hit ped", "wait 80", "hit ped", "wait 16");

        // The clang and the ricochet print the same game sound, so the first hit gives two
        // identical lines.
        Assert.Equal(2, At(lines, 144, SOUND).Length);
        Assert.Empty(At(lines, 160, SOUND));
        // 96 ms after the first: the ricochet again, the clang not yet.
        Assert.Single(At(lines, 240, SOUND));
    }

    [Fact]
    public void HitPlaysWavFilesInsteadOfTheGameSound()
    {
        string before = Environment.CurrentDirectory;
        try
        {
            // Clang WAVs alone: the ricochet uses them too, and no game sound plays.
            EnterFolderWithWav(@"scripts\SteelMode\sounds");
            // Unloading drops this instance, so after the next load only the script created in the
            // second folder ticks.
            string[] lines = Run("load", "wait 128", "hit ped", "wait 16", "unload");
            Assert.Empty(At(lines, 144, "PLAY_SOUND_FRONTEND"));
            Assert.Single(At(lines, 144, "CLEAR_ENTITY_LAST_DAMAGE_ENTITY"));

            // Ricochet WAVs alone: the clang falls back to the game sound.
            EnterFolderWithWav(@"scripts\SteelMode\sounds\ricochet");
            lines = Run("load", "wait 128", "hit ped", "wait 16");
            // The second load happens at 144, so wait 128 ends at 272 and the hit shows at 288.
            Assert.Single(At(lines, 288, "PLAY_SOUND_FRONTEND"));
        }
        finally
        {
            Thread.Sleep(500);
            // The current directory is process-wide, so it is restored for the tests that follow.
            Environment.CurrentDirectory = before;
        }
    }

    [Fact]
    public void HitThrowsSparksAtTheImpactPoint()
    {
        // The vehicle hit carries no impact point, so it leaves no damaged bone. The weapon hit
        // comes while the ped is at 1 2 3, so its bone is stored as the offset 4 4 4.
        string[] lines = Run("load", "at 1 2 3", "wait 128", "hit vehicle", "wait 32", "hit weapon 5 6 7", "wait 16");

        foreach (int t in new[] { 144, 176 })
        {
            string[] sparks = At(lines, t, "START_PARTICLE_FX_NON_LOOPED_AT_COORD spark_large ");
            Assert.Equal(4, sparks.Length);
            foreach (string spark in sparks)
            {
                string[] words = spark.Split(' ');
                Assert.Equal("2.8", words[9]);
                Assert.Equal(t + " 0x6C38AF3693A69A91 core", lines[Array.IndexOf(lines, spark) - 1]);
                // With no bone, the sparks sit 0.9 above the ped's position. At 176 the bone
                // coordinates are 1 2 3 plus 4 4 4, which is the impact point 5 6 7.
                if (t == 144)
                    AssertNear(words, 1f, 2f, 3.9f);
                else
                    AssertNear(words, 5f, 6f, 7f);
            }
        }
    }

    [Fact]
    public void HitFlashesLightAndKeepsSparksFor90Ms()
    {
        string[] lines = Run("load", "wait 128", "hit weapon 5 6 7", "wait 160");

        int[] times = lines.Where(l => l.Contains(" DRAW_LIGHT_WITH_RANGE ")).Select(l => int.Parse(l.Split(' ')[0])).ToArray();
        // The light lasts six frames, 144 to 224, centred on the impact point 5 6 7.
        Assert.Equal(new[] { 144, 160, 176, 192, 208, 224 }, times);
        Assert.Contains("144 DRAW_LIGHT_WITH_RANGE 5 6 7 255 245 220 7.5 18", lines);
        // Particle effects in range are removed before the sparks, then not until the flash ends.
        times = lines.Where(l => l.Contains(" REMOVE_PARTICLE_FX_IN_RANGE ")).Select(l => int.Parse(l.Split(' ')[0])).ToArray();
        // Earlier ticks remove effects in range every frame, hence the filter from 144. Removal
        // resumes at 240, the first frame at least 90 ms after 144, because 224 is only 80 ms
        // after.
        Assert.Equal(new[] { 144, 240, 256, 272, 288 }, times.Where(t => t >= 144));
    }

    [Fact]
    public void HitIsReportedOnce()
    {
        // All four damage kinds land in the same frame. Wait 400 then ticks 25 frames, up to 528,
        // to show that no later frame reports them again.
        string[] lines = Run("load", "wait 128", "hit ped", "hit object", "hit vehicle", "hit weapon 5 6 7", "wait 400");

        // Two sounds at 144 match one hit's clang and ricochet, as in the cooldown test.
        Assert.Equal(new[] { 144, 144 }, lines.Where(l => l.Contains(" PLAY_SOUND_FRONTEND ")).Select(l => int.Parse(l.Split(' ')[0])));
        Assert.All(lines.Where(l => l.Contains(" START_PARTICLE_FX_NON_LOOPED_AT_COORD ")), l => Assert.StartsWith("144 ", l));
        Assert.Single(lines, l => l.Contains(" GET_PED_LAST_DAMAGE_BONE "));
    }

    [Fact]
    public void UnloadGivesThePlayerBack()
    {
        // Unload does not advance time, so the tick's settings and the restored ones both carry
        // time 16. The False and True values tell them apart.
        string[] lines = Run("load", "wait 16", "unload");

        Assert.False(Game.Player.Character.IsInvincible);
        Assert.Contains("16 IsInvincible False", lines);
        Assert.Contains("16 SET_PED_SUFFERS_CRITICAL_HITS 1 True", lines);
        Assert.Contains("16 SET_ENTITY_PROOFS 1 False False False False False False False False False", lines);
        Assert.Contains("16 DISABLE_PED_PAIN_AUDIO 1 False", lines);
        Assert.Contains("16 SET_PED_CAN_RAGDOLL 1 True", lines);
    }
}

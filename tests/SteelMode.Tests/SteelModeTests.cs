using System;
using System.IO;
using GTA;
using ScriptHost;
using Xunit;

// Each test drives the built script through the stand-in host, in a new stand-in world, and reads
// the lines the host prints: game time, native name, arguments.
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
        return _output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public void LoadMakesThePlayerSteel()
    {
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
}

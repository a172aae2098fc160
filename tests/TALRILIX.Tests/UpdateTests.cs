/*
 * Tests Updates.Replace, which checks a new launcher file against a plan, swaps it into place and
 * hands a start request to a callback. The tests cover a swap that starts the new launcher with
 * resume arguments and a start failure that restores the old file while keeping the new one. They
 * also cover a hash mismatch that is refused before anything changes.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using TALRILIX.ClientCore;

namespace TALRILIX.Tests;

public class UpdateTests
{
    readonly string folder = Support.Temp();

    UpdatePlan Plan()
    {
        var target = Support.Write(Path.Combine(folder, "Launcher.exe"), "old launcher");
        var source = Support.Write(Path.Combine(folder, "new.exe"), "new launcher");
        // Hash is the lower-case hex SHA-256 of the source file and Bytes is its length, so the
        // plan matches the file as written. Play asks for a resume after the swap.
        return new UpdatePlan { Nonce = Guid.NewGuid().ToString("D"), Target = target, Source = source, Hash = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(source))), Bytes = new FileInfo(source).Length, Play = true };
    }

    [Fact]
    public async Task Replace_swaps_the_launcher_and_starts_it_to_resume_play()
    {
        var plan = Plan();
        ProcessStartInfo? started = null;

        await Updates.Replace(plan, start => { started = start; return Task.CompletedTask; });

        Assert.Equal("new launcher", File.ReadAllText(plan.Target));
        Assert.Equal(plan.Target, started!.FileName);
        // With Play set, the launcher is started with --resume-play and the plan's nonce.
        Assert.Equal(["--resume-play", plan.Nonce], started.ArgumentList);
    }

    [Fact]
    public async Task Replace_rolls_back_when_the_new_launcher_fails_to_start()
    {
        var plan = Plan();

        // A throwing start callback makes Replace undo the swap.
        await Assert.ThrowsAsync<ClientFailure>(() => Updates.Replace(plan, _ => throw new ClientFailure("updateFailed")));

        Assert.Equal("old launcher", File.ReadAllText(plan.Target));
        // The rejected file is kept beside the target as "<target>.<nonce>.failed".
        Assert.Equal("new launcher", File.ReadAllText(plan.Target + "." + plan.Nonce + ".failed"));
    }

    [Fact]
    public async Task Replace_refuses_a_source_that_does_not_match_the_plan()
    {
        var plan = Plan();
        // A hash the source does not produce makes Replace refuse with updateInvalid, and the
        // target is left as it was.
        plan.Hash = new string('0', 64);

        Assert.Equal("updateInvalid", (await Assert.ThrowsAsync<ClientFailure>(() => Updates.Replace(plan, _ => Task.CompletedTask))).Code);
        Assert.Equal("old launcher", File.ReadAllText(plan.Target));
    }
}

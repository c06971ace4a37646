/*
 * Tests removing a user profile folder against a plan captured earlier. Capture records the
 * profile's files. Remove deletes those that still match, returns lines for what it kept, and
 * removes the folder once it is empty. Plans with paths outside the profile are refused, and an
 * exclusive usage hold admits one holder at a time. Each test gets its own temporary profile
 * folder.
 */
using System.Text.Json;
using Sysatia.Installation;

namespace Sysatia.Tests.Installation;

public sealed class ProfileRemovalTests : IDisposable
{
    private readonly string profile = Directory.CreateTempSubdirectory("sysatia-profile-").FullName;

    public void Dispose()
    {
        // Guarded because a complete removal deletes the profile folder itself.
        if (Directory.Exists(profile)) Directory.Delete(profile, true);
    }

    [Fact]
    public async Task PlannedSettingsAreRemovedAndTheFolderGoesWithThem()
    {
        Directory.CreateDirectory(Path.Combine(profile, "novelties"));
        await File.WriteAllTextAsync(Path.Combine(profile, "settings.json"), "{\"Port\":48732}");
        await File.WriteAllTextAsync(Path.Combine(profile, "novelties", "a.json"), "[]");
        // The plan travels inside the removal journal, so it is read back from its JSON.
        var plan = JsonSerializer.Deserialize<ProfileRemovalPlan>(JsonSerializer.Serialize(ProfileRemovalPlan.Capture(profile)))!;

        Assert.Empty(await plan.Remove(profile));
        Assert.False(Directory.Exists(profile));
    }

    [Fact]
    public async Task ChangedAndNewSettingsAreKeptAndReported()
    {
        await File.WriteAllTextAsync(Path.Combine(profile, "settings.json"), "{}");
        await File.WriteAllTextAsync(Path.Combine(profile, "favorites.json"), "[]");
        var plan = ProfileRemovalPlan.Capture(profile);
        await File.WriteAllTextAsync(Path.Combine(profile, "settings.json"), "{\"Port\":1}");
        // After capture, settings.json changes and recent.json appears. The plan knows neither
        // version, so both stay while the unchanged favorites.json goes.
        await File.WriteAllTextAsync(Path.Combine(profile, "recent.json"), "[]");

        var kept = await plan.Remove(profile);
        // Exactly one kept line begins with the name of the changed settings file.
        Assert.Single(kept, line => line.StartsWith("settings.json", StringComparison.Ordinal));
        Assert.False(File.Exists(Path.Combine(profile, "favorites.json")));
        Assert.True(File.Exists(Path.Combine(profile, "recent.json")));
    }

    [Fact]
    public void ATamperedPlanIsRefused()
    {
        // A planned path that climbs out of the profile is refused by Validate.
        var plan = new ProfileRemovalPlan([new("../Documents/thesis.odt", 1, new string('0', 64))], []);
        Assert.Throws<IOException>(plan.Validate);
    }

    [Fact]
    public void TheProfileIsHeldByOneOperationAtATime()
    {
        // A second exclusive hold on the same profile throws while the first is open; once the
        // first is released, a new hold succeeds.
        using (ProfileUsage.Exclusive(profile))
            Assert.Throws<IOException>(() => ProfileUsage.Exclusive(profile).Dispose());
        ProfileUsage.Exclusive(profile).Dispose();
    }
}

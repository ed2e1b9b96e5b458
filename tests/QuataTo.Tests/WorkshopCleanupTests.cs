/*
 * Tests WorkshopCleanupService against Steam data and a WebStandInHost that share one data folder,
 * so an unsubscribe sent to the site changes the subscribed.txt that the Steam side reads. Each
 * test builds a plan with BuildPlanAsync, runs it with or without a family PIN, and reads the
 * outcome from the OnCompleted event. Calling BuildPlanAsync again afterwards shows whether the
 * subscriptions really changed.
 */
using QuataTo.Services;
using QuataTo.Services.Steam;
using Xunit;

namespace QuataTo.Tests;

[Collection("env")]
public class WorkshopCleanupTests
{
    // Стенд Steam и веб-стенд на одной папке: отписка в вебе убирает id из subscribed.txt, который читает Steam.
    static (SteamStandInData steam, WebStandInHost web) Stands(string? pin)
    {
        var steam = new SteamStandInData();
        // The line starting with # is expected to be ignored, since the plan finds only 101 and
        // 102.
        steam.Write("workshop/subscribed.txt", "# подписки\n101\n102\n");
        if (pin != null) steam.Write("parental-pin.txt", pin);
        var web = new WebStandInHost(steam.Env, new()
        {
            ["workshop.json"] = new[] { new { id = "101", title = "Первый мод" }, new { id = "102", title = "Второй мод" } },
        }, steam.Data);
        return (steam, web);
    }

    [Fact]
    public async Task Run_UnsubscribesThroughTheSite_AfterPinUnlock_AndDeletesTheFolders()
    {
        var (steam, web) = Stands(pin: "1234");
        using var _s = steam;
        using var _w = web;
        var svc = new WorkshopCleanupService(await steam.LoggedInAsync(), new SteamWebApiService());
        var plan = await svc.BuildPlanAsync();
        Assert.Equal(new ulong[] { 101, 102 }, plan.SubscribedIds.Order());
        Assert.Equal("Первый мод", plan.Titles[101]);

        // Папку мастерской Steam на Linux не найти (реестр): подставляем свою в тот же план.
        var workshop = steam.Dir("workshop-content");
        foreach (var id in new[] { "101", "103" }) File.WriteAllText(Path.Combine(steam.Dir($"workshop-content/{id}"), id + ".pak"), "pak");
        // LocalIds 101 and 103 replace the scanned list. 103 exists on disk but is not subscribed,
        // so it should be deleted without an unsubscribe.
        plan = new CleanupPlan { Ids = plan.Ids, SubscribedIds = plan.SubscribedIds, LocalIds = new() { 101, 103 }, Titles = plan.Titles, WorkshopDir = workshop, Authenticated = plan.Authenticated };

        var progress = new List<CleanupProgress>();
        CleanupResult? done = null;
        // Progress is collected under a lock because the handler may be called from other threads.
        svc.OnProgress += p => { lock (progress) progress.Add(p); };
        svc.OnCompleted += r => done = r;
        // The PIN is passed with spaces around it and still unlocks.
        await svc.RunAsync(plan, familyPin: " 1234 ", deleteFiles: true);

        Assert.NotNull(done);
        Assert.Null(done!.FatalError);
        // That makes two unsubscribes (101 and 102) and two folder deletions (101 and 103).
        Assert.Equal((2, 0, 2, 0), (done.Unsubscribed, done.UnsubscribeFailed, done.Deleted, done.DeleteFailed));
        Assert.Empty(Directory.GetDirectories(workshop));
        Assert.Contains(progress, p => p.Stage == "unsubscribe" && p.CurrentTitle == "Второй мод");
        Assert.Contains(progress, p => p.Stage == "delete" && p.CurrentId == 103);
        Assert.Empty((await svc.BuildPlanAsync()).SubscribedIds); // Steam больше не видит подписок
    }

    [Fact]
    public async Task Run_StopsWhenFamilyViewRefusesThePin_OrNoPinIsGiven()
    {
        var (steam, web) = Stands(pin: "1234");
        using var _s = steam;
        using var _w = web;
        var svc = new WorkshopCleanupService(await steam.LoggedInAsync(), new SteamWebApiService());
        var plan = await svc.BuildPlanAsync();

        CleanupResult? done = null;
        svc.OnCompleted += r => done = r;
        // A wrong PIN stops the run with a fatal error. The same plan is then reused for a run
        // with no PIN at all.
        await svc.RunAsync(plan, familyPin: "0000");
        Assert.Equal("Семейный доступ: неверный пин-код", done!.FatalError);

        await svc.RunAsync(plan);
        Assert.StartsWith("У аккаунта включён семейный доступ Steam", done!.FatalError);
        // Neither refused run unsubscribes anything, and Steam still sees both subscriptions.
        Assert.Equal(0, done.Unsubscribed);
        Assert.Equal(2, (await svc.BuildPlanAsync()).SubscribedIds.Count);
    }
}

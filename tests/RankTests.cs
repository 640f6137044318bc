/*
 * Tests the mod remembering a local player's best rank, restoring it when the game wipes it, and
 * keeping backups of the save. The static constructor seeds a best rank for the signed-in account
 * before anything is judged. Ranked then starts a scene at a higher prestige, so each test's rank
 * becomes the new best. Wipe lowers the rank in place, and Run gives the mod time to judge it.
 */
using System.IO;
using System.Linq;
using Il2CppSteamworks;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.player;
using Xunit;
using static World;

public class RankTests
{
    /// <summary>
    /// The signed-in account, from which the rank file's name is built.
    /// </summary>
    const ulong Account = 76561198000000042;
    static readonly string Folder = Path.Combine(Dir, "UserData", "MegaBugFixes");
    // Each scene's best rank is above every earlier one, so the tests need no order.
    static int _prestige = 1000;

    static RankTests()
    {
        // A best rank from an earlier run, read back before the first judgement.
        SteamUser.SignedInId = Account;
        Directory.CreateDirectory(Folder);
        // The log asserted below reads these values back as prestige 1000, level 20 and 10 xp.
        File.WriteAllText(Path.Combine(Folder, "rank_" + Account + ".txt"), "1000;20;10;2026-01-01T00:00:00");
    }

    // A scene whose local player has reached the given level at a new prestige, seen by the fix.
    static FFCharacter Ranked(int level, out FFPlayer p)
    {
        Scene();
        p = Player();
        var ch = Add<FFCharacter>("Character", parent: p);
        ch._PrestigeLevel_k__BackingField = ++_prestige;
        ch.RankStat.SetLevelTo(level);
        ch.RankStat._Xp_k__BackingField = 300;
        // Marks the game's rank as loaded; nothing is judged before this is set.
        p._rankDataLoaded = true;
        // 2.1 s gives the mod time to see the new rank and record it as the best.
        Run(2.1f);
        return ch;
    }

    static void Wipe(FFCharacter ch, int prestige, int level)
    {
        ch._PrestigeLevel_k__BackingField = prestige;
        ch.RankStat.SetLevelTo(level);
        ch.RankStat._Xp_k__BackingField = 0;
    }

    [Fact]
    public void AWipedRankIsRestoredAndSaved()
    {
        FFPlayer p;
        var ch = Ranked(12, out p);
        Assert.Equal(1, Logged("[RankWipes] remembered best rank: prestige 1000, level 20 (10 xp)"));
        // The save is copied and the newest ten copies are kept.
        var backups = Directory.GetFiles(Path.Combine(Folder, "Backups"), "PersistentData_*.fs");
        Assert.Equal(10, backups.Length);
        Assert.DoesNotContain(backups, b => b.EndsWith("2020-01-00_00-00-00.fs"));
        // The timestamp in each file name sorts in time order, so Max picks the copy just made,
        // which holds the save text.
        Assert.Equal("save", File.ReadAllText(backups.Max()));
        Assert.StartsWith(_prestige + ";12;300;", File.ReadAllText(Path.Combine(Folder, "rank_" + Account + ".txt")));

        Wipe(ch, _prestige, 1);
        Run(2.1f);
        Assert.Equal((_prestige, 12, 300f), (ch.PrestigeLevel, ch.RankStat.level, ch.RankStat.Xp));
        // Restoring level 12 also sets the xp needed for that level, 1200.
        Assert.Equal(1200f, ch.RankStat._XpNeeded_k__BackingField);
        // The restored best is also saved and cached, and the two match.
        Assert.Equal((_prestige, 12, 300f), p.SavedRank);
        Assert.Equal(p.SavedRank, p.CachedRank);
        Assert.Single(Loader.Notices, n => n == "MegaBugFixes: your rank was wiped by the game bug - restored to level 12");
    }

    [Fact]
    public void OnlyDropsThatLookLikeAWipeAreRestored()
    {
        FFPlayer p;
        var ch = Ranked(10, out p);
        // A one-level drop from the best of 10 is kept, and nothing is saved.
        Wipe(ch, _prestige, 9);
        Run(2.1f);
        Assert.Equal(9, ch.RankStat.level);
        Assert.Null(p.SavedRank);

        // A two-level drop from that same best is taken as a wipe and restored to 10.
        Wipe(ch, _prestige, 8);
        Run(2.1f);
        Assert.Equal(10, ch.RankStat.level);

        // A prestige one below the best is restored as well.
        Wipe(ch, _prestige - 1, 10);
        Run(2.1f);
        Assert.Equal(_prestige, ch.PrestigeLevel);

        // Not judged before the game has loaded the rank.
        p._rankDataLoaded = false;
        Wipe(ch, _prestige, 1);
        Run(2.1f);
        Assert.Equal(1, ch.RankStat.level);
    }

    [Fact]
    public void TheGamesSaveOfAWipedRankSavesTheBestUnlessSwitchedOff()
    {
        FFPlayer p;
        var ch = Ranked(10, out p);
        Switch("FixRankWipes").Value = false;
        try
        {
            Wipe(ch, _prestige, 1);
            // With the switch off, the game's own save writes the wiped rank: level 1 and 0 xp.
            p.SaveRankData();
            Assert.Equal((_prestige, 1, 0f), p.SavedRank);
        }
        finally { Switch("FixRankWipes").Value = true; }
        // With the switch on, the same save writes the best rank instead.
        p.SaveRankData();
        Assert.Equal((_prestige, 10, 300f), p.SavedRank);
    }
}

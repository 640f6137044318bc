/*
 * Keeps the local player's rank from sliding back. Every 2 s, once the game reports the rank data
 * loaded, Tick reads prestige, level and XP and records any new best, both in memory and in a
 * per-Steam-account text file. When a drop looks like a wipe, Restore writes the best back onto
 * the character and saves it. A prefix on FFPlayer.SaveRankData runs the same test before the
 * game's own save writes. Init also copies the persistent save into a dated backup folder, keeping
 * the newest ten.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.player;
using Il2CppSteamworks;

namespace MegaBugFixes
{
    // Your rank can drop back down, even to a level-1 Recruit, while you wait in the lobby.
    //
    // The highest rank seen is remembered per Steam account in a file next to the mod. When the rank
    // shown drops in a way that looks like a wipe, it is put back on the character and saved over the
    // wiped copy, and the game's own rank save is guarded the same way. The persistent save is backed up at start.

    public class RankFix : Fix
    {
        public override string Name => "RankWipes";
        public override bool Enabled => Core.PRank.Value;
        public override float Interval { get { return 2f; } }

        struct Rank
        {
            public int P, L;
            public float Xp;
            public override string ToString()
            {
                return "prestige " + P + ", level " + L + " (" + Xp.ToString("0") + " xp)";
            }
        }

        /// <summary>
        /// This is null until a rank has been read or loaded from the file, and after that only
        /// Tick raises it.
        /// </summary>
        static Rank? _best;          // highest rank seen this session
        /// <summary>
        /// Set once by the first LoadBest, so the account file is chosen once per session and a
        /// failed read is not retried.
        /// </summary>
        static string _file;         // where the best rank is remembered between sessions
        /// <summary>
        /// Set while Restore runs, so the SaveRankData call inside it does not re-enter the check
        /// through SavePrefix.
        /// </summary>
        static bool _restoring;

        static string Dir { get { return Path.Combine(MelonEnvironment.UserDataDirectory, "MegaBugFixes"); } }
        public override void Init(Harmony h)
        {
            BackupPersistentSave();

            // The game's own rank save - checked before it can write a wiped rank
            var m = typeof(FFPlayer).GetMethod("SaveRankData",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (m != null)
            {
                h.Patch(m, prefix: new HarmonyMethod(typeof(RankFix).GetMethod("SavePrefix", BindingFlags.NonPublic | BindingFlags.Static)));
                Core.Log("[RankWipes] guarding FFPlayer.SaveRankData");
            }
        }

        // A copy of YOUR OWN save from before any of this ran.
        // Dated, and the last 10 are kept, so a backup is not simply overwritten by the next run.
        static void BackupPersistentSave()
        {
            try
            {
                string src = null;
                try { src = Path.Combine(Application.persistentDataPath, "fairy engine PersistentData.fs"); } catch { }
                // Falls back to a fixed folder under the user profile when the engine path is
                // unreadable or has no save yet.
                if (src == null || !File.Exists(src))
                {
                    src = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        "AppData", "LocalLow", "made in fairyland", "Forsaken Frontiers", "fairy engine PersistentData.fs");
                }
                if (!File.Exists(src)) { Core.Log("[RankWipes] no persistent save found to back up yet"); return; }

                string backups = Path.Combine(Dir, "Backups");
                Directory.CreateDirectory(backups);
                // The timestamp makes names sort in time order. Two runs in the same second
                // overwrite the same copy.
                string dest = Path.Combine(backups, "PersistentData_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".fs");
                File.Copy(src, dest, true);

                // Sorting descending by name puts the newest first, so Skip(10) keeps the ten
                // newest and deletes the rest.
                foreach (var old in new DirectoryInfo(backups).GetFiles("PersistentData_*.fs")
                                                              .OrderByDescending(f => f.Name).Skip(10))
                {
                    old.Delete();
                }
                Core.Log("[RankWipes] backed up your persistent save to " + dest);
            }
            catch (Exception e) { Core.Log("[RankWipes] backup failed: " + e.Message); }
        }

        // The highest rank this machine has ever seen you reach is written next to the mod
        static string FileFor()
        {
            string who = "default";
            // If the Steam call throws, the rank is kept under 'default' for the rest of the
            // session, because _file is then fixed.
            try { var id = SteamUser.GetSteamID(); who = id.m_SteamID.ToString(); } catch { }
            return Path.Combine(Dir, "rank_" + who + ".txt");
        }

        static void LoadBest()
        {
            if (_file != null) { return; }
            _file = FileFor();
            try
            {
                if (!File.Exists(_file)) { return; }
                // Reads 'prestige;level;xp' and ignores the timestamp that SaveBest appends; for
                // example, '2;14;350.5;...' is prestige 2, level 14, 350.5 XP. A bad file is
                // logged and leaves _best null.
                var p = File.ReadAllText(_file).Trim().Split(';');
                _best = new Rank { P = int.Parse(p[0]), L = int.Parse(p[1]),
                                   Xp = float.Parse(p[2], CultureInfo.InvariantCulture) };
                Core.Log("[RankWipes] remembered best rank: " + _best);
            }
            catch (Exception e) { Core.Log("[RankWipes] could not read " + _file + ": " + e.Message); }
        }

        static void SaveBest(Rank r)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // XP is written in the invariant culture, so it parses back with a dot whatever
                // the system locale.
                File.WriteAllText(_file, r.P + ";" + r.L + ";" + r.Xp.ToString(CultureInfo.InvariantCulture)
                    + ";" + DateTime.Now.ToString("s"));
            }
            catch { }
        }

        static int Cmp(Rank a, Rank b)
        {
            if (a.P != b.P) { return a.P.CompareTo(b.P); }
            if (a.L != b.L) { return a.L.CompareTo(b.L); }
            return a.Xp.CompareTo(b.Xp);
        }

        // A wipe and a slightly smaller reload look the same, so be strict:
        //  - a lower prestige is always a wipe
        //  - within the same prestige, a drop to level 1 or by two or more levels is a wipe
        static bool LooksWiped(Rank now, Rank best)
        {
            bool lower = Cmp(now, best) < 0;
            bool lostPrestige = now.P < best.P;
            bool bigDrop = best.L - now.L >= 2;
            bool recruit = now.P == best.P && now.L <= 1;
            // A drop must be strictly lower overall and also match one of the rules. With a best
            // of prestige 1, level 10, a drop to level 9 is kept and a drop to level 8 is
            // restored. At level 1 any XP loss counts, since the recruit rule ignores XP.
            return lower && (lostPrestige || recruit || bigDrop);
        }

        static FFCharacter Character(FFPlayer p)
        {
            var c = p.GetComponent<FFCharacter>();
            // Looks on the player itself, then on its children including inactive ones, then on
            // its parents, and gives null if none has the component.
            if (c == null) { c = p.GetComponentInChildren<FFCharacter>(true); }
            if (c == null) { c = p.GetComponentInParent<FFCharacter>(); }
            return c;
        }
        static bool Read(FFPlayer p, out Rank r)
        {
            r = new Rank();
            var ch = Character(p); if (ch == null) { return false; }
            var st = ch.RankStat;  if (st == null) { return false; }
            r.P = ch.PrestigeLevel; r.L = st.level; r.Xp = st.Xp;
            return true;
        }

        static void Write(FFPlayer p, Rank r)
        {
            // Writes the backing fields directly, then recomputes XpNeeded, raises the XP-changed
            // event and re-caches the rank, each of these last three in its own try. It relies on
            // Read having already found the character.
            var ch = Character(p);
            var st = ch.RankStat;
            ch._PrestigeLevel_k__BackingField = r.P;
            st.SetLevelTo(r.L);
            st._Xp_k__BackingField = r.Xp;
            try { st._XpNeeded_k__BackingField = st.CalculateXpNeeded(); } catch { }
            try { st.InvokeEvtOnXpChanged(); } catch { }
            try { p.CacheRank(); } catch { }
        }

        // A prefix, so a wiped rank is restored before the game saves it.
        static void SavePrefix(FFPlayer __instance)
        {
            try
            {
                // The prefix returns nothing, so the game's save always runs afterwards, now with
                // the restored rank. Only the owning player's save is checked.
                if (_restoring || !Core.PRank.Value || __instance == null || !__instance.IsOwner) { return; }
                LoadBest();
                if (_best == null) { return; }
                Rank now;
                if (!Read(__instance, out now)) { return; }
                if (LooksWiped(now, _best.Value)) { Restore(__instance, now, "blocked a save of"); }
            }
            catch { }
        }

        // _rankDataLoaded is FALSE until the rank data has been read; a rank is not judged before then.
        static bool Loaded(FFPlayer p)
        {
            // An unreadable flag counts as loaded, so the check cannot hold the fix off forever.
            try { return p._rankDataLoaded; } catch { return true; }
        }

        public override void Tick()
        {
            var me = Core.LocalPlayer;
            if (me == null || !Loaded(me)) { return; }        // do NOT decide on a rank that has not loaded yet

            LoadBest();
            Rank now;
            if (!Read(me, out now)) { return; }

            // A higher rank, even from XP alone, becomes the new best and is saved each time, but
            // only a prestige or level change is logged.
            if (_best == null || Cmp(now, _best.Value) > 0)
            {
                if (_best == null || now.P != _best.Value.P || now.L != _best.Value.L)
                {
                    Core.Log("[RankWipes] rank is now " + now);
                }
                _best = now;
                SaveBest(now);
                return;
            }

            // A lower rank that does not look like a wipe is left as it is, and the best stays
            // unchanged.
            if (LooksWiped(now, _best.Value)) { Restore(me, now, "noticed"); }
        }

        static void Restore(FFPlayer me, Rank now, string how)
        {
            if (_restoring) { return; }
            _restoring = true;
            try
            {
                Rank r = _best.Value;
                Write(me, r);
                Core.Log("[RankWipes] " + how + " a rank wipe (" + now + ") - restored " + r);
                Core.Notice("MegaBugFixes: your rank was wiped by the game bug - restored to level " + r.L, 6f);

                // Save it straight away.
                try { me.SaveRankData(); } catch (Exception e) { Core.Log("[RankWipes] save after restore failed: " + e.GetBaseException().Message); }
            }
            catch (Exception e) { Core.Log("[RankWipes] restore failed: " + e.GetBaseException().Message); }
            finally { _restoring = false; }
        }
    }
}

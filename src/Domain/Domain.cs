/*
 * Holds the arena scoring rules and the per-world state that records them. ScorePolicy turns a
 * kill's tier, global wave number, mob level, boss flag and difficulty into fixed-point score
 * units, at one point per million units. WorldState keeps runs with per-player counters, along
 * with participants, waves, mob and death records, credited currency ranges and best records. Kill
 * and Acquire add score and gold to the run that a wave or range names. Reset saves bests, starts
 * a new run and prunes records older than the previous run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using AlroTec.Persistence;

namespace AlroTec.Domain
{
    public enum ArenaDifficulty { Easy, Normal, Hard, UltraHard }

    public static class ScorePolicy
    {
        /// <summary>
        /// Score is kept in integer units. The Score properties divide by this and truncate, so
        /// 1,999,999 units show as 1 point.
        /// </summary>
        public const long UnitsPerPoint = 1_000_000;
        public static readonly string[] StageKeys = {
            "meadowstage","blackforeststage","swampstage","mountstage",
            "plainsstage","mistlandsstage","ashlandsstage","deepnorthstage" };
        /// <summary>
        /// Stages per tier in tier order; GlobalWave sums these to number waves across all tiers.
        /// </summary>
        public static readonly int[] StageCounts = {4,8,8,6,6,6,8,7};
        /// <summary>
        /// Worked values at Normal (multiplier 100): a level 1 mob at tier 1, wave 1 gives
        /// 10*100*10*100*100 = 10,000,000, and dividing by 10 gives 1,000,000 units, or one point.
        /// Level 2 uses 125 and gives 1,250,000. A boss, whose level is not checked, gives
        /// 100,000,000 units. Easy scales by 0.75, Hard by 1.25 and UltraHard by 1.5. The product
        /// is checked, so overflow throws instead of wrapping.
        /// </summary>
        public static long KillUnits(int tier,int wave,int level,bool boss,ArenaDifficulty difficulty)
        {
            if(tier<1||tier>100||wave<1||wave>100_000)throw new ArgumentOutOfRangeException(nameof(wave));
            if(!boss&&(level<1||level>3))throw new ArgumentOutOfRangeException(nameof(level),"Unsupported mob level");
            int multiplier=difficulty switch{
                ArenaDifficulty.Easy=>75,ArenaDifficulty.Normal=>100,ArenaDifficulty.Hard=>125,ArenaDifficulty.UltraHard=>150,
                _=>throw new ArgumentOutOfRangeException(nameof(difficulty))};
            long numerator=checked((boss?100L:10L)*(boss?100:100+(level-1)*25)*(9+tier)*(99+wave)*multiplier);
            if(numerator%10!=0)throw new InvalidOperationException("Inexact scoring rule");
            return numerator/10;
        }
        public static int GlobalWave(int tier,int stage)
        {
            if(tier<1||tier>StageCounts.Length||stage<1||stage>StageCounts[tier-1])throw new ArgumentOutOfRangeException(nameof(stage));
            // Example: tier 3, stage 2 gives 2 + 4 + 8 = 14.
            int wave=stage;for(int i=0;i<tier-1;i++)wave+=StageCounts[i];return wave;
        }
    }

    public sealed class Counters{public long ScoreUnits;public long Kills,Gold;public long Score=>ScoreUnits/ScorePolicy.UnitsPerPoint;}
    public sealed class Participant { public string Id="", Nickname=""; }
    public sealed class BestRecord
    {
        public string ParticipantId="",Nickname="",World="",Run="";
        public long ScoreUnits;public ArenaDifficulty Difficulty;
        public int RuleVersion=1;public long Score=>ScoreUnits/ScorePolicy.UnitsPerPoint;
    }
    public sealed class Wave { public long Sequence;public string Id="",Run="",Arena="";public int Tier,Stage,GlobalNumber;public float X,Z; }
    public sealed class Run
    {
        public string Id=Guid.NewGuid().ToString("N");public long StartedUtcTicks=DateTime.UtcNow.Ticks;
        public ArenaDifficulty Difficulty;public int RuleVersion=1;
        public Dictionary<string,Counters> Players=[];
    }
    public sealed class LotRange {
        public string Lot="",Run="",World="";public long Start,Count;public bool Fresh;
        /// <summary>
        /// The slice must lie inside this range. Slice(3,4) of Start 100, Count 10 yields Start
        /// 103, Count 4, with the same lot, run, world and Fresh flag.
        /// </summary>
        public LotRange Slice(long offset,long count){
            if(offset<0||count<0||offset>Count||count>Count-offset)throw new ArgumentOutOfRangeException(nameof(count));
            return new LotRange{Lot=Lot,Start=checked(Start+offset),Count=count,Fresh=Fresh,Run=Run,World=World};
        }
    }
    public sealed class ArenaEvent{public string Name="",Wave="";public float X,Z;}
    public sealed class MobRecord{public string Wave="";public long Owner;public int Level;public bool Boss,Tamed;
        public long LastAttacker,HitTicks;}
    public sealed class WorldState
    {
        /// <summary>
        /// Json.NET calls this ShouldSerialize method, so the computed Active property is never
        /// written out.
        /// </summary>
        public bool ShouldSerializeActive()=>false;
        /// <summary>
        /// Dictionary indexer, so it throws when CurrentRun names no stored run, as it does before
        /// the first Start.
        /// </summary>
        public Run Active=>Runs[CurrentRun];
        public int SchemaVersion=1;public long Revision;public string World="",CurrentRun="";
        public Dictionary<string,Run> Runs=[];public Dictionary<string,Participant> Participants=[];
        public Dictionary<string,Wave> Waves=[];public List<ArenaEvent> Events=[];
        public Dictionary<string,MobRecord> Mobs=[];
        [JsonConverter(typeof(DeathsConverter))]
        public Dictionary<string,string> Deaths=[];
        public HashSet<string> Resets=[];
        public Dictionary<string,List<LotRange>> Credited=[];
        public Dictionary<string,BestRecord> Bests=[];

        public void Start(ArenaDifficulty difficulty)
        {
            var r=new Run{Difficulty=difficulty};Runs.Add(r.Id,r);CurrentRun=r.Id;
        }
        public Counters Get(string run,string player)
        {
            if(!Runs.TryGetValue(run,out var r))throw new InvalidOperationException("Unknown run");
            // Counters are created on first use, so reading a player's counters also registers
            // that player in the run.
            if(!r.Players.TryGetValue(player,out Counters? c))r.Players.Add(player,c=new Counters());
            return c;
        }
        /// <summary>
        /// Sums only the current run's players, with checked additions.
        /// </summary>
        public Counters Team(){var t=new Counters();foreach(var c in Active.Players.Values){t.ScoreUnits=checked(t.ScoreUnits+c.ScoreUnits);t.Kills=checked(t.Kills+c.Kills);t.Gold=checked(t.Gold+c.Gold);}return t;}

        public void Join(string id,string nickname)
        {
            // Also seeds counters in the current run and refreshes the nickname on an existing
            // best record.
            Participants[id]=new Participant{Id=id,Nickname=nickname};Get(CurrentRun,id);
            if(Bests.TryGetValue(id,out var best))best.Nickname=nickname;
        }

        void Best(string id,string run)
        {
            long score=Get(run,id).ScoreUnits;
            // Only a strictly higher score replaces the record, so a tie keeps the earlier run.
            if(!Bests.TryGetValue(id,out var best)||score>best.ScoreUnits)Bests[id]=new BestRecord{ParticipantId=id,
                Nickname=Participants[id].Nickname,ScoreUnits=score,World=World,Run=run,Difficulty=Runs[run].Difficulty};
        }

        public bool Kill(string victim,string waveId,string player,int level,bool boss)
        {
            // A victim already in Deaths has been credited, so a repeated kill report returns
            // false without scoring.
            if(Deaths.ContainsKey(victim))return false;
            if(!Waves.TryGetValue(waveId,out var wave)||!Participants.ContainsKey(player))throw new InvalidOperationException("Unresolved kill context");
            // The value uses the wave's global number and the difficulty of the wave's own run,
            // which may differ from the current run.
            long value=ScorePolicy.KillUnits(wave.Tier,wave.GlobalNumber,level,boss,Runs[wave.Run].Difficulty);
            // Both sums are computed with overflow checks before any field is written, so an
            // overflow leaves the counters unchanged.
            var c=Get(wave.Run,player);long score=checked(c.ScoreUnits+value),kills=checked(c.Kills+1);
            c.ScoreUnits=score;c.Kills=kills;Deaths[victim]=wave.Run;Mobs.Remove(victim);Best(player,wave.Run);return true;
        }

        public long Acquire(string player,string run,IEnumerable<LotRange> ranges)
        {
            if(!Participants.ContainsKey(player)||!Runs.ContainsKey(run))throw new InvalidOperationException("Unbound acquisition");
            var input=ranges.ToList();
            // Every range is checked before anything is credited, so one bad range rejects the
            // whole call. Lot ids must be 16 to 128 characters, counts 1 to 1,000,000, the end
            // must fit in a long, the run must match, and the world must be empty or this world.
            foreach(var r in input)if(r.Lot.Length<16||r.Lot.Length>128||r.Start<0||r.Count<=0||r.Count>1_000_000
                ||r.Start>long.MaxValue-r.Count||r.Run!=run||r.World.Length>0&&r.World!=World)
                throw new InvalidOperationException("Invalid currency range");
            long fresh=0;
            // Only Fresh ranges earn gold; other ranges pass validation and are then ignored.
            foreach(var r in input.Where(r=>r.Fresh))
            {
                if(!Credited.TryGetValue(r.Lot,out var existing))Credited.Add(r.Lot,existing=[]);long to=checked(r.Start+r.Count),cursor=r.Start,represented=0;
                // Counts the units of [Start, Start+Count) not yet covered by the lot's credited
                // ranges by walking them in start order with a cursor. Example: with [0,10) and
                // [20,30) credited and a new [5,25), the cursor moves to 10, the gap [10,20) adds
                // 10, then the cursor reaches 30 and stops, so 10 units are fresh.
                foreach(var e in existing.OrderBy(x=>x.Start)){if(e.Start>cursor)represented=checked(represented+Math.Max(0,Math.Min(to,e.Start)-cursor));
                    cursor=Math.Max(cursor,e.Start+e.Count);if(cursor>=to)break;}
                if(cursor<to)represented=checked(represented+to-cursor);
                fresh=checked(fresh+represented);
                long merged=r.Start;
                // Credited ranges that overlap or touch the new one are absorbed into a single
                // stored range. In the example above, both join [5,25) to form [0,30).
                foreach(var e in existing.ToArray())if(e.Start<=to&&e.Start+e.Count>=merged){merged=Math.Min(merged,e.Start);to=Math.Max(to,e.Start+e.Count);existing.Remove(e);}
                existing.Add(new LotRange{Lot=r.Lot,Start=merged,Count=to-merged,Run=run});
            }
            var counters=Get(run,player);counters.Gold=checked(counters.Gold+fresh);return fresh;
        }

        public bool Reset(string activation,ArenaDifficulty nextDifficulty)
        {
            // Resets.Add returns false for an activation id already seen, so a repeated reset does
            // nothing.
            if(!Resets.Add(activation))return false;
            // Bests are saved from the finishing run before the new run becomes current.
            foreach(var id in Active.Players.Keys.ToArray())Best(id,CurrentRun);
            string previous=CurrentRun;
            Start(nextDifficulty);foreach(var id in Participants.Keys)Get(CurrentRun,id);Prune(previous);return true;
        }

        void Prune(string previous)
        {
            // Records are kept only for the current run and the one just before it, so a death or
            // credit from the last run still blocks double counting after one reset.
            static bool Keep(string run,string current,string previous)=>run==current||run==previous;
            foreach(var death in Deaths.Where(d=>!Keep(d.Value,CurrentRun,previous)).Select(d=>d.Key).ToArray())Deaths.Remove(death);
            foreach(var id in Mobs.Where(m=>!Waves.TryGetValue(m.Value.Wave,out var w)||!Keep(w.Run,CurrentRun,previous)).Select(m=>m.Key).ToArray())Mobs.Remove(id);
            // A lot is dropped only when it has ranges and every one of them names an older run;
            // any range with no run keeps the lot.
            foreach(var lot in Credited.Where(c=>c.Value.Count>0&&c.Value.All(r=>r.Run.Length>0&&!Keep(r.Run,CurrentRun,previous))).Select(c=>c.Key).ToArray())Credited.Remove(lot);
        }
    }
}

/*
 * Report and Snapshot are plain message types whose fields start non-null: strings are empty,
 * lists and counters are fresh instances, and Protocol is 1. The kill patch fills a Report with
 * Kind "kill" and passes it to the runtime's Submit.
 */
using System.Collections.Generic;
using AlroTec.Domain;

namespace AlroTec.Networking
{
    public sealed class Report
    {
        public int Protocol = 1;
        public string Id = "";
        public string World = "";
        public string Kind = "";
        /// <summary>
        /// Player ID taken from the victim's ZDO attacker stamp.
        /// </summary>
        public long Killer;
        public string Run = "";
        public string Victim = "";
        public string Wave = "";
        public int Level;
        public bool Boss;
        public List<LotRange> Ranges = new List<LotRange>();
    }

    public sealed class Snapshot
    {
        public int Protocol = 1;
        public string World = "";
        public long Revision;
        public string Run = "";
        public long StartedUtcTicks;
        public long ServerUtcTicks;
        public Counters Personal = new Counters();
        public Counters Team = new Counters();
        public long BestUnits;
        public int ConnectedPlayers;
        public List<ArenaEvent> Events = new List<ArenaEvent>();
        public List<Wave> EventWaves = new List<Wave>();
        public string Ack = "";
        public string Error = "";
    }
}

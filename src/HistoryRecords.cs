using System; using System.Linq; using System.Collections.Generic; using System.Runtime.Serialization;

namespace Galnevan
{
    // What history.json holds. The serializer runs no constructors, so a member missing from the file comes back null or zero; History.Normalize mends those.
    // Dates are left out of the file while unset: the serializer refuses DateTime.MinValue east of UTC, and a missing date reads back as MinValue.
    [DataContract]
    public class HistoryFile
    {
        [DataMember] public List<StickRecord> Sticks = new List<StickRecord>();
        [DataMember] public List<JobRecord> Jobs = new List<JobRecord>();
    }

    // One stick, found by Disk.Key: what was last done to it, its remembered verdict and speeds.
    [DataContract]
    public class StickRecord
    {
        [DataMember] public string Key = "";
        [DataMember] public string Name = "";
        [DataMember] public ulong Size;
        [DataMember(EmitDefaultValue = false)] public DateTime LastSeen;
        [DataMember] public string LastAction = "";
        // MinValue means no action yet: the window then shows LastSeen.
        [DataMember(EmitDefaultValue = false)] public DateTime LastActionAt;
        // "untested", "probed", "partial", "verified", "suspected" or "fake".
        [DataMember] public string Capacity = "untested";
        // Bytes that work (fake), the tested extent (partial), the size (verified); 0 = not measured.
        [DataMember] public long RealCapacity;
        // Disks.MediaFactsOf the card the verdict was recorded for.
        [DataMember] public string MediaFacts = "";
        [DataMember] public double WriteBps;
        [DataMember] public double ReadBps;
        // Verdicts per card behind a reader that does not tell its cards apart.
        [DataMember] public List<CardVerdict> Cards = new List<CardVerdict>();
        // Not saved: set by History.Trust on the copy it hands out.
        public bool Uncertain;
        public string Withheld;

        // Deep: History changes cards in place, so a copy shares none with the cache.
        public StickRecord Copy()
        {
            var c = (StickRecord)MemberwiseClone();
            c.Cards = Cards?.Select(x => x?.Copy()).ToList();
            return c;
        }
    }

    // A verdict for one card, found by its media facts.
    [DataContract]
    public class CardVerdict
    {
        [DataMember] public string MediaFacts = "";
        [DataMember] public string Capacity = "";
        [DataMember] public long RealCapacity;
        [DataMember(EmitDefaultValue = false)] public DateTime When;
        public CardVerdict Copy() => (CardVerdict)MemberwiseClone();
    }

    // One finished job or check.
    [DataContract]
    public class JobRecord
    {
        [DataMember(EmitDefaultValue = false)] public DateTime When;
        [DataMember] public string Key = "";
        [DataMember] public string Name = "";
        [DataMember] public ulong Size;
        [DataMember] public string Profile = "";
        [DataMember] public string Result = "";
        [DataMember] public double Seconds;
        [DataMember] public bool Ok;
        // The log file's name inside History.Logs.
        [DataMember] public string Log = "";
        public JobRecord Copy() => (JobRecord)MemberwiseClone();
    }
}

/*
 * Holds the format screen's state as plain public fields with no behaviour of their own, so
 * nothing here ties related fields together. Defaults: Snap is true, NoFit is "proportions",
 * Preset and Confirm are empty, and Prov is null until a layout is recorded.
 */
namespace Galnevan
{
    public class FormatState
    {
        public string Preset = "";
        public bool Snap = true;
        public Profile Prof, Source;
        public bool Modified;
        public int Sel;
        public bool ShowCmd;
        public string Confirm = "";
        public string NoFit = "proportions";
        public string TargetId;
        public long Total;
        public Layout.Adaptation Adapt;
        public string WantVerify;
        public bool StartAnyway;
        public long Limit;
        public string LimitKey;
        public bool LimitUncertain;
        public bool ProfileMode;
        public string ConfirmId;
        public string ConfirmFacts;
        public bool ConfirmEmpty;
        /// <summary>Where the stick's own layout was recorded: its Disk.Id and the profile.</summary>
        public (string Target, string Profile)? Prov;
    }
}

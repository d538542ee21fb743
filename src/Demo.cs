/*
 * Builds invented disks and stick history, then walks one main window through a fixed run of
 * states and renders each state into a PNG without showing it on screen. Disks() makes every
 * partition through P, which derives byte sizes, free space and a usage map from DemoMap; it then
 * stamps serials and lets Galnevan.Disks classify the list and derive media facts and
 * fingerprints. Shots keeps a single MainWindow and changes its fields inside a local Shot helper
 * before each Render and Snap, so state carries from one shot to the next and the order of shots
 * matters. RealShots does the same with the drives actually attached. WindowProbe uses a timer to
 * log the window while it switches modes, then shuts the application down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Galnevan {

    internal static class Demo {
        /// <summary>
        /// Default GPT type for P when the caller gives none; partitions on the disks whose Style
        /// is 1 pass an empty string instead.
        /// </summary>
        const string BasicData = "ebd0a0a2-b9e5-4433-87c0-68b6b72699c7";

        /// <summary>
        /// Sizes are in decimal gigabytes (times 1e9), but the offset is in MiB and is shifted left
        /// 20 bits into bytes, so 1025 MiB becomes 1,074,790,400 bytes. usedGb must not exceed gb,
        /// because Free is an unsigned subtraction. The Serial set here is overwritten in Disks()
        /// for every volume of the listed disks.
        /// </summary>
        static Part P(uint n, string label, string fs, double gb, double usedGb, ulong offsetMiB, char letter,
                      uint cluster, long files = 0, long folders = 0, string gpt = BasicData) {
            // The double is truncated toward zero, so 60.6 GB gives 60,600,000,000 bytes.
            ulong size = (ulong)(gb * 1e9);
            // The map seed is n * 7 plus the whole gigabytes, so the same call always gives the
            // same map; partition 2 of 60.6 GB seeds with 14 + 60 = 74.
            return new Part {
                Number = n, Offset = offsetMiB << 20, Size = size, GptType = gpt, Letter = letter,
                Vol = new Vol { FileSystem = fs, Label = label, Size = size, Free = size - (ulong)(usedGb * 1e9),
                                Cluster = cluster, Serial = 0x6A2C91F0 },
                Content = new Content { Files = files, Folders = folders, Bytes = (long)(usedGb * 1e9) },
                Map = DemoMap(usedGb / gb, (int)n * 7 + (int)gb)
            };
        }

        /// <summary>
        /// A plausible usage map: most of the used clusters packed at the front with a few gaps,
        /// the rest scattered in short runs further out.
        /// </summary>
        static byte[] DemoMap(double share, int seed) {
            // The map always has 4096 cells, whatever the partition size, so one cell covers more
            // bytes on a larger partition.
            const int N = 4096;
            var map = new byte[N];
            var r = new Random(seed);
            // For share 21.4 / 60.6 ≈ 0.353 this gives used = round(1446.4) = 1446, pool =
            // (int)1229.1 = 1229 packed at the front, and released = 217 scattered further out.
            int used = (int)Math.Round(share * N), pool = (int)(used * 0.85), released = used - pool;
            // The first cell is marked even when share is zero, so no map starts empty.
            map[0] = 255;
            // About 6% of the front cells stay 0 as gaps, so the marked count comes out a little
            // under used.
            for (int i = 0; i < pool && i < N; i++) map[i] = (byte)(r.NextDouble() < 0.06 ? 0 : 255);
            // While share is at most 1, pool stays below N, so start is always inside the map and
            // each pass marks at least one cell; this is why the loop ends.
            while (released > 0) {
                int start = pool + r.Next(Math.Max(1, N - pool)),
                    n = 1 + r.Next(Math.Min(24, released));
                // A cell that is already marked still counts against released, so overlapping runs
                // leave fewer distinct marked cells than the target; a run reaching past the end
                // is cut at N.
                for (int i = start; i < start + n && i < N; i++) { map[i] = 255; released--; }
            }
            return map;
        }

        /// <summary>
        /// Each call builds new objects, so Shots can change a copy such as Disks()[0] without
        /// touching the list it keeps in all. The order of the five disks matters, because Shots
        /// picks them by index.
        /// </summary>
        public static List<Disk> Disks() {
            // The encrypted partition on the fourth disk has no Vol, so the serial loop below
            // skips it.
            var list = new List<Disk> {
                new Disk { Number = 3, Name = "SanDisk Extreme PRO", Vendor = "SanDisk Corp.",
                    Model = "Extreme PRO", Firmware = "1.00", Serial = "4C530001231218115283",
                    UniqueId = "demo-sandisk", UsbId = @"USB\VID_0781&PID_5581\4C530001231218115283",
                    DiskGuid = "7F3A0000-0000-0000-0000-00000000C21E",
                    Size = 62_700_000_000, Style = 2, BusType = 7, LogicalSector = 512,
                    PhysicalSector = 4096, BootCodeZero = true, IsSystem = false, IsBoot = false,
                    Status = "Online",
                    Parts = {
                        P(1, "TOOLS", "FAT32", 1.0, 0.214, 1, 'G', 4096, 12, 3, BasicData),
                        P(2, "DATA", "exFAT", 60.6, 21.4, 1025, 'E', 131072, files: 1272, folders: 60)
                    } },
                new Disk { Number = 4, Name = "Kingston DataTraveler", Vendor = "Kingston",
                    Model = "DataTraveler 3.0", Firmware = "PMAP", Serial = "E0D55EA574F3E8B0",
                    UniqueId = "demo-kingston", UsbId = @"USB\VID_0951&PID_1666\E0D55EA574F3E8B0",
                    Size = 15_500_000_000, Style = 1, BusType = 7, BootCodeZero = false,
                    MbrSignature = 0x1A2B3C4D, IsSystem = false, IsBoot = false, Status = "Online",
                    Parts = { P(1, "KINGSTON", "FAT32", 15.49, 2.1, 1, 'F', 8192, 140, 12, "") } },
                new Disk { Number = 5, Name = "Samsung PSSD T9", Vendor = "Samsung",
                    Model = "PSSD T9", Firmware = "2B2QJXD7", Serial = "S6WTNJ0W401234",
                    UniqueId = "demo-t9", UsbId = @"USB\VID_04E8&PID_4011\S6WTNJ0W401234",
                    DiskGuid = "3B91C0DE-0000-0000-0000-0000000000A9",
                    Size = 2_000_398_934_016, Style = 2, BusType = 7,
                    MediaType = "External hard disk media", LogicalSector = 512, PhysicalSector = 4096,
                    BootCodeZero = true, IsSystem = false, IsBoot = false, Status = "Online",
                    Parts = { P(1, "T9", "exFAT", 2000.3, 412.5, 1, 'T', 131072, files: 18420, folders: 960) } },
                new Disk { Number = 6, Name = "Generic Flash Disk", Vendor = "Generic", Model = "Flash Disk",
                    Serial = "", UniqueId = "demo-luks", UsbId = @"USB\VID_1234&PID_5678\0001",
                    DiskGuid = "9E2D0000-0000-0000-0000-00000000AA01",
                    Size = 32_000_000_000, Style = 2, BusType = 7, LogicalSector = 512,
                    PhysicalSector = 512, BootCodeZero = true, IsSystem = false, IsBoot = false, Status = "Online",
                    Parts = {
                        P(1, "BOOT", "FAT32", 0.512, 0.09, 1, 'H', 4096, 38, 9, "c12a7328-f81f-11d2-ba4b-00a0c93ec93b"),
                        // The encrypted data partition has no filesystem DriveSweep can read.
                        new Part { Number = 2, Offset = (ulong)(1 + 512) << 20,
                                    Size = 31_400_000_000, GptType = "ca7d7ccb-63ed-4c53-861c-1742536059cc",
                                    Sniffed = "LUKS encrypted" }
                    } },
                new Disk { Number = 7, Name = "Kingston DataTraveler Max", Vendor = "Kingston",
                    Model = "DataTraveler Max", Firmware = "1.00", Serial = "0019E06B7A1BF3C1",
                    UniqueId = "demo-own", UsbId = @"USB\VID_0951&PID_1704\0019E06B7A1BF3C1",
                    Size = 256_000_000_000, Style = 1, BusType = 7, MbrSignature = 0x5E11F00D,
                    BootCodeZero = true, IsSystem = false, IsBoot = false, Status = "Online",
                    Protected = "DriveSweep is running from this drive",
                    Parts = { P(1, "FIELDKIT", "exFAT", 255.9, 3.2, 1, 'D', 131072, files: 214, folders: 31, gpt: "") } }
            };
            // The slow scan counts as done, and every volume gets a serial of its own.
            foreach (Disk d in list) {
                d.SlowDone = true;
                // Serials differ per disk and partition: disk 3, partition 2 gets 0x6A2C0000 + 48
                // + 2 = 0x6A2C0032.
                foreach (Part pt in d.Parts) if (pt.Vol != null) pt.Vol.Serial = 0x6A2C0000u + d.Number * 16 + pt.Number;
            }
            // Classify runs once on the whole list, after the serials are set. Facts are then
            // derived per disk, and the fingerprint is made from those facts, so the two lines
            // below must stay in this order.
            Galnevan.Disks.Classify(list);
            foreach (Disk d in list) {
                d.MediaFacts = Galnevan.Disks.MediaFactsOf(d);
                d.MediaFingerprint = Galnevan.Disks.Fingerprint(d.MediaFacts);
            }
            return list;
        }

        /// <summary>
        /// Stick history for the demo: one verified stick, one only inspected, and one that failed
        /// the real size check.
        /// </summary>
        public static List<StickRecord> Sticks() => new List<StickRecord> {
            new StickRecord { Name = "SanDisk Extreme PRO", Size = 62_700_000_000, Capacity = "verified",
                              WriteBps = 47.6e6, ReadBps = 412e6,
                              LastAction = "Formatted with Tools + data",
                              LastActionAt = DateTime.Now.AddDays(-1).Date.AddHours(15.3),
                              LastSeen = DateTime.Now.AddDays(-1) },
            new StickRecord { Name = "Kingston DataTraveler", Size = 15_500_000_000, Capacity = "untested",
                              LastAction = "Inspected", LastActionAt = new DateTime(2026, 11, 3, 10, 12, 0),
                              LastSeen = new DateTime(2026, 11, 3) },
            new StickRecord { Name = "Generic Flash Disk", Size = 62_700_000_000, Capacity = "fake",
                              // What the real size check found the drive can actually hold.
                              RealCapacity = 15_900_000_000,
                              LastAction = "Real size check failed",
                              LastActionAt = new DateTime(2026, 10, 28, 9, 40, 0),
                              LastSeen = new DateTime(2026, 10, 28) }
        };

        /// <summary>
        /// Picks the profile by name, falls back to the first entry of Profile.All() when the name
        /// is not found, and sets Erase and Verify on the clone. The layout is fitted to a 512-byte
        /// sector and the "E:" letter. The plan uses the same write and read speeds as the first
        /// stick's history record.
        /// </summary>
        static Job DemoJob(MainWindow w, Disk d, string profile, string erase, string verify) {
            var prof = (Profile.All().FirstOrDefault(x => x.Name == profile) ?? Profile.All()[0]).Clone();
            prof.Erase = erase; prof.Verify = verify;
            var plan = Plan.Build(Layout.Adapt(prof, Layout.Usable(d.Size, prof.Scheme, 512), "E:").Result,
                                  d.Number, d.Size, new Speeds { Write = 47.6e6, Read = 412e6 }, 0);
            return new Job(plan, d, profile);
        }

        // ---------------------------------------------------------------- screenshots

        public static void Shots(string dir) {
            // Set before the window is made and before Settings.OneClick is changed further down
            // in the run.
            Settings.Persist = false;
            Directory.CreateDirectory(dir);
            // With normalMode false the window starts in the mode that WindowProbe's log calls
            // Nerd.
            var w = new MainWindow(demo: true);
            w.normalMode = false;
            var all = Disks();
            // Each shot runs its setup, renders, then snaps. In normal mode the image is exactly
            // NormalW by NormalH; otherwise it is 1320 wide and at least 860 tall. Setups only
            // change what differs from the previous shot.
            void Shot(string name, Action setup) {
                setup(); w.Render();
                if (w.normalMode) Snap(w, Path.Combine(dir, name + ".png"), MainWindow.NormalW, MainWindow.NormalH, exact: true);
                else Snap(w, Path.Combine(dir, name + ".png"));
            }

            // The first shot uses an empty drive list; the next one restores the full list and
            // selects the first disk.
            Shot("4a", () => { w.disks = new List<Disk>(); w.selId = null; w.workspace = "Inspect"; });
            Shot("1a", () => { w.disks = all; w.selId = all[0].Id; w.workspace = "Inspect"; });
            // This shot and the next ones keep the disks and selection left by "1a".
            Shot("2a", () => { w.workspace = "Format"; w.fmt = new FormatState();
                               w.fmtLoad("Tools + data"); });
            Shot("web-nerd", () => { w.workspace = "Format"; w.selId = all[0].Id; w.fmt = new FormatState();
                                     w.fmtLoad("FAT32"); w.fmtWebShot(); });
            Shot("2a-dual", () => { w.fmt = new FormatState(); w.fmtLoad("FAT32 + exFAT 1 + 1 GB");
                                    w.fmt.ShowCmd = true; });
            Shot("2a-superfloppy", () => { w.fmt = new FormatState(); w.fmtLoad("Legacy FAT32");
                                           w.fmtScheme("Superfloppy"); });
            // The second disk is the Style 1 stick with no DiskGuid.
            Shot("3d", () => { w.selId = all[1].Id; w.fmt = new FormatState();
                               w.fmtLoad("Tools + data"); });
            Shot("3e", () => {
                // A smaller copy of the second stick, set up for a split layout.
                var d = Disks()[1]; d.Size = 3_900_000_000; d.UniqueId = "demo-small";
                w.disks = new List<Disk> { all[0], d }; w.selId = d.Id;
                w.fmt = new FormatState(); w.fmtLoad("Split FAT32 + NTFS");
            });
            // Puts the full list back after "3e" narrowed it.
            w.disks = all; w.selId = all[0].Id;
            Shot("3a", () => {
                // A job caught mid-run: two steps are done and the third is running. StepFraction
                // 0.083 is half of 10.4 / 62.7 ≈ 0.166, which fits the first of two phases.
                var job = DemoJob(w, all[0], "Tools + data", "Full", "Real size check");
                job.Started = DateTime.Now.AddMinutes(-26);
                job.Plan.Steps[0].State = "done"; job.Plan.Steps[0].Seconds = 0.4;
                // 1308 seconds is 21.8 minutes of erase time, inside the 26 minutes since Started.
                job.Plan.Steps[1].State = "done"; job.Plan.Steps[1].Seconds = 1308;
                job.Plan.Steps[2].State = "running"; job.Current = 2;
                job.Phase = "Phase 1 of 2: writing test pattern · then reading it back";
                job.StepDone = 10_400_000_000; job.StepTotal = 62_700_000_000;
                job.Bps = 47.6e6; job.StepFraction = 0.083;
                w.job = job; w.jobDisk = all[0]; w.jobDismissed = false; w.workspace = "Format";
            });
            // A finished job. Every step reports 2 seconds, and After holds the disk as
            // re-partitioned.
            Shot("3b", () => {
                var job = DemoJob(w, all[0], "Tools + data", "Full", "Real size check");
                foreach (var s in job.Plan.Steps) { s.State = "done"; s.Seconds = 2; }
                job.Started = DateTime.Now.AddMinutes(-46.2); job.Finished = DateTime.Now; job.IsFinished = true;
                job.CapacityTested = true;
                job.RealCapacity = 62_700_000_000; job.MeasuredWrite = 47.6e6; job.MeasuredRead = 412e6;
                // The disk as it looks after formatting.
                var after = Disks()[0];
                // The three sizes add up to 62.7 GB, the disk's full size. 0.1e9 bytes from 1 MiB
                // ends near 96.4 MiB, which the next offset at 96 MiB slightly overlaps. 0.125e9
                // bytes from 96 MiB ends near 215.2 MiB, just before 216 MiB.
                after.Parts = new List<Part> {
                    P(1, "TOOLS", "FAT32", 0.1, 0, 1, 'E', 1024, 0, 0, BasicData),
                    P(2, "KEYS", "exFAT", 0.125, 0, 96, 'G', 4096, 0, 0, BasicData),
                    P(3, "DATA", "exFAT", 62.475, 0, 216, 'H', 131072, 0, 0, BasicData)
                };
                job.After = after;
                w.job = job; w.jobDisk = all[0]; w.jobDismissed = false; w.workspace = "Format";
            });
            // A copy of the first disk, renamed to match the "fake" record in Sticks(). Steps
            // after the first two stay skipped, and the job reports a real capacity of 15.9 GB.
            Shot("3c", () => {
                // A fake drive: it holds far less than it claims.
                var d = Disks()[0];
                d.Name = "Generic Flash Disk"; d.Vendor = "Generic"; d.Model = "Flash Disk";
                d.UsbId = @"USB\VID_1234&PID_5678\0001";
                var job = DemoJob(w, d, "Cross-platform", "Quick", "Real size check");
                foreach (var s in job.Plan.Steps) s.State = "skipped";
                job.Plan.Steps[0].State = "done"; job.Plan.Steps[1].State = "done";
                job.Started = DateTime.Now.AddMinutes(-31); job.Finished = DateTime.Now; job.IsFinished = true;
                job.CapacityTested = true; job.FakeDetected = true;
                job.RealCapacity = 15_900_000_000; job.BadSectors = 91_601_562;
                job.MeasuredWrite = 9.8e6; job.MeasuredRead = 21.4e6;
                w.job = job; w.jobDisk = d; w.jobDismissed = false; w.workspace = "Format";
            });
            // A job whose running step is reported, through IWatch, as waiting on a named command.
            // demoStale is set on the window for this shot only.
            Shot("3a-watchdog", () => {
                var job = DemoJob(w, all[0], "Tools + data", "Quick", "None");
                job.Started = DateTime.Now.AddMinutes(-3);
                job.Plan.Steps[0].State = "done"; job.Plan.Steps[0].Seconds = 0.4;
                job.Plan.Steps[1].State = "running"; job.Current = 1;
                job.Erased = true;
                ((IWatch)job).Waiting("Format-Volume");
                w.demoStale = 95;
                w.job = job; w.jobDisk = all[0]; w.jobDismissed = false; w.workspace = "Format";
            });
            // Reset, so the shots that follow do not carry the value of 95.
            w.demoStale = -1;
            Shot("history", () => { w.job = null; w.jobDismissed = true; w.workspace = "History"; });
            // all[4] is the disk with Protected set, and all[3] further down is the one with the
            // encrypted partition.
            Shot("1a-protected", () => { w.workspace = "Inspect"; w.selId = all[4].Id; });
            Shot("2a-protected", () => { w.workspace = "Format"; w.fmt = new FormatState();
                                         w.fmtLoad("Tools + data"); });
            Shot("1a-luks", () => { w.workspace = "Inspect"; w.selId = all[3].Id; });
            Shot("2a-luks", () => { w.workspace = "Format"; w.fmt = new FormatState();
                                    w.fmtLoad("Tools + data"); });
            // all[2] is the 2 TB external disk. Confirm is set to "T", the letter of its only
            // volume.
            Shot("2a-confirm-external", () => { w.workspace = "Format"; w.selId = all[2].Id;
                                                w.fmt = new FormatState(); w.fmtLoad("Tools + data");
                                                w.fmt.Confirm = "T"; });
            Shot("check-protected", () => { w.workspace = "Check"; w.selId = all[4].Id; });
            // The selection points at "gone" while removed holds the second disk; the next line
            // clears both.
            Shot("removed", () => { w.workspace = "Inspect"; w.removed = all[1]; w.selId = "gone"; });
            w.removed = null; w.selId = all[0].Id;
            // The dialog is built with a null owner and an empty callback, and is rendered
            // straight to a file without going through Render.
            SnapDialog(Dialogs.BuildConfirmTyped(null,
                "Quick real size check?",
                "Everything on H: will be lost, and it is left with no partition table: format it afterwards to use it.",
                "H", "Erase and test", w.ConfirmWho(all[3]), () => { }), Path.Combine(dir, "confirm-typed.png"));
            Shot("check", () => { w.workspace = "Check"; w.selId = all[0].Id; });

            // One moment in each stage of the credits.
            var where = new[] { ("credits-start", 0.10), ("credits-letter", 0.60), ("credits-end", 1.00) };
            // Each stage hides the credits, sets the point in their progress (0.10, 0.60, 1.00),
            // then shows them again.
            for (int n = 0; n < where.Length; n++) {
                var (name, at) = where[n];
                Shot(name, () => { w.HideCredits(0); w.creditsAt = at; w.ShowCredits(); });
            }
            w.HideCredits(0);

            // ---- Normal mode.
            Shot("n1-normal", () => {
                // From here on, Shot captures at the exact normal-mode size.
                w.job = null; w.jobDismissed = true; w.normalMode = true;
                w.selId = all[1].Id; w.nConfirmId = null;
                Settings.OneClick = false;
            });
            Shot("n2-confirm", () => { w.nConfirmId = all[1].Id; w.nConfirmFacts = all[1].MediaFacts; w.nConfirmFs = "FAT32"; });
            Shot("n3-oneclick", () => { w.nConfirmId = null; Settings.OneClick = true; });
            // Custom size choices are kept per drive, keyed by the disk's Id; here the second disk
            // asks for 8.
            Shot("n4-fat-size", () => {
                Settings.OneClick = false;
                w.nFs = "FAT";
                w.nSizeMode[all[1].Id] = "custom"; w.nSize[all[1].Id] = "8";
            });
            Shot("n5-disk", () => { w.selId = all[2].Id; });
            // Asks for 15.5 on a volume that the flashed message says holds 15.5 GB.
            Shot("n7-size-too-big", () => {
                w.selId = all[1].Id;
                w.nSizeMode[all[1].Id] = "custom"; w.nSize[all[1].Id] = "15.5";
                w.Flash(all[1].Id, "F: holds 15.5 GB");
            });
            // Clears every custom size and mode from earlier shots.
            Shot("n8-exfat-whole", () => {
                w.nSizeMode.Clear(); w.nSize.Clear(); w.nFs = "exFAT"; w.selId = all[1].Id;
            });
            // Rendered here because SnapElement does not render the window itself, and the menu is
            // built from its current selection.
            w.nFs = "FAT32"; w.Render();
            // Only the drive menu is captured, framed by Menu and laid out 420 wide.
            SnapElement(Menu(w.DriveList(w.Selected, all, () => { })), Path.Combine(dir, "n9-drive-menu.png"), 420);
            Shot("n10-empty", () => w.disks = new List<Disk>());
            Shot("n11-removed", () => { w.disks = all; w.removed = all[1]; w.selId = "gone"; });
            w.removed = null;
            // Builds a job for the second disk from the normal-mode profile and planned size, with
            // slower speeds (12 MB/s write, 80 MB/s read). Counting is turned off.
            Job NJob(string fs) {
                var d = all[1]; var prof = MainWindow.NormalProfile(d, fs, w.PlannedSize(d, fs));
                var j = new Job(Plan.Build(prof, d.Number, d.Size, new Speeds { Write = 12e6, Read = 80e6 }, 0), d, fs);
                j.Counting = false;
                return j;
            }
            w.selId = all[1].Id;
            Shot("n12-progress", () => { var j = NJob("FAT32"); j.Started = DateTime.Now.AddSeconds(-4);
                j.Plan.Steps[0].State = "done"; j.Plan.Steps[0].Seconds = 0.4;
                j.Plan.Steps[1].State = "running"; j.Current = 1;
                w.job = j; w.jobDisk = all[1]; w.jobDismissed = false; });
            Shot("n13-done", () => {
                var j = NJob("FAT32");
                foreach (var s in j.Plan.Steps) { s.State = "done"; s.Seconds = 1; }
                j.Started = DateTime.Now.AddSeconds(-6); j.Finished = DateTime.Now; j.IsFinished = true;
                // The disk after a quick format: one FAT32 partition filling the 15.5 GB stick.
                var after = Disks()[1]; after.Parts = new List<Part> { P(1, "FAT32", "FAT32", 15.5, 0, 1, 'F', 32768, 0, 0, BasicData) };
                j.After = after;
                w.job = j; w.jobDisk = all[1]; w.jobDismissed = false; });
            // Fails on the third step after two are done, with an error message, and Erased is
            // set.
            Shot("n14-failed", () => {
                var j = NJob("NTFS");
                j.Plan.Steps[0].State = "done"; j.Plan.Steps[1].State = "done";
                j.Plan.Steps[2].State = "failed"; j.Error = "Windows could not create the partition: The device is not ready.";
                j.Started = DateTime.Now.AddSeconds(-3); j.Finished = DateTime.Now; j.IsFinished = true; j.Erased = true;
                w.job = j; w.jobDisk = all[1]; w.jobDismissed = false; });
            // The job is cleared so the credits and About shots show no job.
            w.job = null; w.jobDismissed = true;
            Shot("n15-credits-casey", () => { w.HideCredits(0); w.creditsAt = 0.83; w.ShowCredits(); });
            w.HideCredits(0);
            // The About window gets its own 560-wide capture, with a minimum height of 200.
            Snap(About.Build(null), Path.Combine(dir, "about.png"), 560, 200);
            // OneClick and the mode are put back, so the last shot is in Nerd mode.
            Settings.OneClick = false;
            w.normalMode = false;
            Shot("n6-nerd-format-ext4", () => {
                w.workspace = "Format"; w.selId = all[0].Id;
                w.fmt = new FormatState(); w.fmtLoad("Tools + data");
                // Changes the last partition after the profile loads, and only if a profile with
                // partitions was loaded.
                if (w.fmt.Prof != null && w.fmt.Prof.Parts.Count > 0)
                    w.fmt.Prof.Parts[w.fmt.Prof.Parts.Count - 1].Fs = "ext4";
            });
        }

        /// <summary>
        /// Screenshots of the real window on the drives actually plugged in: the Inspect and
        /// Format views of each disk, then the empty window.
        /// </summary>
        public static void RealShots(string dir) {
            // Uses a non-demo window and the drives found when this runs. Each Format view gets a
            // fresh FormatState and no preset.
            Directory.CreateDirectory(dir);
            var w = new MainWindow(demo: false);
            w.normalMode = false;
            // Disks are listed once, so a drive plugged in during the run is not captured.
            w.disks = Galnevan.Disks.List(true, true, 8000);
            foreach (Disk d in w.disks) {
                w.selId = d.Id; w.workspace = "Inspect"; w.Render();
                // File names carry the disk Number, so each attached disk gets its own pair of
                // images.
                Snap(w, Path.Combine(dir, "real-inspect-disk" + d.Number + ".png"));
                w.workspace = "Format"; w.fmt = new FormatState(); w.Render();
                Snap(w, Path.Combine(dir, "real-format-disk" + d.Number + ".png"));
            }
            // The last image shows the window with no drives.
            w.disks = new List<Disk>();
            w.workspace = "Inspect"; w.Render();
            Snap(w, Path.Combine(dir, "real-empty.png"));
        }

        /// <summary>
        /// Logs the window's mode, size and position before and after switching modes, one step
        /// every 1.5 seconds, then writes the log to a file and shuts the application down.
        /// </summary>
        public static void WindowProbe(MainWindow w, string file) {
            var log = new System.Text.StringBuilder();
            // Each note is one line giving the step name, the mode, the rounded actual and minimum
            // sizes, the state, the resize mode, the position and the work area.
            void Note(string what) => log.AppendLine(what + ": " + (w.normalMode ? "Normal" : "Nerd")
                + " " + Math.Round(w.ActualWidth) + "x" + Math.Round(w.ActualHeight)
                + " min " + Math.Round(w.MinWidth) + "x" + Math.Round(w.MinHeight)
                + " " + w.WindowState + " " + w.ResizeMode
                + " at " + Math.Round(w.Left) + "," + Math.Round(w.Top)
                + " work area " + SystemParameters.WorkArea.Width
                + "x" + SystemParameters.WorkArea.Height);
            // SetMode is called twice with the current normalMode, and a note follows each call,
            // so the log shows the window after each change.
            var steps = new Queue<Action>(new Action[] {
                () => Note("start"),
                () => w.SetMode(w.normalMode),
                () => Note("switched"),
                () => w.SetMode(w.normalMode),
                () => Note("back"),
                () => { File.WriteAllText(file, log.ToString()); Application.Current.Shutdown(); }
            });
            // One step per tick: the first runs 1.5 s after Start, and the sixth, which writes the
            // file and shuts down, runs at 9 s.
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            t.Tick += (s, e) => {
                // If a step throws, the error is logged, the log is written and the application is
                // shut down.
                try { steps.Dequeue()(); }
                catch (Exception ex) { log.AppendLine("error: " + ex); File.WriteAllText(file, log.ToString());
                                       Application.Current.Shutdown(); }
                // Stops the timer once the last step has been taken from the queue.
                if (steps.Count == 0) t.Stop();
            };
            t.Start();
        }

        /// <summary>The drive menu, framed for a screenshot.</summary>
        static Border Menu(UIElement items) => new Border {
            Background = Ui.B("#26282C"), BorderBrush = Ui.A("#FFFFFF", 0.14),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(4),
            Child = items
        };

        /// <summary>
        /// Measures once with unlimited height to find the natural height, then measures and
        /// arranges at that height. The Border's own background stands in for the separate paint
        /// pass that Snap does.
        /// </summary>
        static void SnapElement(FrameworkElement e, string file, double width) {
            var el = new Border { Background = Ui.Bg, Padding = new Thickness(12), Child = e };
            el.Measure(new Size(width, double.PositiveInfinity));
            double h = el.DesiredSize.Height;
            el.Measure(new Size(width, h)); el.Arrange(new Rect(0, 0, width, h)); el.UpdateLayout();
            // At 96 DPI one layout unit is one pixel; the width is truncated and the height
            // rounded up, so 301.2 gives 302 rows.
            var bmp = new RenderTargetBitmap((int)width, (int)Math.Ceiling(h), 96, 96, PixelFormats.Pbgra32);
            bmp.Render(el);
            var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(bmp));
            using (var fs = File.Create(file)) enc.Save(fs);
        }

        /// <summary>
        /// A dialog without a set Width (NaN) is captured 560 wide; the height grows from 200 with
        /// its content.
        /// </summary>
        public static void SnapDialog(Window w, string file) =>
            Snap(w, file, double.IsNaN(w.Width) ? 560 : w.Width, 200);

        /// <summary>Renders the window's content into a PNG.</summary>
        public static void Snap(Window w, string file, double width = 1320, double minHeight = 860,
                                bool exact = false) {
            // Throws if the window's content is not a FrameworkElement.
            var root = (FrameworkElement)w.Content;
            root.Measure(new Size(width, double.PositiveInfinity));
            // Exact keeps the given height; otherwise taller content grows the canvas, up to a limit.
            double height = exact ? minHeight : Math.Max(minHeight, Math.Min(2600,
                root.DesiredSize.Height));
            // Measured again at the chosen size before Arrange, so the layout matches the canvas.
            root.Measure(new Size(width, height));
            root.Arrange(new Rect(0, 0, width, height));
            root.UpdateLayout();

            // Paint the window's background first so transparent areas don't come out black.
            var bmp = new RenderTargetBitmap((int)width, (int)height, 96, 96, PixelFormats.Pbgra32);
            var back = new DrawingVisual();
            using (DrawingContext dc = back.RenderOpen())
                dc.DrawRectangle(w.Background ?? Ui.Bg, null, new Rect(0, 0, width, height));
            bmp.Render(back);
            // Content is rendered on top of the background in the same bitmap, so transparent
            // areas show the background colour.
            bmp.Render(root);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using (var fs = File.Create(file)) enc.Save(fs);
        }
    }
}

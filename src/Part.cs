using System;
using System.Linq;

namespace Galnevan
{
    // One piece of the drive and what it holds.
    public class Part
    {
        public const string Esp = "c12a7328-f81f-11d2-ba4b-00a0c93ec93b";
        public const string Msr = "e3c9e316-0b5c-4db8-817d-f92df00215ae";
        public const string BasicData = "ebd0a0a2-b9e5-4433-87c0-68b6b72699c7";
        // ESP and MSR are told apart by GPT type; an MBR disk marks an ESP with type byte 0xEF.
        public bool IsEsp { get { return GptType == Esp || MbrType == 0xEF; } }
        public bool IsMsr { get { return GptType == Msr; } }

        public uint Number;
        public ulong Offset;
        public ulong Size;
        public string GptType = "";
        public ushort MbrType;
        public bool Active;
        public bool Hidden;
        public bool NoDefaultLetter;
        public char Letter;

        public Vol Vol;            // its file system, if it has one
        public Content Content;
        public byte[] Map;
        public string Sniffed;    // what the raw bytes suggest
        public string Note;

        public string FileSystem { get { return Vol == null ? "" : Vol.FileSystem; } }
        public string Label { get { return Vol == null ? "" : Vol.Label; } }
        // Where the partition can be read: its drive letter, else its volume path, else null.
        public string Root
        {
            get
            {
                // The letter wins over the volume path; a char of zero means no letter was
                // assigned.
                if (Letter != '\0') return Letter + ":\\";
                return Vol == null || Vol.Path == "" ? null : Vol.Path;
            }
        }
        // How much is in use, taken from the file system's own size and free space.
        // Zero when there is no file system.
        public ulong Used
        {
            // Size at or below Free yields zero rather than wrapping the unsigned subtraction
            // round to a huge value.
            get { return Vol == null || Vol.Size <= Vol.Free ? 0UL : Vol.Size - Vol.Free; }
        }

        public string Kind
        {
            get
            {
                // The order matters: a readable file system outranks what the raw bytes suggest,
                // and the type name is only the last resort.
                if (IsMsr) return "Microsoft reserved";
                if (FileSystem != "") return IsEsp ? "EFI system (" + FileSystem + ")" : FileSystem;
                if (Sniffed == Sniff.Zeros) return "Unformatted (blank)";
                if (Sniffed == Sniff.DataNoFs) return "No file system (holds data)";
                // Sniffed results that say nothing definite fall through, so the partition type
                // can name the partition instead.
                if (Sniffed != null && Sniffed != Sniff.Unknown && Sniffed != Sniff.ZerosAtStart
                    && Sniffed != Sniff.Erased && Sniffed != Sniff.NotFound) return Sniffed;
                if (IsEsp) return "EFI system";
                string named = TypeName(GptType, MbrType);
                return named != null ? named : "Unknown (type " + TypeText + ")";
            }
        }

        // What the partition's type is called: by its GUID on GPT disks, or by its type byte
        // when there is no GUID. Null means the type is not one this list knows.
        public static string TypeName(string gpt, ushort mbr)
        {
            // A null GUID is treated like an empty one, so it falls through to the type-byte
            // switch.
            switch (gpt ?? "")
            {
                case Esp: return "EFI system";
                case Msr: return "Microsoft reserved";
                // A basic-data partition with no readable file system: BitLocker or damage.
                case BasicData: return "Unreadable (BitLocker? damaged?)";
                case "7c3457ef-0000-11aa-aa11-00306543ecac": return "APFS (Mac)";
                case "48465300-0000-11aa-aa11-00306543ecac": return "HFS+ (Mac)";
                case "426f6f74-0000-11aa-aa11-00306543ecac": return "Apple Boot/Recovery";
                case "53746f72-6167-11aa-aa11-00306543ecac": return "Apple Core Storage";
                case "0fc63daf-8483-4772-8e79-3d69d8477de4": return "Linux file system";
                case "4f68bce3-e8cd-4db1-96e7-fbcaf984b709": return "Linux root";
                case "933ac7e1-2eb4-4f13-b844-0e14e2aef915": return "Linux home";
                case "0657fd6d-a4ab-43c4-84e5-0933c84b4f4f": return "Linux swap";
                case "e6d6d379-f507-44c2-a23c-238f2a3df928": return "Linux LVM";
                case "ca7d7ccb-63ed-4c53-861c-1742536059cc": return "LUKS encrypted (Linux)";
                case "a19d880f-05fc-4d3b-a006-743f0f84911e": return "Linux RAID";
                case "6a898cc3-1dd2-11b2-99a6-080020736631": return "ZFS";
                case "516e7cba-6ecf-11d6-8ff8-00022d09712b": return "ZFS (FreeBSD)";
                case "21686148-6449-6e6f-744e-656564454649": return "BIOS boot (GRUB)";
                case "de94bba4-06d1-4d40-a16a-bfd50179d6ac": return "Windows recovery";
                case "af9b60a0-1431-4f62-bc68-3311714a69ad":
                case "5808c8aa-7e8f-42e0-85d2-e1e90434cfb3": return "Windows dynamic disk";
                case "e75caf8f-f680-4cee-afa3-b001e56efc2d": return "Storage Spaces";
            }
            // A real GPT GUID that is not in the list gives null here; the type byte is read only
            // when the GUID is empty or all zeros.
            if (!string.IsNullOrEmpty(gpt) && gpt != "00000000-0000-0000-0000-000000000000") return null;
            switch (mbr)
            {
                case 0x00: return "No file system";
                // FAT type bytes show up here only when Windows mounted no FAT volume on them, so
                // the content could not be read.
                case 0x01: case 0x04: case 0x06: case 0x0B: case 0x0C: case 0x0E:
                    return "Unreadable FAT (damaged?)";
                case 0x07: return "Unreadable (BitLocker? damaged?)";
                case 0x11: case 0x14: case 0x16: case 0x17: case 0x1B: case 0x1C:
                    return "Hidden (type 0x" + mbr.ToString("X2") + ")";
                case 0x27: return "Windows recovery";
                case 0x42: return "Windows dynamic disk";
                case 0x82: return "Linux swap";
                case 0x83: return "Linux file system";
                case 0x8E: return "Linux LVM";
                case 0xFD: return "Linux RAID";
                case 0xAF: return "HFS+ (Mac)";
                case 0xAB: return "Apple Boot";
                case 0xA5: return "FreeBSD";
                case 0xBF: return "Solaris / ZFS";
                case 0xEE: return "GPT protective (damaged GPT?)";
                case 0xEF: return "EFI system";
            }
            return null;
        }

        public string TypeText
        {
            // GPT partitions show their GUID in upper case; MBR partitions show the type byte as
            // two hex digits, for example 0x07.
            get { return GptType != "" ? GptType.ToUpperInvariant() : "0x" + MbrType.ToString("X2"); }
        }
    }
}

using System;
using System.Collections.Generic;

namespace Galnevan {

/// <summary>
/// A disk held in memory, so the way Galnevan writes to one can be
/// tested without destroying one. It answers the raw reads and writes a
/// disk gives, and can pull itself out afterwards, the way a drive does
/// when it is unplugged.
/// 
/// Real is how much of the disk is actually there. Where the two differ,
/// writes past it either wrap around onto what is there or, with Drops,
/// pass by without landing: a disk that is not what it says. Real or not,
/// Size is the size read off it.
/// </summary>
public class SimDisk : IRawDisk {

    public long Size, Real;                
    public bool Drops, LockOnWriteFail;
    public int Writes, Reads;              
    public int FailAfter = -1;             
    public bool PulledReportsGone = true;  
    public long FailWritesFrom = -1, FailWritesTo = -1;
    public long FailReadsFrom = -1, FailReadsTo = -1;
    public int FailError = 0x04AF;         // 1167 DEVICE_NOT_CONNECTED
    public int BadError = 31;              // ERROR_GEN_FAILURE
    public int LastError { get { return err; } }
    public bool Pulled { get { return FailAfter >= 0 && Writes + Reads > FailAfter; } }

    private int err;
    private bool locked;

    public string Gone() { return Pulled && PulledReportsGone ? "the device is gone" : null; }

    /// <summary>
    /// When Real is below Size and Drops is off, an offset past Real lands at its remainder: with
    /// Real 1000 and Size 4000, a write at 2500 lands at 500 and overwrites what is there.
    /// </summary>
    private long Map(long at) { return Real > 0 && Real < Size && !Drops ? at % Real : at; }

    public bool Write(long offset, byte[] buf, int n) {
        Writes++;
        // A pulled disk fails every call after it is pulled, and Writes and Reads still count, so
        // it stays pulled.
        if (Pulled) { err = FailError; return false; }
        if (offset + n > Size) { err = 27; return false; }  // 27 ERROR_SECTOR_NOT_FOUND
        if (locked
            || (FailWritesFrom >= 0 && offset + n > FailWritesFrom && (FailWritesTo < 0 || offset < FailWritesTo))) {
            err = BadError;
            // With LockOnWriteFail, one failed write makes every later write fail, whatever its
            // offset.
            if (LockOnWriteFail) locked = true;
            return false;
        }
        err = 0;
        // With Drops, a write past Real reports success but stores nothing, so a later read there
        // gives zeros.
        if (Drops && Real > 0 && offset >= Real) return true;
        var copy = new byte[n];
        Array.Copy(buf, copy, n);
        // Blocks are stored by their start offset, so a read finds data only at the same offset a
        // write used, and a shorter stored block fills only the front of the buffer.
        blocks[Map(offset)] = copy;
        return true;
    }

    public bool Read(long offset, byte[] buf, int n) {
        Reads++;
        if (Pulled) { err = FailError; return false; }
        if (offset + n > Size) { err = 27; return false; }
        // Unlike writes, the read range needs FailReadsTo set; left at -1, no read fails here.
        if (FailReadsFrom >= 0 && offset + n > FailReadsFrom && offset < FailReadsTo) { err = 0x17; return false; }
        err = 0;
        byte[] b;
        if (blocks.TryGetValue(Map(offset), out b)) Array.Copy(b, buf, Math.Min(n, b.Length));
        else Array.Clear(buf, 0, n);
        return true;
    }

    public void Flush() { }

    private readonly Dictionary<long, byte[]> blocks = new Dictionary<long, byte[]>();
}
}

/*
 * The write destination that FsGlue.Make passes to the chosen filesystem builder.
 */
namespace Galnevan;

public interface IBlockTarget
{
    long Length { get; }
    int SectorSize { get; }
    long DiskOffset { get; }
    void Write(long offset, byte[] buffer, int index, int count);
    void Flush();
}

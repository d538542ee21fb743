/*
 * FsGlue picks Fat12 only for the id FAT12 and Fat16 otherwise, never Auto.
 */
namespace Galnevan;

public enum FatKind
{
    Auto = 0,
    Fat12 = 1,
    Fat16 = 2,
}

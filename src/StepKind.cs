/*
 * Fifteen step kinds with explicit values from zero to fourteen, so reordering the members never
 * changes any member's number.
 */
namespace Galnevan;

public enum StepKind
{
    Clear = 0,
    ZeroFill = 1,
    SecureWipe = 2,
    CapacityTest = 3,
    QuickProbe = 4,
    Initialize = 5,
    Superfloppy = 6,
    CreatePartition = 7,
    Format = 8,
    FormatLargeFat32 = 9,
    FormatOwn = 10,
    FormatUdf = 11,
    Hide = 12,
    Assign = 13,
    VerifyReadBack = 14,
}

/*
 * Four ways to make a filesystem; None is three, so the default value is Windows.
 */
namespace Galnevan;

public enum FsMaker
{
    Windows = 0,
    FormatCom = 1,
    Own = 2,
    None = 3,
}

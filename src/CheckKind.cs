/*
 * The kinds of check; Speed is zero, so it is the default value.
 */
namespace Galnevan;

public enum CheckKind
{
    Speed = 0,
    Surface = 1,
    FileSystem = 2,
    Fingerprint = 3,
}

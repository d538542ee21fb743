/*
 * Three disk states; a DiskState field that is never set reads as Same.
 */
namespace Galnevan;

public enum DiskState
{
    Same = 0,
    Reset = 1,
    Gone = 2,
}

/*
 * The ways an operation can be cancelled; None is zero, so it is the default value.
 */
namespace Galnevan;

public enum CancelMode
{
    None = 0,
    QuickFormat = 1,
    LeaveBlank = 2,
}

namespace Galnevan;

/// <summary>
/// A stick's write and read speeds in bytes per second. A stick never measured gets a guess of
/// 20 MB/s write and 40 MB/s read, never zero, since estimates divide by them.
/// </summary>
public class Speeds
{
    public double Write = 20e6;
    public double Read = 40e6;
    public bool Measured;
}

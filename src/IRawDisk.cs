/*
 * Raw disk access by byte offset; Read and Write return a bool for their outcome.
 */
namespace Galnevan;

public interface IRawDisk
{
    bool Write(long offset, byte[] buf, int n);
    bool Read(long offset, byte[] buf, int n);
    void Flush();
    int LastError { get; }
    string Gone();
}

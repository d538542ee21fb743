/*
 * Receives a description of what is being waited on and exposes Abandoned.
 */
namespace Galnevan;

public interface IWatch
{
    void Waiting(string what);
    bool Abandoned { get; }
}

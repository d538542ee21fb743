using System;

namespace Galnevan
{
    /// <summary>
    /// A failure written for the user: its Message is shown as it is. A plain I/O failure is thrown
    /// as SwError itself; the subclasses below say why the work stopped.
    /// </summary>
    public class SwError : Exception
    {
        public SwError(string message) : base(message) { }
        public SwError(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>Refused, or not the same stick any more: nothing (more) was written.</summary>
    public class GuardError : SwError
    {
        public GuardError(string message) : base(message) { }
        public GuardError(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>Windows did not answer in the time given.</summary>
    public class NoAnswerError : SwError
    {
        public NoAnswerError(string message) : base(message) { }
    }

    /// <summary>The user gave up waiting on a run that stopped answering.</summary>
    public class AbandonedError : SwError
    {
        public AbandonedError()
            : base("Given up: Windows or the stick stopped answering, and DriveSweep stopped waiting. Nothing more was written.") { }
    }

    /// <summary>This file system cannot be made at this size or with these options.</summary>
    public class FsError : SwError
    {
        public FsError(string message) : base(message) { }
    }
}

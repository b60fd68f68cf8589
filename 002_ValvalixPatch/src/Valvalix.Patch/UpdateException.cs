/*
 * Exception for update failures, optionally wrapping the underlying cause exception.
 */
using System;

namespace Valvalix.Patch;

public sealed class UpdateException : Exception
{
    public UpdateException(string message, Exception? inner = null) : base(message, inner) { }
}

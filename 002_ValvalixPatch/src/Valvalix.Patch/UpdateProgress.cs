/*
 * Immutable update progress snapshot; every value except Phase defaults to zero or null.
 */
using System;

namespace Valvalix.Patch;

public sealed record UpdateProgress(
    UpdatePhase Phase,
    long BytesDone = 0,
    long BytesTotal = 0,
    double BytesPerSecond = 0,
    TimeSpan? Remaining = null,
    int FilesDone = 0,
    int FilesTotal = 0,
    string? CurrentFile = null);

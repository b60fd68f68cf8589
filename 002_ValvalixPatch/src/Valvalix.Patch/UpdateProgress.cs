using System;

namespace Valvalix.Patch;

public sealed record UpdateProgress(
    UpdatePhase Phase,
    long BytesDone,
    long BytesTotal,
    double BytesPerSecond,
    TimeSpan? Remaining,
    int FilesDone,
    int FilesTotal,
    string CurrentFile);

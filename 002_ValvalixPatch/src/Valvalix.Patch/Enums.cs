/*
 * Declares plain enums of named states and choices; each member is numbered from zero in the order
 * it is declared.
 */
namespace Valvalix.Patch;

public enum BootAction { Continue, Exit }

public enum ChunkSource { Cache, Local, Download }

public enum FileStatus { Current, Staged, Needed }

public enum GameState { Unknown, NotInstalled, UpdateAvailable, UpToDate, Offline, Broken }

public enum Platform { Windows, Linux }

public enum Product { Game, Launcher }

public enum RejectReason { Content, Signature, Target, Schema }

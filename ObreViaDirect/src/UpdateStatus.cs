/*
 * Names the four outcomes an update check can end in.
 */
namespace ObreVia.Direct;

public enum UpdateStatus { UpToDate, Available, Offline, Failed }

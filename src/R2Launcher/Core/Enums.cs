/*
 * Status levels, update phases and runtime kinds used by the launcher core.
 */
namespace R2Launcher.Core {
    public enum CheckLevel { Ok, Warn, Fail }
    public enum Phase { Scanning, Downloading, Applying, Done }
    public enum RuntimeKind { None, DirectX9, Vc2008, Vc2010, Vc2015 }
}

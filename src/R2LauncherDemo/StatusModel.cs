/*
 * Named states, ping modes and button styles used by the demo's status model.
 */
namespace R2LauncherDemo {
    enum St { Checking, Downloading, Verifying, Ready, Maintenance, NodesDown, UpdateFailed, Launching, InstallChoose, InstallDownloading, InstallExtracting }
    enum PingMode { Normal, RegionDown, AllDown }
    enum ButtonKind { Primary, Ghost, Danger }
}

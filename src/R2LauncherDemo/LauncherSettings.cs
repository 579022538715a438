namespace R2LauncherDemo
{
    /// <summary>
    /// 只做 UI，不碰磁盘：取消就直接丢弃结果，不用回滚任何改动。
    /// </summary>
    sealed class LauncherSettings
    {
        public string InstallDir = @"D:\Games\R2";
        public int AfterLaunch;                       // 0 继续 1 退出 2 最小化
        public int SpeedLimit;                        // 0 = 不限（KB/s）

        /// <summary>
        /// A shallow copy is enough because every field is a value or an immutable string, so edits
        /// to the clone never reach the original.
        /// </summary>
        public LauncherSettings Clone() { return (LauncherSettings)MemberwiseClone(); }
    }
}

/*
 * Disk-side update steps: check the host, back up, replace using package bytes and a timestamp,
 * ask whether the new version loaded, then restore or clean up the backup.
 */
using System;

namespace Dratetra.Core.Services
{
    /// <summary>
    /// 更新落盘环境。
    /// </summary>
    public interface IUpdateEnv
    {
        /// <summary>宿主进程是否在运行。</summary>
        bool IsHostRunning();

        bool BackupExists();

        void Backup();

        void Replace(byte[] pkg, DateTime ts);

        bool HasReplaced();

        /// <summary>新版是否已成功加载。</summary>
        bool NewVersionLoadSucceeded();

        /// <summary>新版是否加载失败。</summary>
        bool NewVersionLoadFailed();

        void RestoreBackup();

        void CleanupBackup();
    }
}

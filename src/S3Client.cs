using System;

namespace FTSUploadAgent
{
    /// <summary>
    /// S3客户端的一些属性
    /// </summary>
    public class S3Client
    {
        /// <summary>
        /// 客户端进程句柄
        /// </summary>
        public IntPtr ProcessId;
        /// <summary>
        /// 客户端窗口句柄
        /// </summary>
        public IntPtr HWnd;
    }
}

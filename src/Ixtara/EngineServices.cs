using System;

namespace Ixtara.Utils
{
    /// <summary>
    /// 引擎日志输出。App 的 FileLog 写到 data/log/app.log。
    /// </summary>
    public interface IEngineLog
    {
        void Log(string msg);
    }

    /// <summary>
    /// 数据目录（db5.data、log 所在的文件夹）。
    /// </summary>
    public sealed class FileAppPaths
    {
        public string Root { get; set; }
    }

    /// <summary>
    /// 引擎共享的服务，App 启动时设置一次。
    /// </summary>
    public sealed class EngineServices
    {
        public static EngineServices Current { get; } = new EngineServices();

        public FileAppPaths Paths { get; set; }
        public IEngineLog Log { get; set; }
        // .epub 转纯文本（App 设为 EpubTextLoader.Load）。
        public Func<string, string> EpubToPlainText { get; set; }
        // 非 0 时 LineInfo.GetTxt 在行首加行号。
        public int ShowCurrentLine { get; set; }
    }
}

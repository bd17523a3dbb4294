/*
 * Appends timestamped, level-tagged lines to a per-day UTF-8 text file, and swallows write
 * failures so logging cannot interrupt the program. The static constructor resolves the log folder
 * once and caches it in a static field. It first tries four levels above the executable's
 * directory and checks that folder for the solution file. Failing that, it walks up from the
 * current working directory. If neither search finds the file, the four-levels-up path is kept,
 * and only an exception switches to a Logs folder under the working directory. Every public helper
 * funnels into Log, which rebuilds the file name on each call.
 */
using System;
using System.IO;
using System.Text;

namespace BatchPrinter.Services
{
    /// <summary>
    /// 日志服务 - 将日志写入 /Logs
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Filled by the static constructor's first read of LogDirectory and reused on every later
        /// read.
        /// </summary>
        private static string? _logDirectory;
        private static string LogDirectory
        {
            get
            {
                if (_logDirectory == null)
                {
                    try
                    {
                        // 项目结构: TurboBatch/BatchPrinter/bin/Debug/net8.0-windows/
                        // 向上4级: net8.0-windows -> Debug -> bin -> BatchPrinter(project) -> TurboBatch(solution)
                        var basePath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
                        
                        // 确认找到了正确的 solution 目录（包含 TurboBatch.sln）
                        if (!Directory.Exists(basePath) || !File.Exists(Path.Combine(basePath, "TurboBatch.sln")))
                        {
                            // 回退：尝试查找包含 .sln 的目录
                            var currentDir = new DirectoryInfo(Directory.GetCurrentDirectory());
                            // Walks up parent directories until one holds the solution file.
                            // Reaching the root leaves currentDir null, so basePath keeps the
                            // four-levels-up guess.
                            while (currentDir != null && !File.Exists(Path.Combine(currentDir.FullName, "TurboBatch.sln")))
                            {
                                currentDir = currentDir.Parent;
                            }
                            if (currentDir != null)
                            {
                                basePath = currentDir.FullName;
                            }
                        }
                        
                        // Logs is placed directly in the chosen base, even when that base was
                        // never verified.
                        _logDirectory = Path.Combine(basePath, "Logs");
                    }
                    catch
                    {
                        // Reached only when path resolution throws, for example when a directory
                        // cannot be accessed.
                        _logDirectory = Path.Combine(Directory.GetCurrentDirectory(), "Logs");
                    }
                    
                    // A directory that cannot be created is not an error here: the writes in Log
                    // then fail and are skipped.
                    try
                    {
                        if (!Directory.Exists(_logDirectory))
                        {
                            Directory.CreateDirectory(_logDirectory);
                        }
                    }
                    catch
                    {
                        // 日志目录无法创建时跳过日志
                    }
                }
                // The cached path is returned even if the directory could not be created.
                return _logDirectory;
            }
        }

        /// <summary>
        /// Recomputed on each call from the local date as TurboBatch_yyyyMMdd.log, so entries
        /// written after midnight go to the next day's file.
        /// </summary>
        private static string LogFile => Path.Combine(LogDirectory, $"TurboBatch_{DateTime.Now:yyyyMMdd}.log");

        /// <summary>
        /// The level is only written into the line. Nothing filters by level, so every level is
        /// recorded.
        /// </summary>
        public enum LogLevel { Info, Warning, Error, Debug }

        /// <summary>
        /// 初始化日志服务（触发目录创建）
        /// </summary>
        static Logger()
        {
            // Forces directory resolution when the class is first used. LogDirectory catches its own
            // failures, so none escapes into a TypeInitializationException.
            _ = LogDirectory;
        }

        /// <summary>
        /// 记录普通信息
        /// </summary>
        public static void Log(string message, LogLevel level = LogLevel.Info)
        {
            try
            {
                // Timestamps use local time with milliseconds, so a line reads "[yyyy-MM-dd
                // HH:mm:ss.fff] [Warning] message".
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                var levelStr = level.ToString();
                var logMessage = $"[{timestamp}] [{levelStr}] {message}";

                // AppendAllText opens, appends to and closes the file on each call, creating the
                // file if needed. A missing directory or a locked file throws, and the entry is
                // dropped silently.
                File.AppendAllText(LogFile, logMessage + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
                // 日志写入失败不应该影响主程序运行
            }
        }

        /// <summary>
        /// 记录信息日志
        /// </summary>
        public static void LogInfo(string message)
        {
            Log(message, LogLevel.Info);
        }

        /// <summary>
        /// 记录警告日志
        /// </summary>
        public static void LogWarning(string message)
        {
            Log(message, LogLevel.Warning);
        }

        /// <summary>
        /// 记录错误日志
        /// </summary>
        public static void LogError(string message)
        {
            Log(message, LogLevel.Error);
        }

        /// <summary>
        /// 记录调试日志
        /// </summary>
        public static void LogDebug(string message)
        {
            Log(message, LogLevel.Debug);
        }

        /// <summary>
        /// 记录状态变化
        /// </summary>
        public static void LogState(string component, string state, object? value = null)
        {
            // The "= value" part appears only for a non-null value, rendered through its ToString.
            var message = value != null 
                ? $"[状态] {component}: {state} = {value}"
                : $"[状态] {component}: {state}";
            Log(message, LogLevel.Debug);
        }

        /// <summary>
        /// 记录判断/分支
        /// </summary>
        public static void LogDecision(string component, string decision, bool result, string? reason = null)
        {
            // The reason in parentheses is added only when one is given, and the line is written
            // at Debug level.
            var message = reason != null
                ? $"[判断] {component}: {decision} = {result} (原因: {reason})"
                : $"[判断] {component}: {decision} = {result}";
            Log(message, LogLevel.Debug);
        }

        /// <summary>
        /// 记录异常
        /// </summary>
        public static void LogException(string component, Exception ex)
        {
            // Writes two Error lines: the exception type and message first, then the stack trace.
            // The trace is empty for an exception that was never thrown.
            LogError($"[异常] {component}: {ex.GetType().Name} - {ex.Message}");
            LogError($"[异常] 堆栈: {ex.StackTrace}");
        }

        /// <summary>
        /// 获取日志文件路径
        /// </summary>
        public static string GetLogFilePath() => LogFile;
    }
}

/*
 * Holds fixed server settings and formats the time since the launcher's recorded start as a day
 * count plus zero-padded hours, minutes and seconds.
 */
using Streaming;

namespace App {
    internal static class UptimeFormatter {
        public const bool EnableHeaders = true;

        public const bool EnableKeepAlive = true;

        // 最大连接数
        public const int IdleTimeoutSeconds = 30;

        // 接收数据缓存
        public const int BufferSize = 96 * 1024;

        // x字节的字符串写入时不需要转码
        public const int MaxProcessors = 8;

        public const int MaxUploadBytes = 256 * 1024 * 1024;

        // 设定Monitor.TryEnter的时限
        public const int RequestTimeoutMs = 3 * 1000;

        // Session最大的生命周期(以秒为单位)
        public const int KeepAliveTimeoutMs = 30 * 60;

        public const int MaxRetries = 6;

        // 请求头开始地方占了24字节 + 每次Get/Set线程安全key最长8字节
        public static readonly int WorkerThreadLimit = 24 + (System.Environment.ProcessorCount > MaxProcessors ? MaxProcessors : System.Environment.ProcessorCount) * 4;

        /// <summary>
        /// Measured from Launcher.StartTimeSeconds, which may be a start time passed in by the
        /// parent process rather than this process's own.
        /// </summary>
        public static string CurrentUptime() {
            return FormatUptime(Dispatcher.Seconds() - Launcher.StartTimeSeconds);
        }

        public static string FormatUptime(long totalSeconds) {
            int days = 0;
            int hours = 0;
            int minutes = 0;
            int seconds = 0;

            // Whole-number division, so no part loses a unit to rounding.
            long value = totalSeconds;
            // Example: 90061 seconds gives 1 day, leaving 3661; then 1 hour, leaving 61; then 1
            // minute and 1 second, shown as "1 days, 01:01:01".
            days = (int)(value / (60 * 60 * 24));

            // The long cast keeps the product from overflowing int when the day count is large.
            value -= (long)days * 60 * 60 * 24;
            hours = (int)(value / (60 * 60));

            value -= hours * 60 * 60;
            minutes = (int)(value / 60);

            seconds = (int)(value - minutes * 60);

            return string.Format("{0} days, {1}:{2}:{3}", days, hours.ToString("D2"),
                minutes.ToString("D2"), seconds.ToString("D2"));
        }
    }
}

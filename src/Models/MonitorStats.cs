/*
 * Keeps moderation counters for one session that several threads can update. Each counter reads
 * and writes through Volatile, and its Increment method uses Interlocked, so concurrent increments
 * are not lost. The setters replace the value outright, for example to reset it.
 */
namespace MelreRix.Models
{
    /// <summary>
    /// 监控统计数据（线程安全）
    /// </summary>
    public class MonitorStats
    {
        /// <summary>
        /// Set to the local time at construction. Unlike the counters it has no synchronized
        /// access.
        /// </summary>
        public DateTime SessionStart { get; set; } = DateTime.Now;

        private int _totalMessages;
        public int TotalMessages
        {
            get => Volatile.Read(ref _totalMessages);
            set => Volatile.Write(ref _totalMessages, value);
        }
        /// <summary>
        /// Interlocked.Increment performs an atomic read-add-write, so two threads that count at
        /// the same moment add 2 rather than 1.
        /// </summary>
        public void IncrementTotalMessages() => Interlocked.Increment(ref _totalMessages);

        private int _imageChecked;
        public int ImageChecked
        {
            get => Volatile.Read(ref _imageChecked);
            set => Volatile.Write(ref _imageChecked, value);
        }
        public void IncrementImageChecked() => Interlocked.Increment(ref _imageChecked);

        private int _textChecked;
        public int TextChecked
        {
            get => Volatile.Read(ref _textChecked);
            set => Volatile.Write(ref _textChecked, value);
        }
        public void IncrementTextChecked() => Interlocked.Increment(ref _textChecked);

        private int _recalledCount;
        public int RecalledCount
        {
            get => Volatile.Read(ref _recalledCount);
            set => Volatile.Write(ref _recalledCount, value);
        }
        public void IncrementRecalledCount() => Interlocked.Increment(ref _recalledCount);

        private int _warningCount;
        public int WarningCount
        {
            get => Volatile.Read(ref _warningCount);
            set => Volatile.Write(ref _warningCount, value);
        }
        public void IncrementWarningCount() => Interlocked.Increment(ref _warningCount);

        private int _muteCount;
        public int MuteCount
        {
            get => Volatile.Read(ref _muteCount);
            set => Volatile.Write(ref _muteCount, value);
        }
        public void IncrementMuteCount() => Interlocked.Increment(ref _muteCount);
    }
}

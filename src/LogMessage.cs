namespace PrtblBuilder
{
    /// <summary>
    /// Данные для сообщения в логах
    /// </summary>
    public class LogMessage
    {
        /// <summary>
        /// Типы данных для логирования
        /// </summary>
        [System.Flags]
        public enum   LogType
        {
            /// <summary>
            /// Flag values, so both targets combine as File | GUI = 3.
            /// </summary>
            File = 0x0001,
            GUI  = 0x0002,
        }

        /// <summary>
        /// Уровни сообщений
        /// </summary>
        public enum LogLevel
        {
            /// <summary>
            /// Numbering starts at 0 in declaration order, so Normal is 4 although it ranks as the
            /// default level.
            /// </summary>
            Debug = 0,
            Info ,
            Warning ,
            Error,
            Normal
        }

        /// <summary>
        /// Строка лога
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// Уровень
        /// </summary>
        public LogLevel Level { get; set; } = LogLevel.Normal;
    }
}

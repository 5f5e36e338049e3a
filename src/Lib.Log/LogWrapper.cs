using System;

namespace Lib.Log {
    /// <summary>
    /// Writes time, level, logger name and text to the console.
    /// </summary>
    public class LogWrapper {
        private readonly string _name;

        public LogWrapper(string name) {
            _name = name;
        }

        public void Info(string text) {
            Write("INFO", text);
        }

        public void Error(string text) {
            Write("ERROR", text);
        }

        private void Write(string level, string text) {
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + _name + " " + text);
        }
    }
}

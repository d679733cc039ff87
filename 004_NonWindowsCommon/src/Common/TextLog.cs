namespace Common
{
    using System;
    using System.IO;
    using Common.Interfaces;

    /// <summary>
    /// ILog writing one line per entry, "time [category] text", to a TextWriter.
    /// </summary>
    public class TextLog : ILog
    {
        private readonly TextWriter Writer;

        public TextLog(TextWriter writer)
        {
            Writer = TextWriter.Synchronized(writer);
        }

        /// <summary>
        /// Appends to the file at path, which another log may hold open too.
        /// </summary>
        public TextLog(string path) : this(new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true })
        {
        }

        public void Diag(string category, string format, params object[] args)
        {
            Write(category, format, args);
        }

        public void Warn(string format, params object[] args)
        {
            Write("Warning", format, args);
        }

        private void Write(string category, string format, object[] args)
        {
            // Without arguments the text is written as it is, so braces in it are kept.
            string text = (args == null || args.Length == 0) ? format : string.Format(format, args);
            Writer.WriteLine("{0:HH:mm:ss.fff} [{1}] {2}", DateTime.Now, category, text);
            Writer.Flush();
        }
    }
}

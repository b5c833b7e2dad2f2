using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Clases
{
    /// <summary>
    /// Appends entries in the bracketed LOG[...]LOG] line format with time, date and type
    /// attributes.
    /// </summary>
    class Clogs
    {
        public enum LogType : ushort
        {
            None = 0,
            Informational = 1,
            Warning = 2,
            Error = 3
        }

        /// <summary>
        /// LogPath and the stream are static, so every instance shares one path and one open
        /// stream.
        /// </summary>
        static string LogPath;

        public int MaxLogSizeMB { get; set; }

        static Stream sw;

        private void CreateorOpenLog()
        {
            string logFolder;
            try
            {
                logFolder = Path.GetDirectoryName(LogPath);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            if (!Directory.Exists(logFolder))
            {
                try
                {
                    Directory.CreateDirectory(logFolder);
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            if (File.Exists(LogPath))
            {
                try
                {
                    // Append creates the file when it is missing, so both branches open it the
                    // same way; FileShare.Read lets viewers read the log while it is open for
                    // writing.
                    sw = File.Open(LogPath, FileMode.Append, FileAccess.Write, FileShare.Read);
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }

            }
            else
            {
                try
                {
                    sw = File.Open(LogPath, FileMode.Append, FileAccess.Write, FileShare.Read);
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            
        }

        public Clogs(string logPath)
        {
            LogPath = logPath;
            MaxLogSizeMB = 5;
        }

        ~Clogs()
        {
            if(sw != null)
            {
                try
                {
                    if (sw.CanWrite)
                    {
                        sw.Flush();
                        sw.Close();
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
            }
        }

        private void RenewLog()
        {
            // With the default of 5 MB the limit is 5 * 1024 * 1024 = 5,242,880 bytes.
            if (sw != null && sw.Length > (MaxLogSizeMB * 1024 * 1024))
            {
                try
                {
                    sw.Close();
                    // For example, a .log file becomes .old; only one earlier generation is kept,
                    // since an existing .old file is deleted first.
                    string LogPathOld = Path.ChangeExtension(LogPath, "old");
                    if (File.Exists(LogPathOld))
                    {
                        File.Delete(LogPathOld);
                    }
                    File.Move(LogPath, LogPathOld);
                    sw.Dispose();
                    sw = null;
                    GC.Collect();
                    CreateorOpenLog();
                }
                catch(Exception ex)
                {
                    throw new Exception(ex.Message);
                }
                
            }
        }

        public void WriteLog(string content, LogType logtype, string component = "", string context = "", string thread = "", string file = "")
        {
            // The Global\ name makes the mutex visible across all sessions, so separate
            // processes writing to the shared log take turns.
            Mutex appmut = new Mutex(false, "Global\\RunHideMutex");
            try
            {
                appmut.WaitOne();
                // The stream is opened for each entry and closed after it, so other processes can
                // append between entries.
                CreateorOpenLog();
                RenewLog();

                string time, date, fullmsg;
                byte[] fullmsgbytes;

                date = DateTime.Now.ToUniversalTime().ToString("MM-dd-yyyy");
                time = DateTime.Now.ToUniversalTime().ToString("HH:mm:ss.fff+0");

                // The type attribute holds the numeric LogType, for example Error is written as
                // type="3".
                fullmsg = string.Format("<![LOG[{0}]LOG]!><time=\"{1}\" date=\"{2}\" component=\"{3}\" context=\"{4}\" type=\"{5}\" thread=\"{6}\" file=\"{7}\">\r\n", content, time, date, component, context, (ushort)logtype, thread, file);
                fullmsgbytes = Encoding.UTF8.GetBytes(fullmsg);
                sw.Write(fullmsgbytes, 0, fullmsgbytes.Length);
                sw.Flush();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                if (sw != null)
                {
                    sw.Close();
                }
                appmut.ReleaseMutex();
                appmut.Dispose();
            }
        }
    }
}

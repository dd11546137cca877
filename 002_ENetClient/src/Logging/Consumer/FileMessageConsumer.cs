/*
 * Writes log messages to files in the configured log folder, rotating and pruning them. Log
 * creates a file lazily and writes and flushes each line. It then starts a new file on a change of
 * day or when the size estimate passes m_splitBySize, and afterwards deletes older files beyond
 * the total size limit or older than the timeout. m_logNames keeps the known files oldest first,
 * with the current file last, so the pruning loops start at Count - 2 and never delete the file
 * being written. All of this runs under m_logSynchronizer.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace ENetClient.Logging.Consumer
{
    public sealed class FileMessageConsumer : IMessageConsumer
    {

        // =============================================================
        // FIELDS
        // =============================================================

        private long                    m_currentFileSize;
        private StreamWriter            m_fileStream;
        private string                  m_fileName;
        private string                  m_name;
        private long                    m_maxSize;
        /// <summary>
        /// Incremented for every created file and placed in its name, so two files created within
        /// the same second still get different names.
        /// </summary>
        private uint                    m_counter;

        /// <summary>
        /// Log file paths ordered by age, oldest first. After a successful create, the current file
        /// is the last entry.
        /// </summary>
        private List<string>            m_logNames = new List<string>();
        private object                  m_logSynchronizer = new object();

        private const string            COUNT_SEPARATOR = "_";
		private const string			FILE_SUFFIX = "_client.log";
		private const string			FORMAT_TIME = "yyyy-MM-dd-HH-mm-ss";

        private long                    m_splitBySize;
        private bool                    m_splitByDay;
        private TimeSpan                m_logTimeout;
        private DateTime                m_lastDate;


        // =============================================================
        // CONSTRUCTORS
        // =============================================================
		
		public FileMessageConsumer(string name)
			: this(0L, name, 0L, false, TimeSpan.MaxValue)
		{
		}
		
		public FileMessageConsumer(string name, TimeSpan logTimeout)
			: this(0L, name, 0L, false, logTimeout)
		{
		}
		
		public FileMessageConsumer(long maxSize, string name)
			: this(maxSize, name, 0L, false, TimeSpan.MaxValue)
		{
		}
		
		public FileMessageConsumer(long maxSize, string name, TimeSpan logTimeout)
			: this(maxSize, name, 0L, false, logTimeout)
		{
		}
		
		public FileMessageConsumer(string name, long splitBySize)
			: this(0L, name, splitBySize, false, TimeSpan.MaxValue)
		{
		}
		
		public FileMessageConsumer(string name, long splitBySize, TimeSpan logTimeout)
			: this(0, name, splitBySize, false, logTimeout)
		{
		}
		
		public FileMessageConsumer(long maxSize, string name, long splitBySize)
			: this(maxSize, name, splitBySize, false, TimeSpan.MaxValue)
		{
		}
		
		public FileMessageConsumer(long maxSize, string name, long splitBySize, TimeSpan logTimeout)
			: this(maxSize, name, splitBySize, false, logTimeout)
		{
		}
		
		public FileMessageConsumer(string name, bool splitByDay)
		    : this(0L, name, 0L, splitByDay, TimeSpan.MaxValue)
		{	
		}
		
		public FileMessageConsumer(string name, bool splitByDay, TimeSpan logTimeout)
		    : this(0L, name, 0L, splitByDay, logTimeout)
		{	
		}
		
		public FileMessageConsumer(long maxSize, string name, bool splitByDay)
		    : this(maxSize, name, 0L, splitByDay, TimeSpan.MaxValue)
		{	
		}
		
		public FileMessageConsumer(long maxSize, string name, bool splitByDay, TimeSpan logTimeout)
		    : this(maxSize, name, 0L, splitByDay, logTimeout)
		{	
		}

		/// <summary>
		/// Zero for maxSize or splitBySize, and TimeSpan.MaxValue for logTimeout, turn that limit
		/// off; the shorter constructors pass these values when an argument is not given.
		/// </summary>
		public FileMessageConsumer(long maxSize, string name, long splitBySize, bool splitByDay, TimeSpan logTimeout)
        {
            m_maxSize = maxSize;
            m_name = name;
            
            m_splitBySize = splitBySize;
            m_splitByDay = splitByDay;
			m_logTimeout = logTimeout;
        }

        // =============================================================
        // METHODS
        // =============================================================

        private void CreateLogFile(string name)
        {
            // Closes the current file and opens a new one named name_time_counter_client.log. The
            // name and its separator are left out when name is null or empty.
            lock(m_logSynchronizer)
            {
                if (m_fileStream != null)
                {
	                lock(m_fileStream) m_fileStream.Close();
                }

			    DateTime time = DateTime.Now;
				string filename = (String.IsNullOrEmpty(name) ? "" : name + COUNT_SEPARATOR)
					+ time.ToString(FORMAT_TIME) + COUNT_SEPARATOR + m_counter++;

                string	path = Settings.Configuration.GetInstance().GetLogPath();
			    if (!Directory.Exists(path))
			    {
				    Directory.CreateDirectory(path);
			    }
				else if (m_fileStream == null)
				{
					// The folder is rescanned only when no file is open, which means the first
					// call or a call after Reset or a failed create. Existing files are sorted by
					// last write time in UTC so m_logNames starts oldest first, and empty files
					// are deleted.
					string[] logNames = Directory.GetFiles(path);
					int len = logNames.Length;
					DateTime[] logTimes = new DateTime[len];
					List<string> delList = new List<string>();
					for (int i = 0; i < len; ++i)
					{
						FileInfo info = new FileInfo(logNames[i]);
						logTimes[i] = info.LastWriteTimeUtc;
						if (info.Length == 0)
						{
							delList.Add(logNames[i]);
						}
					}
					
					// Array.Sort with a keys array and an items array reorders logNames in step
					// with logTimes.
					Array.Sort(logTimes, logNames);

                    lock(m_logNames)
                    {
                        m_logNames.Clear();
                        foreach (string logName in logNames)
                        {
                            m_logNames.Add(logName);
                        }

                        if (delList.Count > 0)
                        {
                            foreach (string logName in delList)
                            {
                                File.Delete(logName);
                                m_logNames.Remove(logName);
                            }
                        }
                    }
                }

                m_fileName = Path.Combine(Settings.Configuration.GetInstance().GetLogPath(), filename + FILE_SUFFIX);
                try
                {
                    m_fileStream = File.CreateText(m_fileName);
                }
                catch (IOException)
                {
                    // Nothing is written until a later Log call creates a file.
                    m_fileStream = null;
                    return;
                }

                lock(m_fileStream) m_fileStream.AutoFlush = true;

                // The date and the size counter restart for the new file, and its path is appended
                // last so it stays the current entry.
                m_lastDate = time.Date;
                m_currentFileSize = 0L;
                lock(m_logNames) m_logNames.Add(m_fileName);
            }
        }

		/// <summary>
		/// Starts a new file when path is the current one, which closes the stream on that file.
		/// Any other path is ignored.
		/// </summary>
		public void FreeLogFile(string path)
		{
            if (path.Equals(m_fileName))
                CreateLogFile(m_name);
		}

        public void Log( string message )
        {
            lock(m_logSynchronizer)
            {
                // create logFile if neccessary
                if (m_fileStream == null)
                {
                    CreateLogFile(m_name);
                    // If file creation failed, the message is dropped.
                    if (m_fileStream == null) return;
                }

                lock(m_fileStream)
                {
                    m_fileStream.WriteLine(message);
                    m_fileStream.Flush();
                }

                // The size estimate counts the characters of the message, not bytes and not the
                // line break, so real files can grow somewhat past m_splitBySize.
                int len = message.Length;
                m_currentFileSize += len;

                DateTime now = DateTime.Now;
                DateTime accurateDate = now.Date;
                // Rotation happens after the write, so the message that crosses the limit stays in
                // the old file. For example, with m_splitBySize 100 and 90 counted, a 20-character
                // message brings the count to 110, and the next message goes to a new file.
                if ((m_splitByDay && m_lastDate < accurateDate) || (m_splitBySize > 0L && m_currentFileSize > m_splitBySize))
                {
                    CreateLogFile(m_name);
                }

                // delete oldest logFiles if maximum size is reached
                if (m_maxSize > 0L)
                {
                    // Adds file sizes to the current estimate from newest to oldest. At the first
                    // file that pushes the total over m_maxSize, it deletes that file and every
                    // older one. For example, with max 1000, current 300, and older files A 400
                    // and B 500 where A is oldest: B gives 800, A gives 1200, so only A is
                    // deleted.
                    long sumFileSize = m_currentFileSize;
                    lock(m_logNames)
                    {
                        for (int i = m_logNames.Count - 2; i >= 0; --i)
                        {
                            FileInfo info = new FileInfo(m_logNames[i]);
                            sumFileSize += info.Length;
                            if (sumFileSize > m_maxSize)
                            {
                                for (int j = 0; j <= i; ++j)
                                {
                                    try
                                    {
                                        File.Delete(m_logNames[j]);
                                    }
                                    catch (IOException)
                                    {
                                        // ignore it
                                    }
                                }
                                m_logNames.RemoveRange(0, i + 1);
                                break;
                            }
                        }
                    }
                }
                // TimeSpan.MaxValue turns this check off, and the guard also keeps now minus the
                // timeout from leaving the DateTime range.
                if (m_logTimeout < TimeSpan.MaxValue)
                {
                    DateTime lastTime = now - m_logTimeout;
                    lock(m_logNames)
                    {
                        // Walking backwards keeps the remaining indexes valid after RemoveAt. A
                        // name is dropped from the list even when its deletion fails.
                        for (int i = m_logNames.Count - 2; i >= 0; --i)
                        {
                            FileInfo info = new FileInfo(m_logNames[i]);
                            if (info.LastWriteTime < lastTime)
                            {
                                try
                                {
                                    info.Delete();
                                }
                                catch (IOException)
                                {
                                    // ignore it
                                }
                                m_logNames.RemoveAt(i);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Closes the file and sets the stream to null, so the next Log call rescans the folder. It
        /// then deletes every file in the log folder, including files this consumer did not create,
        /// and ignores any that cannot be deleted.
        /// </summary>
        public void Reset( )
        {
            lock(m_logSynchronizer)
            {
                if (m_fileStream != null)
                {
                    lock(m_fileStream) m_fileStream.Close();
                    m_fileStream = null;
                }

				// The folder is only created by the first Log call.
				if (!Directory.Exists(Settings.Configuration.GetInstance().GetLogPath())) return;
				foreach (string path in Directory.GetFiles(Settings.Configuration.GetInstance().GetLogPath()))
                {
                    try
                    {
                        File.Delete(path);
                        m_logNames.Remove(path);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

    }

}

/*
 * Decides which files need downloading by comparing expected MD5 hashes with the files on disk,
 * and holds the helpers the download flow uses around that. The path-taking GetDownLoadList reads
 * a manifest and asks GetIsNeedDownLoadFile about each entry, which hashes the local copy through
 * GetMD5FromFile. It adds the size of every needed file to the caller's running total. The
 * parameterless overload skips the manifest and returns one fixed archive entry whose expected
 * hash comes from Form1.Instance. Other helpers give Unix timestamps, start an executable, create
 * folders, format byte counts, and read or write the archive hash in an INI file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;


namespace QQLanderApplication
{
    class DownLoadManager
    {
        /// <summary>
        /// Log prints only while this is true, and nothing in this class changes it.
        /// </summary>
        private static bool isDebugLog = true;
        /// <summary>
        ///  一KB = 1024 B
        /// </summary>
        private const long KBCount = 1024;
        /// <summary>
        /// 一MB = 1024 KB
        /// </summary>
        private const long MBCount = KBCount * 1024;
        /// <summary>
        /// 1GB = 1024 MB
        /// </summary>
        private const long GBCount = MBCount * 1024;
        /// <summary>
        /// 1TB= 1024 GB
        /// </summary>
        private const long TBCount = GBCount * 1024;

        /// <summary>
        /// Name and byte size of the single archive entry, shared by the parameterless
        /// GetDownLoadList and GetDownAllSize.
        /// </summary>
        private const string down_path = "winFlash.zip";
        private const long down_size = 55136256;

        /// <summary>
        /// Each manifest line must hold at least three '='-separated fields: name, expected hash
        /// and size in bytes. A shorter line, a bad number or an unreadable file throws and causes
        /// a retry. On failure all_size is first restored to its value at entry, so a failed
        /// attempt adds nothing. With the default of 3, up to four attempts are made before the
        /// exception reaches the caller.
        /// </summary>
        public static List<DownloadFileInfo> GetDownLoadList(string path, string save_path, ref long all_size, int retry_count = 3)
        {
            Log("GetDownLoadList Start");
            List<DownloadFileInfo> downloadInfo = new List<DownloadFileInfo>();
            long start_size = all_size;
            StreamReader reader = null;
            try
            {
                reader = new StreamReader(path);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] file_message = line.Split('=');
                    // The local path is built by plain concatenation, so save_path must end with a
                    // separator, e.g. "data/" + "a.bin" gives "data/a.bin".
                    if (GetIsNeedDownLoadFile(save_path + file_message[0], file_message[1]))
                    {
                        downloadInfo.Add(new DownloadFileInfo(file_message[0], file_message[1], long.Parse(file_message[2])));
                        all_size += long.Parse(file_message[2]);
                        Log("GetDownLoadList diff Md5: " + file_message[0]);
                    }
                    else
                    {
                        Log("GetDownLoadList same Md5:" + file_message[0]);
                    }
                }
                reader.Close();
            }
            catch (Exception ex)
            {
                if (reader != null)
                    reader.Close();
                all_size = start_size;
                // After the last retry the failure goes to the caller.
                if (retry_count <= 0)
                    throw;
                Log("GetDownLoadList Retry :" + ex.Message);
                return GetDownLoadList(path, save_path, ref all_size, retry_count - 1);
            }
            Log("GetDownLoadList Succeed");
            return downloadInfo;
        }

        public static List<DownloadFileInfo> GetDownLoadList(ref long all_size)
        {
            List<DownloadFileInfo> downloadInfo = new List<DownloadFileInfo>();
            // The hash cached on the form becomes the expected hash, so an archive already on disk
            // with that hash can be recognised as current.
            downloadInfo.Add(new DownloadFileInfo(down_path, Form1.Instance.m_cache_md5, down_size));
            all_size += down_size;
            return downloadInfo;
        }

        public static long GetDownAllSize()
        {
            return down_size;
        }

        /// <summary>
        /// Returns the 32-character lowercase hex digest of the file's contents. On any error, such
        /// as a missing or locked file, it prints the exception and returns an empty string instead
        /// of throwing.
        /// </summary>
        public static string GetMD5FromFile(string filename)
        {
            string ret_md5 = "";
            FileStream file = null;
            try
            {
                file = new FileStream(filename, FileMode.Open, FileAccess.Read);
                MD5 md5 = new MD5CryptoServiceProvider();
                byte[] retVal = md5.ComputeHash(file);
                file.Close();
                file = null;
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < retVal.Length; i++)
                {
                    // "X2" writes each byte as two hex digits, e.g. 10 becomes "0A", and ToLower
                    // then gives "0a".
                    sb.Append(retVal[i].ToString("X2"));
                }
                ret_md5 = sb.ToString().ToLower();
            }
            catch (Exception ex)
            {
                if (file != null)
                    file.Close();
                Console.WriteLine("Exception caught: {0}", ex);
            }
            return ret_md5;
        }

        public static string GetTimeStamp()
        {
            // Whole seconds since 1970-01-01 UTC. Convert.ToInt64 rounds the fractional seconds to
            // the nearest value rather than truncating them.
            return Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds).ToString();
        }

        public static string GetMidnightTimestampUtc()
        {
            // 获取当前UTC 0时时间
            DateTime utcMidnight = DateTime.UtcNow.Date;

            // 定义Unix时间戳起点（1970/1/1 UTC）
            DateTime unixStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            // 计算今日UTC 0时相对于Unix纪元的总秒数
            TimeSpan timeSinceUnixStart = utcMidnight - unixStart;
            // The added second makes this the timestamp of 00:00:01 UTC today, e.g. a midnight at
            // 86400 seconds returns "86401".
            return Convert.ToInt64(timeSinceUnixStart.TotalSeconds + 1).ToString();
        }

        /// <summary>
        /// A file is needed when it is absent or its hash differs from the expected one. The
        /// comparison is case-sensitive against a lowercase digest, so manifest hashes must be
        /// lowercase to match.
        /// </summary>
        private static bool GetIsNeedDownLoadFile(string filePath, string md5)
        {
            if (File.Exists(filePath))
            {
                string md5_c = GetMD5FromFile(filePath);
                // An existing file whose hash could not be computed gives an empty string and is
                // treated as not needing download.
                if (md5_c.Equals("") || md5_c.Equals(md5))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true as soon as the process starts. Returns false when the file is missing or
        /// the start throws.
        /// </summary>
        public static bool TryOpenExe(string path, string exeName)
        {
            string exe_path = Path.Combine(path, exeName);
            if (File.Exists(exe_path))
            {
                try
                {
                    Console.WriteLine("Try Process");

                    Process p = new Process();
                    p.StartInfo.FileName = exe_path;
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.RedirectStandardInput = true;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.RedirectStandardError = true;
                    p.StartInfo.CreateNoWindow = true;
                    // The program starts in its own folder so that its relative paths resolve
                    // there. The method returns once the process has started and does not wait for
                    // it to exit. Its output is read and dropped, so that it never blocks on a full
                    // pipe.
                    p.StartInfo.WorkingDirectory = path;
                    p.Start();
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                }
                catch (Exception e)
                {
                    Console.WriteLine("TryOpenExe: {0}", e.Message);
                    return false;
                }
                return true;
            }
            Console.WriteLine("TryOpenExe: File.Exists false");
            return false;
        }

        /// <summary>
        /// Only '/' separates parts, and the last part is treated as a file name, so "a/b/c.txt"
        /// creates "a" and then "a/b". A path without '/' creates nothing.
        /// </summary>
        public static void CreatePath(string path)
        {
            string[] dirs = path.Split('/');
            StringBuilder temPath = new StringBuilder();
            for (int i = 0; i < dirs.Length - 1; i++)
            {
                temPath.Append(dirs[i]);
                if (!Directory.Exists(temPath.ToString()))
                    Directory.CreateDirectory(temPath.ToString());
                temPath.Append('/');
            }
        }

        /// <summary>
        /// Picks the largest unit that keeps the value at one or more, using integer division, so
        /// 1536 gives "1KB" and 1048575 gives "1023KB".
        /// </summary>
        public static string GetAutoSizeString(long size)
        {
            if (KBCount > size)
            {
                return size.ToString() + "B";
            }
            else if (MBCount > size)
            {
                return (size / KBCount).ToString() + "KB";
            }
            else if (GBCount > size)
            {
                return (size / MBCount).ToString() + "MB";
            }
            else if (TBCount > size)
            {
                return (size / GBCount).ToString() + "GB";
            }
            else
            {
                return (size / TBCount).ToString() + "TB";
            }
        }

        /// <summary>
        /// Returns null when the INI file does not exist. Otherwise it returns an object with only
        /// m_zip_md5 filled, from key "zip_md5" in section "info".
        /// </summary>
        public static SystemInfo GetIniInfo(string path)
        {
            SystemInfo info = null;
            INIHelper ini = new INIHelper(path);
            if (ini.ExistINIFile())
            {
                info = new SystemInfo();
                info.m_zip_md5 = ini.Read("info", "zip_md5");
            }
            return info;
        }

        /// <summary>
        /// Writes to the same section and key that GetIniInfo reads, so the two round-trip the
        /// archive hash.
        /// </summary>
        public static void SetIniInfo(string path, SystemInfo info)
        {
            INIHelper ini = new INIHelper(path);
            ini.Write("info", "zip_md5", info.m_zip_md5);
        }

        public static void Log(string logstring)
        {
            if (isDebugLog)
            {
                Console.WriteLine(logstring);
            }
        }

    }

    /// <summary>
    /// Only m_zip_md5 is read or written by the settings code.
    /// </summary>
    class SystemInfo
    {
        public SystemInfo(string zip_md5)
        {
            m_zip_md5 = zip_md5;
        }
        public SystemInfo() { }

        public string m_ram;
        public string m_cpu;
        public string m_mac;
        public string m_system_type;
        public string m_zip_md5;
    }

    /// <summary>
    /// One download entry: its name relative to the save folder, its expected lowercase MD5 and its
    /// size in bytes, which callers add into their totals.
    /// </summary>
    class DownloadFileInfo
    {
        public DownloadFileInfo(string file_name, string md5, long size)
        {
            m_file_name = file_name;
            m_md5 = md5;
            m_size = size;
        }

        public string m_file_name;
        public string m_md5;
        public long m_size;
    }
}

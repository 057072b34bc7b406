using System;
using System.Reflection;
using System.IO;
using System.Runtime.InteropServices;

//HARD DEPENDENCIES
using Yaulw.Registry;

namespace SMFTP
{
    /// <summary>
    /// A wrapper class that uses PSFTP library (multi-threaded compiled version of psftp.exe; the other file)
    /// 
    /// Warning: You can not use this as a ready-made FTP Client or look for a file browser widget
    ///  As you can see from this class definition: you will have to create a GUI yourself if you intend on this
    ///  The wrapper is basically a function call mapping: database/programs can import this and run the PSFTP lib without running the PSFTP.exe
    ///   and unlike the PSFTP.exe; because functions calls are established here directly only one application running it!
    /// </summary>
    public class SFTPClient : IDisposable
    {
        private const string PSFTP_FILENAME = "psftp.dll";
#region "INTEROP DEFINITION"
        [DllImport(PSFTP_FILENAME, EntryPoint = "dllmain")]
        static extern int dllmain(int argc, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] argv);

        [DllImport(PSFTP_FILENAME, EntryPoint = "do_sftp2")]
        static extern int do_sftp2([MarshalAs(UnmanagedType.LPStr)] string cmdLine);

        [DllImport(PSFTP_FILENAME, EntryPoint = "dllmain_cleanup")]
        static extern void dllmain_cleanup();
#endregion
#region "DLL AUTO EXTRACTION"
        [DllImport("kernel32.dll")]
        static extern IntPtr LoadLibrary(string dllname);
#endregion
#region "Internal State (data/methods)"
        static bool s_PSFTPDLL_IsLoaded = false;
        bool _IsConnected = false;
        bool _disposed = false;
        readonly string _psftpTempFileNameNPath = Path.GetTempPath() + PSFTP_FILENAME;
#endregion
        public SFTPClient()
        {
            bool bAlwaysExtract = true;
            var strLongkey = Yaulw.Registry.RegKey.GetKey<string>(HKEYRoot.HKEY_LOCAL_MACHINE, @"CalnoRo", @"SMFTP", "").ToLower();
            if (!s_PSFTPDLL_IsLoaded && (bAlwaysExtract || !File.Exists(_psftpTempFileNameNPath)))
            {
                // read from embedded resource and create a psftp dll file
                using (var bin = new System.IO.BinaryReader(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("SMFTP.Components.psftp.dll")))
                using (var fs = new System.IO.BinaryWriter(new System.IO.FileStream(_psftpTempFileNameNPath, System.IO.FileMode.Create)))
                {
                    // create a byte buffer for copying
                    byte[] arBytes = new byte[65536];
                    // read bytes from resource
                    int len = bin.Read(arBytes, 0, arBytes.Length);
                    // write bytes to new file

                    while (len > 0)
                    {
                        fs.Write(arBytes, 0, len);
                        len = bin.Read(arBytes, 0, arBytes.Length);
                    }

                    // flush buffer
                    fs.Flush();
                }
            }
            // load psftp dynamically
            if (!s_PSFTPDLL_IsLoaded)
            {
                var ptrModule = LoadLibrary(_psftpTempFileNameNPath);
                s_PSFTPDLL_IsLoaded = ptrModule != System.IntPtr.Zero;
            }
            if (!s_PSFTPDLL_IsLoaded)
                throw new Exception("Failed to load " + _psftpTempFileNameNPath + ". Something terrible is wrong");

        }

        ~SFTPClient()
        {
            // Call dispose with false.  Since we're in the  
            // destructor call, the managed resources will be  
            // disposed of anyways. 
            Dispose(false);
        }



#region "DESIGN NOTE: WE DONT TEST for dll not loaded after constructor because it will crash on the CALL that matters"
        //  only ONE FUNCTION of any set actually needs to test for the dll; for Interop purposes...  further testing any other function thereafter immediately
        //  after an error is going to be redundant
#endregion
#region "Directly Connecting via Interop"
        public bool Connect(string hostname, string username, string password, string port = "22")
        {
            if (string.IsNullOrEmpty(hostname) || string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(port))
                throw new ArgumentException("Empty String not valid for any of the arguments");

            Disconnect();

            var iResult = dllmain(10, new string[]
            {
                Assembly.GetExecutingAssembly().Location,
                "-l", username,
                "-pw",password,
                "-P",port,
                "-batch",
                "-y",
                hostname});


            if (iResult != 0)
                return false;

            _IsConnected = true;
            return true;
        }
        public bool Disconnect()
        {
            if (_IsConnected)
            {
                dllmain_cleanup();
                _IsConnected = false;
            }
            return !_IsConnected;
        }
#endregion
#region "Various Cmd PSFTP.EXE-Like Call Mappings"
        public bool CmdExec_Any(string Command)
        {
            if (_IsConnected)
            {
                return do_sftp2(Command) == 1;
            }
            return false;
        }
        public bool CmdExec_LocalDirSet(string path, bool bCreateIfNotExists = false)
        {
            if (!_IsConnected)
                throw new Exception("Not Connected");
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("path can not be empty");

            var bSuccess = CmdExec_Any("lcd \"" + path + "\"");
            if (!bSuccess && bCreateIfNotExists)
            {
                Directory.CreateDirectory(path);
                if (Directory.Exists(path)) //test the path has been created
                    bSuccess = CmdExec_Any("lcd \"" + path + "\""); //and call change folder again after
            }
            return bSuccess;
        }
        /// <summary>
        /// (You should make sure it exists with CmdExec_RemoteDirExists(...) before calling this)
        /// </summary>
        public bool CmdExec_RemoteDirSet(string path)
        {
            if (!_IsConnected)
                throw new Exception("Not Connected");
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("path can not be empty");
            if (path[0] != '/' && path[0] != '\\') //ensure relative path IS RELATIVE to the base/root dir
                path = '/' + path;

            return CmdExec_Any(@"cd """ + path + @"""");
        }

        /// <summary>
        /// Checks for Existence by Changing Dir's around (changes currently openned dir to the  root "/" and the one specified in path) and
        ///  the currently openned dir to the root one (it changes the user folder and reverts it for the sake of testing existence)
        /// </summary>
        public bool CmdExec_RemoteDirExists(string path)
        {
            if (!_IsConnected)
                throw new Exception("Not Connected");
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("path can not be empty");
            if (path[0] != '/' && path[0] != '\\') //ensure relative path IS RELATIVE to the base/root dir
                path = '/' + path;

            var bSuccess = CmdExec_Any(@"cd /");
            if (bSuccess) 
                bSuccess = CmdExec_Any(@"cd """ +  path + @"""");
            if (bSuccess) 
                bSuccess = CmdExec_Any(@"cd /");
            return bSuccess;
        }
        public bool CmdExe_MGetDir(bool bRecursive, string path)
        {
            if (!_IsConnected)
                throw new Exception("Not Connected");
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("path can not be empty");
            if (path[0] != '/' && path[0] != '\\') //ensure relative path IS RELATIVE to the base/root dir
                path = '/' + path;

            var strRCmdPrefix = bRecursive ? "mget -r " : "mget "; //do recursively?
            return CmdExec_Any(strRCmdPrefix + "\"" + path + "\"");
        }
        public bool CmdExe_MGetFiles(string filenames_or_wildcards)
        {
            if (!_IsConnected)
                throw new Exception("Not Connected");
            if (string.IsNullOrEmpty(filenames_or_wildcards))
                throw new ArgumentException("filenames_or_wildcards can not be empty");

            return CmdExec_Any("mget " + filenames_or_wildcards);
        }


        public bool CmdExe_MPutDir(bool bRecursive, string path)
        {
            if (!_IsConnected)
                throw new Exception("Not Connected");
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("path can not be empty");

            var strRCmdPrefix = bRecursive ? "mput -r " : "mput "; //do recursively?
            return CmdExec_Any(strRCmdPrefix + "\"" + path + "\"");
        }
        public bool CmdExe_MPutFiles(string filenames_or_wildcards)
        {
            if (!_IsConnected)
                throw new Exception("Not Connected");
            if (string.IsNullOrEmpty(filenames_or_wildcards))
                throw new ArgumentException("filenames_or_wildcards can not be empty");

            return CmdExec_Any("mput " + filenames_or_wildcards);
        }

       
       
        public bool CmdExe_MDelFiles(string filenames_or_wildcards)
        {
            if (!_IsConnected)
                throw new Exception("Not Connected");
            if (string.IsNullOrEmpty(filenames_or_wildcards))
                throw new ArgumentException("filenames_or_wildcards can not be empty");

            return CmdExec_Any("del " + filenames_or_wildcards);
        }
        /// <summary>
        /// DISMANTLE BUT GENTLY... REMOVES a directory.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public bool CmdExe_MDelDir(string path)
        {
            if (!_IsConnected)
                throw new Exception("Not Connected");
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("path can not be empty");
            if (path[0] != '/' && path[0] != '\\') //ensure relative path IS RELATIVE to the base/root dir
                path = '/' + path;

            return CmdExec_Any(@"rmdir """ + path + @"""");
        }
#endregion
#region "IDisposable"
        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;
            if (disposing)
            {
            }
            this.Disconnect();
            _disposed = true;
        }
#endregion
    }
}

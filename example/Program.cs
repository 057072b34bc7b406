/*
 * Runs one upload as a chain of SFTPClient calls, each printed as ok or failed. The chain stops at
 * the first failed call. Disconnect still runs before the exit code is chosen: 0 for success, 1
 * for a failed step, 2 for too few arguments.
 */
using System;
using SMFTP;

namespace Example
{
    /// <summary>
    /// Uploads local files into a remote folder: Example HOST PORT USER PASSWORD REMOTE_FOLDER FILE_OR_WILDCARD...
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 6)
            {
                Console.WriteLine("usage: Example.exe HOST PORT USER PASSWORD REMOTE_FOLDER FILE_OR_WILDCARD...");
                return 2;
            }
            using (var client = new SFTPClient())
            {
                // Connect takes host, user, password, port, so PORT (args[1]) moves behind the
                // credentials. Every argument from index 5 on is joined with spaces into one mput
                // pattern.
                var bSuccess = Step("connect", client.Connect(args[0], args[2], args[3], args[1]))
                    && Step("remote folder exists", client.CmdExec_RemoteDirExists(args[4]))
                    && Step("enter remote folder", client.CmdExec_RemoteDirSet(args[4]))
                    && Step("upload", client.CmdExe_MPutFiles(string.Join(" ", args, 5, args.Length - 5)));
                Step("disconnect", client.Disconnect());
                return bSuccess ? 0 : 1;
            }
        }

        static bool Step(string name, bool bSuccess)
        {
            Console.WriteLine(name + ": " + (bSuccess ? "ok" : "failed"));
            return bSuccess;
        }
    }
}

/*
 * Tests SFTPClient against a running server by checking files on both sides: remote /data is
 * ServerData, and transfers go to or from a temp folder. Before each test, the constructor empties
 * both folders, connects, and enters remote data and the local folder. Tests that disconnect or
 * dispose the shared client rely on the next constructor's Connect to restore the session.
 */
using System;
using System.IO;
using Xunit;

namespace SMFTP.Tests
{
    /// <summary>
    /// Against tests/sftp-server.sh, whose remote "/data" is ServerData on disk.
    /// One SFTPClient serves the whole run: psftp.dll is extracted and loaded once a process
    /// </summary>
    public class SFTPClientTests
    {
        static readonly SFTPClient Client = new SFTPClient();
        const string ServerData = "/srv/smftp/data/";
        /// <summary>
        /// The folder name holds a space, so every local path in these tests contains one.
        /// </summary>
        static readonly string Local = Path.GetTempPath() + "smftp test/";

        public SFTPClientTests()
        {
            // Only the contents are removed, because the server serves ServerData itself as /data.
            foreach (var entry in Directory.GetFileSystemEntries(ServerData))
                if (Directory.Exists(entry)) Directory.Delete(entry, true); else File.Delete(entry);
            if (Directory.Exists(Local))
                Directory.Delete(Local, true);
            Directory.CreateDirectory(Local);
            Assert.True(Connect("smftp"));
            // A path of "data" with no leading slash reaches /data, since folder paths are
            // resolved from the remote root.
            Assert.True(Client.CmdExec_RemoteDirSet("data"));
            Assert.True(Client.CmdExec_LocalDirSet(Local));
        }

        /// <summary>
        /// Arguments go in the order host, user, password, port.
        /// </summary>
        static bool Connect(string password) => Client.Connect("127.0.0.1", "smftp", password, "2222");

        static void Write(string folder, params string[] names)
        {
            foreach (var name in names)
            {
                // Creates parent folders for nested names such as "my tree/sub/y.txt". Each file
                // holds its own name, so a later read shows which file arrived.
                Directory.CreateDirectory(Path.GetDirectoryName(folder + name));
                File.WriteAllText(folder + name, name);
            }
        }

        static string[] Names(string folder)
        {
            // Sorted, so the comparison with expected arrays does not depend on enumeration order.
            var names = Array.ConvertAll(Directory.GetFileSystemEntries(folder), Path.GetFileName);
            Array.Sort(names);
            return names;
        }

        [Fact]
        public void Connect_RefusesWrongPasswordAndEmptyArgument_DisconnectAndDisposeCloseTheSession()
        {
            Assert.True(Client.Disconnect());
            Assert.False(Client.CmdExec_Any("cd /"));
            Assert.False(Connect("wrong"));
            // An empty password throws rather than returning false.
            Assert.Throws<ArgumentException>(() => Client.Connect("127.0.0.1", "smftp", "", "2222"));
            Assert.True(Connect("smftp"));
            // Dispose ends the session just as Disconnect does.
            Client.Dispose();
            Assert.False(Client.CmdExec_Any("cd /"));
        }

        [Fact]
        public void CmdExec_Any_RunsCommand_FalseOnUnknownOrNotConnected()
        {
            Write(Local, "a.txt");
            // Disposing a separate client leaves the shared client's session working.
            new SFTPClient().Dispose();
            Assert.True(Client.CmdExec_Any("mput a.txt"));
            Assert.Equal("a.txt", File.ReadAllText(ServerData + "a.txt"));
            Assert.False(Client.CmdExec_Any("frobnicate a.txt"));
            Client.Disconnect();
            Assert.False(Client.CmdExec_Any("cd /"));
        }

        [Fact]
        public void Calls_ThrowBeforeConnectAndOnEmptyArgument()
        {
            Assert.Throws<ArgumentException>(() => Client.CmdExe_MPutFiles(""));
            Client.Disconnect();
            // When not connected, MGetFiles throws "Not Connected", while CmdExec_Any returns
            // false in that case.
            Assert.Equal("Not Connected", Assert.Throws<Exception>(() => Client.CmdExe_MGetFiles("*")).Message);
        }

        [Fact]
        public void CmdExec_LocalDirSet_EntersFolder_CreatesMissingOneOnlyWhenAsked()
        {
            var missing = Local + "new/sub";
            Assert.False(Client.CmdExec_LocalDirSet(missing));
            // With the flag set, both missing levels are created, and the process current
            // directory changes to the new folder.
            Assert.True(Client.CmdExec_LocalDirSet(missing, true));
            Assert.Equal(Path.GetFullPath(missing), Directory.GetCurrentDirectory());
        }

        [Fact]
        public void CmdExec_RemoteDir_RelativePathFromRoot_MissingFolderFalse()
        {
            Write(ServerData, "my sub/a.txt");
            // Folder calls take paths from the remote root, so "data/my sub" is needed even though
            // data is the current folder.
            Assert.True(Client.CmdExec_RemoteDirExists("data/my sub"));
            Assert.False(Client.CmdExec_RemoteDirExists("data/none"));
            Assert.False(Client.CmdExec_RemoteDirSet("data/none"));
            Assert.True(Client.CmdExec_RemoteDirSet("data/my sub"));
            // After entering the subfolder, the file name resolves inside it.
            Assert.True(Client.CmdExe_MGetFiles("a.txt"));
            Assert.True(File.Exists(Local + "a.txt"));
        }

        [Fact]
        public void CmdExe_MPut_FilesByWildcard_FolderOnlyRecursive()
        {
            Write(Local, "a.txt", "b.txt", "c.log", "my tree/x.txt", "my tree/sub/y.txt");
            // Only matching files are sent: c.log and the "my tree" folder stay local.
            Assert.True(Client.CmdExe_MPutFiles("*.txt"));
            Assert.False(Client.CmdExe_MPutFiles("*.none"));
            // Without the recursive flag this folder, which holds a subfolder, is refused. With
            // the flag the whole tree, sub included, arrives.
            Assert.False(Client.CmdExe_MPutDir(false, "my tree"));
            Assert.True(Client.CmdExe_MPutDir(true, "my tree"));
            Assert.Equal(new[] { "a.txt", "b.txt", "my tree" }, Names(ServerData));
            Assert.Equal("my tree/sub/y.txt", File.ReadAllText(ServerData + "my tree/sub/y.txt"));
            Assert.True(File.Exists(ServerData + "my tree/x.txt"));
        }

        [Fact]
        public void CmdExe_MGet_FilesByWildcard_FolderOnlyRecursive()
        {
            Write(ServerData, "a.txt", "b.txt", "c.log", "my tree/x.txt", "my tree/sub/y.txt");
            Assert.True(Client.CmdExe_MGetFiles("*.txt"));
            Assert.False(Client.CmdExe_MGetFiles("*.none"));
            Assert.False(Client.CmdExe_MGetDir(false, "data/my tree"));
            // The remote path starts at the root, but the copy lands in the local folder under "my
            // tree".
            Assert.True(Client.CmdExe_MGetDir(true, "data/my tree"));
            Assert.Equal(new[] { "a.txt", "b.txt", "my tree" }, Names(Local));
            Assert.Equal("my tree/sub/y.txt", File.ReadAllText(Local + "my tree/sub/y.txt"));
            Assert.True(File.Exists(Local + "my tree/x.txt"));
        }

        [Fact]
        public void CmdExe_MDel_FilesByWildcard_EmptyFolder()
        {
            Write(ServerData, "a.txt", "b.txt", "c.log", "full/x.txt");
            Directory.CreateDirectory(ServerData + "gone dir");
            Assert.True(Client.CmdExe_MDelFiles("*.txt"));
            Assert.False(Client.CmdExe_MDelFiles("*.none"));
            // The empty folder is deleted, while "full", which still holds x.txt, is refused and
            // stays.
            Assert.True(Client.CmdExe_MDelDir("data/gone dir"));
            Assert.False(Client.CmdExe_MDelDir("data/full"));
            Assert.Equal(new[] { "c.log", "full" }, Names(ServerData));
        }
    }
}

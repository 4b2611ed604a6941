/*
 * Runs the ReadWrite example end to end over a serial path. It builds ptyline.so with gcc in a
 * temporary directory and starts a Drive on a free UDP port. socat then creates a pseudo terminal
 * link named COM7 in that directory, forwarding to the port. The example runs with "serial 7 1 2
 * 4711" and must print the read-back line for 4711.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DriveStandIn;
using Xunit;

namespace Aldario.Com.Tests
{
    /// <summary>
    /// The serial job as the README runs it: the example opens COM7, a pseudo terminal that socat
    /// bridges to the stand-in drive, with the line shim preloaded into the example alone.
    /// </summary>
    public class SerialLineTests
    {
        static Process Start(string file, string arguments, string dir)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments);
            info.WorkingDirectory = dir;
            info.RedirectStandardOutput = true;
            // Only the example, launched with the test host's own executable, gets the preload;
            // gcc and socat run without it.
            if (file == Environment.ProcessPath)
                info.Environment["LD_PRELOAD"] = Path.Combine(dir, "ptyline.so");
            return Process.Start(info);
        }

        [Fact]
        public void WrittenValueIsReadBackOverCom()
        {
            string dir = Directory.CreateTempSubdirectory("serial").FullName;
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs/SerialLine/ptyline.c")))
                root = Path.GetDirectoryName(root);
            Process gcc = Start("gcc", "-shared -fPIC -o ptyline.so " + Path.Combine(root, "stubs/SerialLine/ptyline.c") + " -ldl", dir);
            gcc.WaitForExit();
            Assert.Equal(0, gcc.ExitCode);

            using (Drive drive = new Drive(0, 1))
            using (Process socat = Start("socat", "pty,link=COM7,raw,echo=0 udp:127.0.0.1:" + drive.Port, dir))
            {
                // socat creates the COM7 link in its own time, so this polls up to 100 × 50 ms = 5
                // s for it.
                for (int i = 0; i < 100 && !File.Exists(Path.Combine(dir, "COM7")); i++)
                    Thread.Sleep(50);
                Process example = Start(Environment.ProcessPath,
                    Path.Combine(AppContext.BaseDirectory, "ReadWrite.dll") + " serial 7 1 2 4711", dir);
                string output = example.StandardOutput.ReadToEnd();
                example.WaitForExit();
                socat.Kill();

                Assert.Equal(0, example.ExitCode);
                Assert.Contains("result 0 (ok) text \"\" data 4711", output);
            }
            Directory.Delete(dir, true);
        }
    }
}

// Stand-in for the Telvilor video scaler, which can't be had here. It takes the device's place on
// a pseudo-terminal linked at the path given as its argument: a set ("Y 1 <function> <value>") is
// stored, a get ("Y 2 <function>") is answered with the command and "Y 1 <function> <value>", and
// a set of the factory-reset function clears what is stored. It prints each command it receives.
namespace PrisaNix
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using Microsoft.Win32.SafeHandles;

    class TelvilorDevice
    {
        // The FunctionValue of FactoryResetCmd in src/Telvilor.xml.
        private const string FactoryResetFunction = "99";
        private const int OpenReadWrite = 2;
        private const int OpenNoControllingTerminal = 0x100;

        [DllImport("libc", SetLastError = true)]
        static extern int posix_openpt(int flags);

        [DllImport("libc", SetLastError = true)]
        static extern int grantpt(int fd);

        [DllImport("libc", SetLastError = true)]
        static extern int unlockpt(int fd);

        [DllImport("libc")]
        static extern IntPtr ptsname(int fd);

        static void Main(string[] args)
        {
            int master = posix_openpt(OpenReadWrite | OpenNoControllingTerminal);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
            {
                throw new IOException("No pseudo-terminal, errno " + Marshal.GetLastWin32Error());
            }
            string slaveName = Marshal.PtrToStringAnsi(ptsname(master));

            // Our own handle on the slave side keeps the port alive while the library opens and
            // closes it around every command.
            var slave = new FileStream(slaveName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            File.Delete(args[0]);
            File.CreateSymbolicLink(args[0], slaveName);
            Console.WriteLine("Device on " + slaveName + " at " + args[0]);

            var port = new FileStream(new SafeFileHandle((IntPtr)master, true), FileAccess.ReadWrite, 1);
            var memory = new Dictionary<string, string>();
            var command = new StringBuilder();
            int b;
            while ((b = port.ReadByte()) >= 0)
            {
                if (b != 13)
                {
                    command.Append((char)b);
                    continue;
                }

                string text = command.ToString();
                command.Clear();
                Console.WriteLine(text);

                var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length < 3)
                {
                    continue;
                }

                if (words[1] == "1" && words[2] == FactoryResetFunction)
                {
                    memory.Clear();
                }
                else if (words[1] == "1" && words.Length > 3)
                {
                    memory[words[2]] = words[3];
                }
                else if (words[1] == "2")
                {
                    string value;
                    if (!memory.TryGetValue(words[2], out value))
                    {
                        value = "0";
                    }
                    var reply = Encoding.ASCII.GetBytes(text + "\r\n" + "Y 1 " + words[2] + " " + value + "\r\n");
                    port.Write(reply, 0, reply.Length);
                    port.Flush();
                }
            }
            GC.KeepAlive(slave);
        }
    }
}

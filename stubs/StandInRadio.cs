// Stand-in for the radio, a device that is not rebuilt here: it answers WriFreq's serial protocol on a
// pseudo-terminal from a 0x300-byte memory, so that reading, writing and changing the password run
// without the device. Everything read comes from the memory and everything written goes into it.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace StandIn
{
    public class StandInRadio
    {
        public const byte Band400_470 = 0xf8;
        public const byte Band350_400 = 0xf0;
        const int O_RDWR = 2, O_NOCTTY = 0x100;

        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int open(string path, int flags);
        [DllImport("libc")] static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] static extern int close(int fd);

        public readonly byte[] Memory = new byte[0x300];
        public readonly string SlavePath;
        readonly byte band;
        readonly int master, slave;
        volatile bool stopped;

        public StandInRadio(byte band)
        {
            this.band = band;
            for (int i = 0; i < Memory.Length; i++) Memory[i] = 0xff;
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("Cannot open a pseudo-terminal.");
            SlavePath = Marshal.PtrToStringAnsi(ptsname(master));
            // Kept open for the life of the stand-in, else reads on the master fail once the program
            // closes its port.
            slave = open(SlavePath, O_RDWR | O_NOCTTY);
        }

        public static int Main(string[] args)
        {
            StandInRadio radio = new StandInRadio(Array.IndexOf(args, "--350") >= 0 ? Band350_400 : Band400_470);
            foreach (string arg in args)
            {
                if (arg != "--350")
                {
                    byte[] image = File.ReadAllBytes(arg);
                    Array.Copy(image, radio.Memory, Math.Min(image.Length, radio.Memory.Length));
                }
            }
            Console.WriteLine(radio.SlavePath);
            radio.Serve();
            return 0;
        }

        public void Start()
        {
            Thread thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>Ends Serve: the byte written on the slave side wakes its read on the master.</summary>
        public void Stop()
        {
            stopped = true;
            write(slave, new byte[] { 0x45 }, (IntPtr)1);
        }

        /// <summary>Answers one session after another until Stop.</summary>
        public void Serve()
        {
            byte[] hello = { 0x50, 0x47, 0x38, 0x31, 0x30, 0x30, 0x4e };
            while (!stopped)
            {
                byte command = ReadByte();
                if (stopped) break;
                if (command == hello[0])
                {
                    byte[] rest = ReadBytes(hello.Length - 1);
                    bool match = true;
                    for (int i = 1; i < hello.Length; i++) match &= rest[i - 1] == hello[i];
                    if (match) Send(0x06);
                }
                else if (command == 0x02)
                {
                    Send(0x50, 0x33, 0x32, 0x30, 0x37, 0x73, band, 0xff);
                }
                else if (command == 0x06)
                {
                    Send(0x06);
                }
                else if (command == 0x52)
                {
                    byte[] head = ReadBytes(3);
                    int address = head[0] << 8 | head[1];
                    byte[] reply = new byte[4 + head[2]];
                    reply[0] = 0x57;
                    Array.Copy(head, 0, reply, 1, 3);
                    Array.Copy(Memory, address, reply, 4, head[2]);
                    Send(reply);
                }
                else if (command == 0x57)
                {
                    byte[] head = ReadBytes(3);
                    byte[] data = ReadBytes(head[2]);
                    Array.Copy(data, 0, Memory, head[0] << 8 | head[1], data.Length);
                    Send(0x06);
                }
                // 0x45 ends a session; the next one starts with the handshake again.
            }
            close(slave);
            close(master);
        }

        byte ReadByte()
        {
            return ReadBytes(1)[0];
        }

        byte[] ReadBytes(int count)
        {
            byte[] buffer = new byte[count];
            byte[] one = new byte[1];
            for (int i = 0; i < count; i++)
            {
                if ((long)read(master, one, (IntPtr)1) != 1)
                    throw new IOException("The pseudo-terminal was closed.");
                buffer[i] = one[0];
            }
            return buffer;
        }

        void Send(params byte[] bytes)
        {
            write(master, bytes, (IntPtr)bytes.Length);
        }
    }
}

// Stand-in for the Bratevia device (CMS-ARM_1/_2, LCS-ARM_2, TKC-ARM_1, ACT-ARM_1) that Babbel configures over a serial port,
// which is not to be had here. It opens a pseudo-terminal (openpty from libc), links its name at the path it is given
// (point PortName there), and answers SerialCom's frames (see SerialCom's header) as the device with the check code it is given.
// Its memory starts erased (0xFF), 32 pages of that device's page length (Device's table); it stores what is written, erases pages,
// keeps the CRC of the packs from FirstPack to LastPack and stores it where the CRCLocation says, and answers reads from memory.
// Its flash, read in boot mode at 0x08000000 addresses, is the image file it is given.
using Babbel.SerialComunication;
using Babbel.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Babbel.Stubs
{
    public class DeviceStandIn : IDisposable
    {
        private const int PAGES = 32;
        private const int FLASH_ADDRESS = 0x08000000;
        private const byte STX = 0x02;
        private const byte ACK = 0x06;
        private const byte NAK = 0x15;

        private readonly string _link;
        private readonly string _checkCode;
        private readonly int _pageLength;
        private readonly byte[] _memory;
        private readonly byte[] _flash;
        private readonly int _master;
        private readonly int _slave;
        private Thread _thread;
        private volatile bool _stop;
        private bool _boot;
        private List<byte> _crcBytes;
        private CRCLocation _crcLocation;
        private int _crcAddress;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int Fd;
            public short Events;
            public short Revents;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int openpty(out int master, out int slave, byte[] name, IntPtr termios, IntPtr winsize);
        [DllImport("libc")]
        private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")]
        private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")]
        private static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc")]
        private static extern int poll(PollFd[] fds, uint count, int timeout);
        [DllImport("libc")]
        private static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc")]
        private static extern nint write(int fd, byte[] buffer, nint count);
        [DllImport("libc")]
        private static extern int close(int fd);

        /// <summary> Opens the pseudo-terminal and links it at link; answers once started. </summary>
        /// <param name="link"> The path to link the terminal's name at. </param>
        /// <param name="checkCode"> The device's check code. </param>
        /// <param name="flashFile"> The image of the flash from 0x08000000, or null. </param>
        public DeviceStandIn(string link, string checkCode, string flashFile)
        {
            _link = link;
            _checkCode = checkCode;
            _pageLength = new Babbel.Models.Device(null, checkCode).PAGE_LENGTH;
            _memory = Enumerable.Repeat((byte)0xFF, PAGES * _pageLength).ToArray();
            _flash = flashFile != null ? File.ReadAllBytes(flashFile) : new byte[0];

            byte[] name = new byte[256];
            if (openpty(out _master, out _slave, name, IntPtr.Zero, IntPtr.Zero) != 0)
            {
                throw new IOException("openpty failed: " + Marshal.GetLastWin32Error());
            }
            byte[] termios = new byte[256];
            tcgetattr(_slave, termios);
            cfmakeraw(termios);
            tcsetattr(_slave, 0, termios);
            File.Delete(link);
            File.CreateSymbolicLink(link, Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0)));
        }

        /// <summary> Starts answering. </summary>
        public void Start()
        {
            _thread = new Thread(Run) { IsBackground = true };
            _thread.Start();
        }

        public void Dispose()
        {
            _stop = true;
            _thread?.Join();
            close(_master);
            close(_slave);
            File.Delete(_link);
        }

        private void Run()
        {
            List<byte> input = new List<byte>();
            byte[] buffer = new byte[4096];
            PollFd[] fds = { new PollFd { Fd = _master, Events = 1 } };
            while (!_stop)
            {
                if (poll(fds, 1, 100) <= 0)
                {
                    continue;
                }
                nint count = read(_master, buffer, buffer.Length);
                if (count <= 0)
                {
                    Thread.Sleep(10);
                    continue;
                }
                input.AddRange(buffer.Take((int)count));
                while (Answer(input))
                {
                }
            }
        }

        /// <summary> Answers the first whole frame of the input and takes it off. </summary>
        /// <returns> Whether there was one. </returns>
        private bool Answer(List<byte> input)
        {
            int start = input.IndexOf(STX);
            input.RemoveRange(0, start < 0 ? input.Count : start);
            if (input.Count < 12)
            {
                return false;
            }
            char command = (char)input[1];
            int address = input.GetRange(2, 4).BytesToNumber();
            int length = input.GetRange(6, 2).BytesToNumber();
            int frameLength = 12 + (command == 'W' ? length : 0);
            if (input.Count < frameLength)
            {
                return false;
            }
            List<byte> frame = input.GetRange(0, frameLength);
            input.RemoveRange(0, frameLength);

            List<byte> data = null;
            if (frame.GetRange(frameLength - 2, 2).BytesToNumber() == frame.GetRange(0, frameLength - 2).CalculateCRC())
            {
                data = Execute(command, address, length, (CRCAction)frame[8], (CRCLocation)frame[9], frame.GetRange(10, frameLength - 12));
            }
            List<byte> answer = new List<byte> { STX, (byte)command, data != null ? ACK : NAK };
            answer.AddRange(Utility.NumberToBytes(data?.Count ?? 0, 2));
            answer.AddRange(data ?? new List<byte>());
            answer.AddRange(Utility.NumberToBytes(answer.CalculateCRC(), 2));
            write(_master, answer.ToArray(), answer.Count);
            return true;
        }

        /// <summary> Carries out a request. </summary>
        /// <returns> The answer's data, or null for a refused request. </returns>
        private List<byte> Execute(char command, int address, int length, CRCAction action, CRCLocation location, List<byte> data)
        {
            List<byte> none = new List<byte>();
            switch (command)
            {
                case 'C':
                    return Encoding.ASCII.GetBytes(_checkCode).ToList();
                case 'R':
                    return Fits(_memory, address, length) ? _memory.Skip(address).Take(length).ToList() : null;
                case 'W':
                    if (!Fits(_memory, address, length))
                    {
                        return null;
                    }
                    data.CopyTo(_memory, address);
                    KeepCRC(address, data, action, location);
                    return none;
                case 'E':
                case 'P':
                    int unit = command == 'E' ? _pageLength : SerialCom.PACK_LENGTH;
                    if (!Fits(_memory, address * unit, (length + 1 - address) * unit))
                    {
                        return null;
                    }
                    Array.Fill(_memory, (byte)0xFF, address * unit, (length + 1 - address) * unit);
                    return none;
                case 'B':
                    _boot = true;
                    return none;
                case 'F':
                    return _boot && Fits(_flash, address - FLASH_ADDRESS, length) ? _flash.Skip(address - FLASH_ADDRESS).Take(length).ToList() : null;
                default:
                    return null;
            }
        }

        /// <summary> Keeps the CRC of the packs written from FirstPack to LastPack, then stores it. </summary>
        private void KeepCRC(int address, List<byte> data, CRCAction action, CRCLocation location)
        {
            if (action == CRCAction.FirstPack)
            {
                _crcBytes = new List<byte>();
                _crcLocation = location;
                _crcAddress = address;
            }
            if (action == CRCAction.None || _crcBytes == null)
            {
                return;
            }
            _crcBytes.AddRange(data);
            if (action == CRCAction.LastPack && _crcLocation != CRCLocation.None)
            {
                int page = _crcAddress / _pageLength + (_crcLocation == CRCLocation.NextPage ? 1 : 0);
                int at = _crcLocation == CRCLocation.End ? address + data.Count : (page + 1) * _pageLength - 2;
                Utility.NumberToBytes(_crcBytes.CalculateCRC(), 2).CopyTo(_memory, at);
                _crcBytes = null;
            }
        }

        private static bool Fits(byte[] memory, int address, int length)
        {
            return address >= 0 && length >= 0 && address + length <= memory.Length;
        }
    }
}

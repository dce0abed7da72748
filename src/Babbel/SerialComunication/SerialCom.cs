using Babbel.Services;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace Babbel.SerialComunication
{
    /// <summary>
    /// The serial link to the device.
    /// Every frame is a request of the PC and the device's answer; numbers go low byte first.
    /// Request: STX | command | address (4 bytes) | length (2 bytes) | CRCAction | CRCLocation | data (Write only) | CRC-16 (2 bytes).
    /// Answer:  STX | command | ACK or NAK | length (2 bytes) | data | CRC-16 (2 bytes).
    /// The CRC-16 (Utility.CalculateCRC) is that of all the bytes of the frame before it.
    /// Commands: 'C' check code (the answer's data), 'R' read memory, 'W' write memory, 'E' erase the pages from address to length ('P' the packs),
    /// 'B' restart in boot mode, 'F' read flash (boot mode only).
    /// A write with CRCAction FirstPack starts a CRC in the device, NextPack and LastPack go on with it, and LastPack stores it:
    /// at the end of the first pack's page (CRCLocation CurrentPage) or of the next page (NextPage), or right after the last byte written (End).
    /// A buffer of one pack goes as FirstPack, then an empty LastPack.
    /// </summary>
    public class SerialCom
    {
        /// <summary>
        /// Data bytes per request; reads and writes longer than this are split.
        /// </summary>
        public const int PACK_LENGTH = 32;
        private const int BAUD_RATE = 115200;
        /// <summary>
        /// Milliseconds each port read or write may wait before it throws TimeoutException.
        /// </summary>
        private const int TIMEOUT = 1000;
        private const byte STX = 0x02;
        private const byte ACK = 0x06;

        private SerialPort _port;

        /// <summary> Opens a serial port. </summary>
        /// <param name="portName"> The port's name. </param>
        /// <returns> Ok; UnauthorizedAccess when the port is taken; Error when it cannot be opened. </returns>
        public SerialComState Open(string portName)
        {
            // Closing first keeps a reopen from leaving the previous port open.
            Close();
            try
            {
                _port = new SerialPort(portName, BAUD_RATE) { ReadTimeout = TIMEOUT, WriteTimeout = TIMEOUT };
                _port.Open();
                // Drops bytes that arrived before the open, so they are not taken as an answer.
                _port.DiscardInBuffer();
                return SerialComState.Ok;
            }
            catch (UnauthorizedAccessException)
            {
                // SerialPort.Open throws UnauthorizedAccessException when another process holds
                // the port.
                _port = null;
                return SerialComState.UnauthorizedAccess;
            }
            catch (Exception)
            {
                _port = null;
                return SerialComState.Error;
            }
        }

        /// <summary> Closes the serial port. </summary>
        public void Close()
        {
            _port?.Close();
            _port = null;
        }

        /// <summary> Asks the device for its check code ("CMS-ARM_2", ...). </summary>
        public string ReadCheckCode()
        {
            return Send('C', 0, 0, CRCAction.None, CRCLocation.None, null).BytesToString();
        }

        /// <summary> Reads the memory in packs. </summary>
        /// <param name="address"> Where to start. </param>
        /// <param name="length"> How many bytes. </param>
        /// <param name="untilErased"> The length is not known: stops at the first pack all 0xFF and leaves the trailing 0xFF off. </param>
        /// <param name="crc"> Whether the memory holds CRCs (Device.CRC): the caller checks them with CheckCRC, the read is the same. </param>
        public List<byte> ReadAll(int address, int length, bool untilErased, bool crc)
        {
            return ReadPacks('R', address, length, untilErased);
        }

        /// <summary> Throws CorruptedData unless the 2 bytes stored at address are the CRC of the buffer. </summary>
        public void CheckCRC(int address, List<byte> buffer)
        {
            if (ReadAll(address, 2, false, true).BytesToNumber() != buffer.CalculateCRC())
            {
                throw new BabbelException(BrateviaError.CorruptedData);
            }
        }

        /// <summary> Erases the page (two with twoPages), then writes the buffer in packs. </summary>
        /// <param name="buffer"> The bytes to write: none only erases. </param>
        /// <param name="page"> The page to erase. </param>
        /// <param name="address"> Where to write. </param>
        /// <param name="twoPages"> Whether the page and the next one are erased, and the CRC is stored at the end of the next one. </param>
        /// <param name="crc"> Whether the device stores the CRC of the bytes written at the end of the page. </param>
        public void WriteAll(List<byte> buffer, int page, int address, bool twoPages, bool crc)
        {
            // The erase runs before the first pack, even for an empty buffer, which only erases.
            Delete(page, twoPages ? page + 1 : page, true);
            for (int i = 0; i < buffer.Count; i += PACK_LENGTH)
            {
                int length = Math.Min(PACK_LENGTH, buffer.Count - i);
                CRCAction action = CRCAction.None;
                CRCLocation location = CRCLocation.None;
                if (crc)
                {
                    // 100 bytes go as FirstPack at 0, NextPack at 32 and 64, and LastPack at 96.
                    // 64 bytes go as FirstPack, then LastPack at 32. Only the first pack carries
                    // the CRC location.
                    action = i == 0 ? CRCAction.FirstPack : CRCAction.NextPack;
                    location = i == 0 ? (twoPages ? CRCLocation.NextPage : CRCLocation.CurrentPage) : CRCLocation.None;
                    if (i > 0 && i + PACK_LENGTH >= buffer.Count)
                    {
                        action = CRCAction.LastPack;
                    }
                }
                Write(address + i, buffer.GetRange(i, length), action, location);
            }
            // A single pack cannot be both first and last, so an empty LastPack right after it
            // closes the CRC.
            if (crc && buffer.Count > 0 && buffer.Count <= PACK_LENGTH)
            {
                Write(address + buffer.Count, new List<byte>(), CRCAction.LastPack, CRCLocation.None);
            }
        }

        /// <summary> Writes one pack. </summary>
        public void Write(int address, List<byte> pack, CRCAction action, CRCLocation location)
        {
            Send('W', address, pack.Count, action, location, pack);
        }

        /// <summary> Erases the memory from first to last, both included. </summary>
        /// <param name="first"> The first page or pack. </param>
        /// <param name="last"> The last page or pack. </param>
        /// <param name="pages"> Whether first and last are pages of the device, or packs of PACK_LENGTH bytes. </param>
        public void Delete(int first, int last, bool pages)
        {
            // For these commands the length field carries the last page or pack, not a byte count.
            Send(pages ? 'E' : 'P', first, last, CRCAction.None, CRCLocation.None, null);
        }

        /// <summary> Restarts the device in boot mode, where it reads its flash, and opens the port again. </summary>
        /// <param name="portName"> The port the device comes back on. </param>
        public void SetBoot(string portName)
        {
            Send('B', 0, 0, CRCAction.None, CRCLocation.None, null);
            // Open closes the old port first; the device comes back on the given port.
            if (Open(portName) != SerialComState.Ok)
            {
                throw new BabbelException(BrateviaError.SerialPortError);
            }
        }

        /// <summary> Reads one pack of flash (0x08000000 addresses), in boot mode. </summary>
        public List<byte> ReadFlash(int address, int length)
        {
            return Send('F', address, length, CRCAction.None, CRCLocation.None, null);
        }

        /// <summary> Reads flash of any length, in packs, in boot mode. </summary>
        public List<byte> ReadFlashAll(int address, int length)
        {
            return ReadPacks('F', address, length, false);
        }

        private List<byte> ReadPacks(char command, int address, int length, bool untilErased)
        {
            List<byte> buffer = new List<byte>();
            for (int i = 0; i < length; i += PACK_LENGTH)
            {
                // The last pack is shorter: 70 bytes go as 32, 32 and 6.
                List<byte> pack = Send(command, address + i, Math.Min(PACK_LENGTH, length - i), CRCAction.None, CRCLocation.None, null);
                if (untilErased && pack.All(x => x == 0xFF))
                {
                    break;
                }
                buffer.AddRange(pack);
            }
            if (untilErased)
            {
                // All 0xFF gives -1, which empties the buffer. A 0xFF at the end of real data is
                // dropped too.
                int end = buffer.FindLastIndex(x => x != 0xFF);
                buffer.RemoveRange(end + 1, buffer.Count - end - 1);
            }
            return buffer;
        }

        /// <summary> Sends a request and reads the answer. </summary>
        /// <returns> The answer's data. </returns>
        private List<byte> Send(char command, int address, int length, CRCAction action, CRCLocation location, List<byte> data)
        {
            List<byte> frame = new List<byte> { STX, (byte)command };
            frame.AddRange(Utility.NumberToBytes(address, 4));
            frame.AddRange(Utility.NumberToBytes(length, 2));
            frame.Add((byte)action);
            frame.Add((byte)location);
            if (data != null)
            {
                frame.AddRange(data);
            }
            // The CRC covers every byte from STX to the end of the data and goes low byte first.
            frame.AddRange(Utility.NumberToBytes(frame.CalculateCRC(), 2));
            if (Log.Detailed)
            {
                Log.Write("TX " + frame.BytesToHex());
            }

            try
            {
                // Drops leftovers, such as a late answer to a timed-out request, so they are not
                // read as this answer's header.
                _port.DiscardInBuffer();
                _port.Write(frame.ToArray(), 0, frame.Count);
                // The 5-byte header is STX, command, ACK or NAK, and the data length low byte
                // first. Length + 2 bytes follow for data and CRC, so 32 data bytes mean 34 more.
                List<byte> answer = Receive(5);
                answer.AddRange(Receive(answer.GetRange(3, 2).BytesToNumber() + 2));
                if (Log.Detailed)
                {
                    Log.Write("RX " + answer.BytesToHex());
                }
                int count = answer.Count - 2;
                // A NAK, a wrong command echo and a bad CRC all count as CommunicationError.
                if (answer[0] != STX || answer[1] != (byte)command || answer[2] != ACK
                    || answer.GetRange(count, 2).BytesToNumber() != answer.GetRange(0, count).CalculateCRC())
                {
                    throw new BabbelException(BrateviaError.CommunicationError);
                }
                return answer.GetRange(5, count - 5);
            }
            catch (TimeoutException)
            {
                // Any port read or write that waits past TIMEOUT ends here.
                throw new BabbelException(BrateviaError.NoResponse);
            }
            catch (Exception e) when (!(e is BabbelException))
            {
                // BabbelExceptions thrown above pass through unchanged. Anything else, such as a
                // port that is not open, becomes CommunicationError.
                throw new BabbelException(BrateviaError.CommunicationError);
            }
        }

        private List<byte> Receive(int length)
        {
            byte[] bytes = new byte[length];
            // Port.Read may return fewer bytes than asked, so this loops until all have come. Each
            // call may time out.
            for (int read = 0; read < length;)
            {
                read += _port.Read(bytes, read, length - read);
            }
            return bytes.ToList();
        }
    }
}

// Stand-in for the programmer's SPI hardware (AlgoApi): AlgoFpgaApiv04 with one simulated SPI flash chip
// in its socket, the SPI command description and the hardware's response. Every answer comes from
// the chip's own state: its ID bytes, its memory (blank 0xFF) and its status register.
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlgoApi
{
    /// <summary>One SPI command: name, opcode, the lines of its command, data and address phases, address
    /// bytes, mode and dummy cycles, then the status-read opcode, the write-enable command sent first,
    /// poll mask, poll match and timeout.</summary>
    public class SQspiCommandParameters
    {
        public SQspiCommandParameters(string name, byte opcode, int commandLines, int dataLines, int addressLines,
            int addressBytes, int mode, int dummyCycles, byte statusReadOpcode = 0, byte writeEnableCommand = 0,
            uint pollMask = 0, uint pollMatch = 0, uint timeout = 0)
        {
            Opcode = opcode;
            Lines = (commandLines, dataLines, addressLines);
            WriteEnableCommand = writeEnableCommand;
        }

        public byte Opcode { get; }
        public (int Command, int Data, int Address) Lines { get; }
        public byte WriteEnableCommand { get; }
    }

    public class spiApiResponse
    {
        public bool Fail { get; init; }
        public uint ResponseValue { get; init; }
        public string ResponseString { get; init; } = "OK";
        public byte[] ResponseData { get; init; } = Array.Empty<byte>();
    }

    public class AlgoFpgaApiv04
    {
        private const byte BlockProtectBits = 0x1C;
        private readonly byte[] _chipId;
        private bool _powered;
        private spiApiResponse _lastErase = new spiApiResponse();

        public AlgoFpgaApiv04(byte[] chipId, int size)
        {
            _chipId = chipId;
            Memory = Enumerable.Repeat((byte) 0xFF, size).ToArray();
        }

        public byte[] Memory { get; }
        public byte StatusRegister { get; set; }

        /// <summary>Each command the chip has seen: its opcode and address.</summary>
        public List<(byte Opcode, uint Address)> Commands { get; } = new List<(byte Opcode, uint Address)>();

        public void SetPower(bool on) => _powered = on;

        /// <summary>The simulated bus keeps no state between commands, so there is nothing to reset.</summary>
        public void ResetCommandInterface()
        {
        }

        public string CreateStringFromBuffer(string prefix, byte[] data) =>
            prefix + string.Join(" ", (data ?? Array.Empty<byte>()).Select(b => b.ToString("X2")));

        /// <summary>Reads blocks times length bytes from address with the command's opcode. The chip takes
        /// command and address on one line and sends the data of 0x3B on two, of the other reads on one; a
        /// read set up on other lines gets no answer, and the idle lines read 0xFF.</summary>
        public spiApiResponse ReadDataFifo(SQspiCommandParameters cmd, uint address, uint blocks, uint length, out byte[] data)
        {
            var res = Read(cmd.Opcode, address, (int) (blocks * length));
            data = cmd.Lines == (1, cmd.Opcode == 0x3B ? 2 : 1, 1)
                ? res.ResponseData
                : Enumerable.Repeat((byte) 0xFF, res.ResponseData.Length).ToArray();
            return res;
        }

        public spiApiResponse ReadSpecialData(byte opcode, int length, int timeoutMs) => Read(opcode, 0, length);

        public spiApiResponse WriteRegister(SQspiCommandParameters cmd, byte value, int length)
        {
            var res = Begin(cmd.Opcode, 0);
            if (res.Fail)
            {
                return res;
            }
            if (cmd.Opcode != 0x01)
            {
                return Failed($"Command 0x{cmd.Opcode:X2} does not write a register");
            }
            if (WriteEnabled(cmd))
            {
                StatusRegister = value;
            }
            return res;
        }

        /// <summary>Page program: bits go only from 1 to 0; refused while a block-protect bit is set.</summary>
        public spiApiResponse WriteData(SQspiCommandParameters cmd, uint address, byte[] data)
        {
            var res = Begin(cmd.Opcode, address);
            if (res.Fail || !WriteEnabled(cmd))
            {
                return res;
            }
            if ((StatusRegister & BlockProtectBits) != 0)
            {
                return Failed($"Program refused at address 0x{address:X}: write protected", StatusRegister);
            }
            for (var i = 0; i < data.Length; i++)
            {
                Memory[(address + i) % Memory.Length] &= data[i];
            }
            return res;
        }

        /// <summary>Sends the erase command count times, the first at address and each next one interval
        /// bytes on; the chip erases the 4 KB sector (0x20) or 64 KB block (0xD8) that holds the address.
        /// EndVerifyData tells whether each piece of size bytes came out blank.</summary>
        public spiApiResponse EraseDevice(SQspiCommandParameters cmd, uint count, uint size, uint address, uint interval)
        {
            _lastErase = new spiApiResponse();
            var erased = cmd.Opcode switch { 0x20 => 4096u, 0xD8 => 65536u, _ => 0u };
            for (uint n = 0; n < count; n++)
            {
                var start = address + n * interval;
                var res = Begin(cmd.Opcode, start);
                if (res.Fail)
                {
                    return _lastErase = res;
                }
                if (erased > 0 && WriteEnabled(cmd) && (StatusRegister & BlockProtectBits) == 0)
                {
                    for (var i = 0; i < erased; i++)
                    {
                        Memory[(start / erased * erased + i) % Memory.Length] = 0xFF;
                    }
                }
                if (Enumerable.Range(0, (int) size).Any(i => Memory[(start + i) % Memory.Length] != 0xFF))
                {
                    _lastErase = Failed("Erase verify failed", StatusRegister);
                }
            }
            return _lastErase;
        }

        public spiApiResponse EndVerifyData(int timeoutMs) => _lastErase;

        private spiApiResponse Read(byte opcode, uint address, int length)
        {
            var res = Begin(opcode, address);
            if (res.Fail)
            {
                return res;
            }
            Func<int, byte> source = opcode switch
            {
                0xAB or 0x90 or 0x9F => i => _chipId[(address + i) % _chipId.Length],
                0x05 => _ => StatusRegister,
                0x0B or 0x3B => i => Memory[(address + i) % Memory.Length],
                _ => null,
            };
            return source == null
                ? Failed($"Command 0x{opcode:X2} is not a read")
                : new spiApiResponse { ResponseData = Enumerable.Range(0, length).Select(source).ToArray() };
        }

        private spiApiResponse Begin(byte opcode, uint address)
        {
            if (!_powered)
            {
                return Failed("Device not powered");
            }
            Commands.Add((opcode, address));
            return new spiApiResponse();
        }

        private static bool WriteEnabled(SQspiCommandParameters cmd) => cmd.WriteEnableCommand is 0x06 or 0x50;

        private static spiApiResponse Failed(string reason, uint value = 0) =>
            new spiApiResponse { Fail = true, ResponseString = reason, ResponseValue = value };
    }
}

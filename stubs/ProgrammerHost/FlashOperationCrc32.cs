// Stand-in for the programmer SDK's CRC-32 memory region: it programs, verifies, blank checks,
// CRC-checks and reads the chip's flash through the driver's own read and program commands.
using System;
using System.Collections.Generic;
using System.IO.Hashing;
using System.Linq;
using AlgoApi;
using AlgoEvroliaBase;
using ViperExceptions;

namespace AlgoFoundation
{
    public class FlashOperationCrc32
    {
        private readonly long _numPages;
        private readonly AlgoFpgaApiv04 _apiV04;
        private readonly StdSpiAlgorithmSettings _parms;
        private readonly SQspiCommandParameters _readCmd;
        private readonly SQspiCommandParameters _programCmd;

        public FlashOperationCrc32(string name, long numPages, IDictionary<string, string> filters, AlgoFpgaApiv04 apiV04,
            StdSpiAlgorithmSettings parms, SQspiCommandParameters readCmd, SQspiCommandParameters programCmd)
        {
            Name = name;
            _numPages = numPages;
            _apiV04 = apiV04;
            _parms = parms;
            _readCmd = readCmd;
            _programCmd = programCmd;
        }

        public string Name { get; }
        private int Size => (int) (_numPages * _parms.PageSize);

        public byte[] Read()
        {
            var res = _apiV04.ReadDataFifo(_readCmd, 0, 1, (uint) Size, out var data);
            if (res.Fail)
            {
                throw new ViperException(ErrorCodes.SPI_RUNTIME_ERROR, $"{Name}: read failed - {res.ResponseString}");
            }
            return data;
        }

        /// <summary>Programs the image page by page; the rest of the region stays blank.</summary>
        public void Program(byte[] image)
        {
            var data = Expected(image);
            for (var address = 0; address < Size; address += _parms.PageSize)
            {
                var res = _apiV04.WriteData(_programCmd, (uint) address, data[address..(address + _parms.PageSize)]);
                if (res.Fail)
                {
                    throw new ViperException(ErrorCodes.SPI_RUNTIME_ERROR, $"{Name}: {res.ResponseString}");
                }
            }
        }

        public void Verify(byte[] image) => Compare("Verify", Expected(image));

        public void BlankCheck() => Compare("Blank check", Expected(Array.Empty<byte>()));

        public void QuickCheck(byte[] image)
        {
            var expected = Crc32.HashToUInt32(Expected(image));
            var actual = Crc32.HashToUInt32(Read());
            if (actual != expected)
            {
                throw new ViperException(ErrorCodes.SPI_VERIFY_FAILED,
                    $"{Name}: quick check failed - CRC-32 expected 0x{expected:X8}, read 0x{actual:X8}");
            }
        }

        /// <summary>Fails while any of the bpBits block-protect bits, from bit 2, is set.</summary>
        public void CheckProtectedArea(int bpBits)
        {
            var status = _apiV04.ReadSpecialData(0x05, 1, 10).ResponseData.FirstOrDefault();
            if ((status & (((1 << bpBits) - 1) << 2)) != 0)
            {
                throw new ViperException(ErrorCodes.SPI_VERIFY_FAILED,
                    $"{Name}: protected area - block-protect bits set in status register 0x{status:X2}");
            }
        }

        /// <summary>What the region holds after the image is programmed: the image, then blank.</summary>
        private byte[] Expected(byte[] image)
        {
            if (image.Length > Size)
            {
                throw new ViperException(ErrorCodes.SPI_RUNTIME_ERROR,
                    $"{Name}: image of {image.Length} bytes is larger than the region ({Size} bytes)");
            }
            return image.Concat(Enumerable.Repeat(_parms.BlankState, Size - image.Length)).ToArray();
        }

        private void Compare(string check, byte[] expected)
        {
            var actual = Read();
            var address = Enumerable.Range(0, Size).FirstOrDefault(i => actual[i] != expected[i], -1);
            if (address >= 0)
            {
                throw new ViperException(ErrorCodes.SPI_VERIFY_FAILED,
                    $"{Name}: {check} failed at address 0x{address:X} - expected 0x{expected[address]:X2}, read 0x{actual[address]:X2}");
            }
        }
    }
}

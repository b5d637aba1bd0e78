using System.Linq;
using AlgoBase;
using AlgoFoundation;
using AlgoMctSST25;
using AlgoMctSST25.AlgoSST25WF;
using ViperExceptions;

namespace Tests
{
    public class AlgoSST25Tests
    {
        private static readonly int[] Flash = {0};
        private static readonly byte[] Image = Socket.Image(40000, 7);
        private readonly Socket _socket = new Socket(new AlgoSST25());

        private bool Run(ExecutionFlowType flow, JobProcess? job, JobBceProcess? erase, byte[] image = null, int[] regions = null) =>
            _socket.Host.Run(flow, job, erase, regions ?? Flash, image ?? Image);

        private void ProgramProtected()
        {
            _socket.Host.SetConfigurable(Socket.StatusRegister, "0x8C");
            Assert.True(Run(ExecutionFlowType.Test, JobProcess.Program, JobBceProcess.ErasePlusProgram));
        }

        [Fact]
        public void DescribesItself() =>
            Assert.Equal("{\"id\":1,\"transformations\":{},\"memoryRegions\":{}}", _socket.Host.Driver.CollectDeviceInfo());

        [Fact]
        public void ValidateTakesOnlyTheMaskBits()
        {
            _socket.Host.SetConfigurable(Socket.StatusRegister, "0x01");
            Assert.False(Run(ExecutionFlowType.Test, JobProcess.Program, JobBceProcess.ErasePlusProgram));
            Assert.Equal(200, Assert.Single(_socket.Host.Errors).Code);
            Assert.Empty(_socket.Chip.Commands);

            _socket.Host.SetConfigurable(Socket.StatusRegister, "0x8C");
            var errors = new System.Collections.ObjectModel.Collection<DriverValidationError>();
            _socket.Host.Driver.Validate(ref errors);
            Assert.Empty(errors);
        }

        [Fact]
        public void ProgramLeavesTheImageAndTheStatusRegisterOnTheChip()
        {
            ProgramProtected();
            ProgramProtected();

            Assert.Equal(Image, _socket.Chip.Memory.Take(Image.Length));
            Assert.All(_socket.Chip.Memory.Skip(Image.Length), b => Assert.Equal(0xFF, b));
            Assert.Equal(0x8C, _socket.Chip.StatusRegister);
            Assert.Contains(_socket.Chip.Commands, c => c.Opcode == 0x02);
            Assert.Contains(_socket.Chip.Commands, c => c.Opcode == 0x0B);
        }

        [Fact]
        public void VerifyComparesTheChipWithTheImage()
        {
            ProgramProtected();
            Assert.True(Run(ExecutionFlowType.Test, JobProcess.Verify, null));

            var changed = Image.ToArray();
            changed[1000] ^= 1;
            var e = Assert.Throws<ViperException>(() => Run(ExecutionFlowType.Test, JobProcess.Verify, null, changed));
            Assert.Equal(ErrorCodes.SPI_VERIFY_FAILED, e.ErrorCode);
            Assert.Contains("0x3E8", e.Message);
        }

        [Fact]
        public void VerifyOnlyVerifiesTheStatusRegister()
        {
            ProgramProtected();
            _socket.Host.SetConfigurable(Socket.StatusRegister, "0x80");

            var e = Assert.Throws<ViperException>(() => Run(ExecutionFlowType.Test, JobProcess.Verify, null));
            Assert.Equal(ErrorCodes.SPI_VERIFY_FAILED, e.ErrorCode);
            Assert.Equal(0x8C, _socket.Chip.StatusRegister);
        }

        [Fact]
        public void EraseClearsTheWholeChipIn4KSectors()
        {
            _socket.Host.SetConfigurable(Socket.StatusRegister, "0");
            Assert.True(Run(ExecutionFlowType.Test, JobProcess.Program, null, new byte[65536]));
            _socket.Chip.Commands.Clear();

            Assert.True(Run(ExecutionFlowType.Test, JobProcess.Verify, JobBceProcess.EraseOnly, null, new int[0]));

            Assert.All(_socket.Chip.Memory, b => Assert.Equal(0xFF, b));
            Assert.Equal(Enumerable.Range(0, 16).Select(i => (uint) i * 4096),
                _socket.Chip.Commands.Where(c => c.Opcode == 0x20).Select(c => c.Address));
        }

        [Fact]
        public void EraseOfAProtectedChipFailsWithItsAddress()
        {
            ProgramProtected();

            var e = Assert.Throws<ViperException>(() => Run(ExecutionFlowType.Test, JobProcess.Verify, JobBceProcess.EraseOnly));
            Assert.Equal(ErrorCodes.SPI_ERASE_FAILED, e.ErrorCode);
            Assert.Contains("at address 0x0", e.Message);
        }

        [Fact]
        public void QuickCheckComparesTheCrcAndReadsTheStatusRegisterBack()
        {
            ProgramProtected();
            _socket.Host.SetConfigurable(Socket.StatusRegister, "0");

            Assert.True(Run(ExecutionFlowType.QuickCheckOnly, null, null));
            Assert.Equal((byte) 0x8C, _socket.Host.GetConfigurable(Socket.StatusRegister));

            var changed = Image.ToArray();
            changed[5] ^= 0x80;
            Assert.Equal(ErrorCodes.SPI_VERIFY_FAILED,
                Assert.Throws<ViperException>(() => Run(ExecutionFlowType.QuickCheckOnly, null, null, changed)).ErrorCode);
            Assert.Equal(ErrorCodes.DRIVER_ENABLE_REQUIRED,
                Assert.Throws<ViperException>(() => Run(ExecutionFlowType.QuickCheckOnly, null, null, null, new int[0])).ErrorCode);
        }

        [Theory]
        [InlineData(JobProcess.Program, JobBceProcess.ErasePlusTest,
            "NonStandardId ClearStatusRegister BlankCheck Erase ProtectedAreaMemoryCheck Write Verify StatusRegister")]
        [InlineData(JobProcess.Program, JobBceProcess.ErasePlusProgram,
            "NonStandardId ClearStatusRegister Erase ProtectedAreaMemoryCheck Write Verify StatusRegister")]
        [InlineData(JobProcess.Program, JobBceProcess.EraseOnly, "NonStandardId ClearStatusRegister Erase Write Verify StatusRegister")]
        [InlineData(JobProcess.Program, JobBceProcess.TestOnly,
            "NonStandardId ClearStatusRegister ProtectedAreaMemoryCheck Write Verify StatusRegister")]
        [InlineData(JobProcess.Program, null, "NonStandardId ClearStatusRegister Write Verify StatusRegister")]
        [InlineData(JobProcess.Verify, JobBceProcess.ErasePlusTest, "NonStandardId BlankCheck Erase ProtectedAreaMemoryCheck Verify StatusRegister")]
        [InlineData(JobProcess.Verify, null, "NonStandardId Verify StatusRegister")]
        [InlineData(null, null, "NonStandardId QuickCheck StatusRegister")]
        public void QueueFollowsTheJobAndEraseChoice(JobProcess? job, JobBceProcess? erase, string steps) =>
            Assert.Equal(steps, _socket.Steps(job == null ? ExecutionFlowType.QuickCheckOnly : ExecutionFlowType.Test, job, erase, Flash));

        [Fact]
        public void IdCheckFailsOnAnotherChipAndOnNoReply()
        {
            var other = new Socket(new AlgoSST25(), new AlgoSST25WF());
            other.Host.SetConfigurable(Socket.StatusRegister, "0");
            var e = Assert.Throws<ViperException>(() =>
                other.Host.Run(ExecutionFlowType.Test, JobProcess.Program, JobBceProcess.ErasePlusProgram, Flash, Image));
            Assert.Equal(ErrorCodes.SPI_ID_ERROR, e.ErrorCode);
            Assert.Contains("From Chip: 62 16", e.Message);
            Assert.All(other.Chip.Memory, b => Assert.Equal(0xFF, b));

            Assert.Equal(ErrorCodes.SPI_ID_ERROR,
                Assert.Throws<ViperException>(() => _socket.Host.Driver.PreRegionOperations[0].Run()).ErrorCode);
        }
    }
}

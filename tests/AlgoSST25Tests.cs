/*
 * Runs the shared driver job tests against the AlgoSST25 driver, using AlgoSST25WF as the
 * mismatched part, a 40000-byte image, Test as the program flow, and 0x8C and 0x01 as the
 * protected and out-of-mask status values. It adds checks only this driver has: verify comparing
 * the status register, erase in 4 KB sectors, erase failing on a protected chip, the quick check's
 * CRC comparison and status readback, and the operation queue built for each job and erase pair.
 */
using System.Linq;
using AlgoBase;
using AlgoFoundation;
using AlgoMctSST25;
using AlgoMctSST25.AlgoSST25WF;
using ViperExceptions;

namespace Tests
{
    public class AlgoSST25Tests : DriverJobTests<JobProcess, JobBceProcess>
    {
        /// <summary>
        /// Program, Verify and ErasePlusProgram feed the shared program and verify jobs; 0xAB and
        /// 0x0B, with 0x02, must appear among the commands of the shared program test.
        /// </summary>
        public AlgoSST25Tests()
            : base(() => new AlgoSST25(), new AlgoSST25WF(), 40000, ExecutionFlowType.Test,
                (JobProcess.Program, JobProcess.Verify, JobBceProcess.ErasePlusProgram), ("0x8C", "0x01"), 0xAB, 0x0B)
        {
        }

        /// <summary>
        /// The device info is compared as an exact string, so key order and spacing both matter.
        /// </summary>
        [Fact]
        public void DescribesItself() =>
            Assert.Equal("{\"id\":1,\"transformations\":{},\"memoryRegions\":{}}", Host.Driver.CollectDeviceInfo());

        [Fact]
        public void VerifyOnlyVerifiesTheStatusRegister()
        {
            ProgramProtected();
            // The image on the chip matches, so only the configured 0x80 differs from the 0x8C the
            // chip holds.
            Host.SetConfigurable(StatusRegister, "0x80");

            var e = Assert.Throws<ViperException>(() => Run(ExecutionFlowType.Test, JobProcess.Verify, null));
            Assert.Equal(ErrorCodes.SPI_VERIFY_FAILED, e.ErrorCode);
            // The chip keeps 0x8C, so Verify compared the register without writing it.
            Assert.Equal(0x8C, Chip.StatusRegister);
        }

        [Fact]
        public void EraseClearsTheWholeChipIn4KSectors()
        {
            Host.SetConfigurable(StatusRegister, "0");
            // An all-zero 65536-byte image makes every byte something the erase must change.
            Assert.True(Run(ExecutionFlowType.Test, JobProcess.Program, null, new byte[65536]));
            // Clears the log so only the erase job's commands are counted below.
            Chip.Commands.Clear();

            Assert.True(Run(ExecutionFlowType.Test, JobProcess.Verify, JobBceProcess.EraseOnly, null, new int[0]));

            Assert.All(Chip.Memory, b => Assert.Equal(0xFF, b));
            // Sixteen 0x20 commands at 0, 4096, …, 61440, in this order, covering 16 × 4096 =
            // 65536 bytes.
            Assert.Equal(Enumerable.Range(0, 16).Select(i => (uint) i * 4096),
                Chip.Commands.Where(c => c.Opcode == 0x20).Select(c => c.Address));
        }

        [Fact]
        public void EraseOfAProtectedChipFailsWithItsAddress()
        {
            ProgramProtected();

            var e = Assert.Throws<ViperException>(() => Run(ExecutionFlowType.Test, JobProcess.Verify, JobBceProcess.EraseOnly));
            Assert.Equal(ErrorCodes.SPI_ERASE_FAILED, e.ErrorCode);
            // The failure names the first sector, at address 0.
            Assert.Contains("at address 0x0", e.Message);
        }

        [Fact]
        public void QuickCheckComparesTheCrcAndReadsTheStatusRegisterBack()
        {
            ProgramProtected();
            // Configuring 0 shows that the quick check replaces it with the value read from the
            // chip.
            Host.SetConfigurable(StatusRegister, "0");

            Assert.True(Run(ExecutionFlowType.QuickCheckOnly, null, null));
            Assert.Equal((byte) 0x8C, Host.GetConfigurable(StatusRegister));

            var changed = Image.ToArray();
            // Flipping bit 7 of one byte is enough to change the CRC and fail the check.
            changed[5] ^= 0x80;
            Assert.Equal(ErrorCodes.SPI_VERIFY_FAILED,
                Assert.Throws<ViperException>(() => Run(ExecutionFlowType.QuickCheckOnly, null, null, changed)).ErrorCode);
            // An empty region list fails with DRIVER_ENABLE_REQUIRED instead of a verify error.
            Assert.Equal(ErrorCodes.DRIVER_ENABLE_REQUIRED,
                Assert.Throws<ViperException>(() => Run(ExecutionFlowType.QuickCheckOnly, null, null, null, new int[0])).ErrorCode);
        }

        /// <summary>
        /// A null job selects the QuickCheckOnly flow; ErasePlusTest adds BlankCheck before Erase,
        /// and EraseOnly drops ProtectedAreaMemoryCheck.
        /// </summary>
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
            Assert.Equal(steps, Steps(job == null ? ExecutionFlowType.QuickCheckOnly : ExecutionFlowType.Test, job, erase));

        /// <summary>
        /// Runs the first pre-region operation directly, outside a host run, and expects
        /// SPI_ID_ERROR.
        /// </summary>
        [Fact]
        public void IdCheckFailsWithNoReply() =>
            Assert.Equal(ErrorCodes.SPI_ID_ERROR, Assert.Throws<ViperException>(() => Host.Driver.PreRegionOperations[0].Run()).ErrorCode);
    }
}

/*
 * Runs the shared driver job tests against the AlgoSST25WF driver, using AlgoSST25 as the
 * mismatched part, a 300000-byte image, Program as the program flow, FlowJob values for both the
 * job and the erase choice, and 0x9C and 0x40 as status values. Its own tests check the device
 * info, block erase across the part, sector erase on a 64 KB part through the erase operation
 * alone, readback of memory and the status register, and the queue built for each job and erase
 * pair.
 */
using System.Linq;
using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;
using AlgoMctSST25;
using AlgoMctSST25.AlgoSST25WF;
using ViperExceptions;

namespace Tests
{
    public class AlgoSST25WFTests : DriverJobTests<FlowJob, FlowJob>
    {
        /// <summary>
        /// 0x9F and 0x3B, together with 0x02, must appear among the commands of the shared program
        /// test.
        /// </summary>
        public AlgoSST25WFTests()
            : base(() => new AlgoSST25WF(), new AlgoSST25(), 300000, ExecutionFlowType.Program,
                (FlowJob.Program, FlowJob.Verify, FlowJob.BCE_Erase), ("0x9C", "0x40"), 0x9F, 0x3B)
        {
        }

        [Fact]
        public void DescribesItself() => Assert.Equal("{\"Version\":1,\"pt1\":{},\"pt2\":{}}", Host.Driver.CollectDeviceInfo());

        [Fact]
        public void EraseTakesAll64KBlocksInOneCall()
        {
            ProgramProtected();
            // Clears the log between the two runs, so only the second run's erase is counted.
            Chip.Commands.Clear();

            ProgramProtected();

            // Eight 0xD8 commands at 0, 65536, …, 458752, in order.
            Assert.Equal(Enumerable.Range(0, 8).Select(i => (uint) i * 65536),
                Chip.Commands.Where(c => c.Opcode == 0xD8).Select(c => c.Address));
        }

        [Fact]
        public void EraseOfASmallPartTakes4KSectors()
        {
            // Builds a 65536-byte chip directly, with no host or driver around it.
            var chip = new AlgoFpgaApiv04(new byte[] {0}, 65536);
            chip.SetPower(true);
            // Powers the chip, then fills it with zeros through opcode 0x02 so that the erase has
            // work to do.
            chip.WriteData(new SQspiCommandParameters("Page Program", 0x02, 1, 1, 1, 3, 0, 0, 5, 0x06), 0, new byte[65536]);

            // 256 pages × 256 bytes matches the 65536-byte chip, and here the erase switches to
            // 0x20 sectors.
            new AlgoSST25WFErase(chip, new StdSpiAlgorithmSettings {NumUserPages = 256, PageSize = 256}).Run();

            Assert.All(chip.Memory, b => Assert.Equal(0xFF, b));
            Assert.Equal(Enumerable.Range(0, 16).Select(i => (uint) i * 4096),
                chip.Commands.Where(c => c.Opcode == 0x20).Select(c => c.Address));
        }

        [Fact]
        public void ReadbackHandsBackTheChipAndItsStatusRegister()
        {
            ProgramProtected();
            Host.SetConfigurable(StatusRegister, "0");

            Assert.True(Run(ExecutionFlowType.Readback, null, null));

            // ReadData holds the whole chip, not only the image's length.
            Assert.Equal(Chip.Memory, Host.ReadData);
            Assert.Equal(Image, Host.ReadData.Take(Image.Length));
            // The configured 0 is replaced by the 0x9C read from the chip.
            Assert.Equal((byte) 0x9C, Host.GetConfigurable(StatusRegister));
            Assert.Equal(ErrorCodes.UnrecoverableError,
                Assert.Throws<ViperException>(() => Run(ExecutionFlowType.Readback, null, null, null, new int[0])).ErrorCode);
        }

        /// <summary>
        /// A null job selects the Readback flow, which reads instead of verifying; BCE adds
        /// DeviceBlankCheck first, and BCE_Retry erases with no blank check.
        /// </summary>
        [Theory]
        [InlineData(FlowJob.Program, FlowJob.BCE,
            "IdCheckOperation ClearStatusRegister DeviceBlankCheck WFErase RegionBlankCheck RegionProgram RegionVerify StatusRegister")]
        [InlineData(FlowJob.Program, FlowJob.BCE_Erase,
            "IdCheckOperation ClearStatusRegister WFErase RegionBlankCheck RegionProgram RegionVerify StatusRegister")]
        [InlineData(FlowJob.Program, FlowJob.BCE_Retry, "IdCheckOperation ClearStatusRegister WFErase RegionProgram RegionVerify StatusRegister")]
        [InlineData(FlowJob.Program, FlowJob.BCE_BlankCheck,
            "IdCheckOperation ClearStatusRegister RegionBlankCheck RegionProgram RegionVerify StatusRegister")]
        [InlineData(FlowJob.Program, null, "IdCheckOperation ClearStatusRegister RegionProgram RegionVerify StatusRegister")]
        [InlineData(FlowJob.Verify, FlowJob.BCE_Erase, "IdCheckOperation WFErase RegionBlankCheck RegionVerify StatusRegister")]
        [InlineData(FlowJob.Verify, null, "IdCheckOperation RegionVerify StatusRegister")]
        [InlineData(null, null, "IdCheckOperation RegionRead StatusRegister")]
        public void QueueFollowsTheFlowJobAndEraseChoice(FlowJob? job, FlowJob? erase, string steps) =>
            Assert.Equal(steps, Steps(job == null ? ExecutionFlowType.Readback : ExecutionFlowType.Program, job, erase));
    }
}
